/*
 * Wraps a native page-scanning library for managed code. It holds the integer, uint and byte codes
 * that are passed to and returned by the native functions, and it declares P/Invoke entry points
 * into "PageScanApi.native.dll". The static constructor runs before any of those entry points is
 * first called. It extracts an embedded copy of the library that matches the process bitness into
 * a temp folder, checks the copy byte for byte, and loads it with LoadLibrary. Because each
 * DllImport names the module by file name only, later calls can bind to that module, which is
 * already in memory.
 */
using System;
using System.Runtime.InteropServices;

namespace Calrefen.FullPage
{
    public class Dll
    {
        /// <summary>
        /// The ls-prefixed codes are a plain 0–3 sequence; the image functions below take an int
        /// LightSource argument of the same type.
        /// </summary>
        internal const int lsIr = 0;

        internal const int lsVisible = 1;

        internal const int lsUvOnly = 2;

        internal const int lsUv3LED = 3;

        /// <summary>
        /// The PSA_ codes number the density choices 0–5, with 0 left for "undefined"; they are
        /// ordinal codes, not DPI values themselves.
        /// </summary>
        internal const int PSA_UNDEF_PIXELS_PER_MM = 0;

        internal const int PSA_150_DPI = 1;

        internal const int PSA_240_DPI = 2;

        internal const int PSA_300_DPI = 3;

        internal const int PSA_450_DPI = 4;

        internal const int PSA_600_DPI = 5;

        internal const int resUndefined = 0;

        internal const int resLow = 1;

        internal const int resDefault = 2;

        /// <summary>
        /// The res codes skip 3 and 4: resHigh is 5, so code that loops or range-checks over these
        /// values cannot assume they are consecutive.
        /// </summary>
        internal const int resHigh = 5;

        /// <summary>
        /// The rr codes run 0–6, plus 99 for an unknown error; that matches psaUnkownError, so a
        /// value of 99 alone does not tell which family it came from.
        /// </summary>
        internal const int rrNoErr = 0;

        internal const int rrFailedRecognition = 1;

        internal const int rrDocWithoutMrz = 2;

        internal const int rrDocRotation = 3;

        internal const int rrGoodRecognition = 4;

        internal const int rrToManyRejections = 5;

        internal const int rrDocLayoutNotOK = 6;

        internal const int rrUnknownError = 99;

        /// <summary>
        /// rrNoDoc has the same value as rrFailedRecognition (1), so a switch over rr codes cannot
        /// have separate case labels for both.
        /// </summary>
        internal const int rrNoDoc = 1;

        internal const int API_VERSION = 4;

        internal const int API_NUMBER = 0;

        internal const int API_RELEASE = 1;

        /// <summary>
        /// The psa result codes group device errors in 51–54, interface errors in 71–72 and the
        /// catch-alls at 98–99; 0 means success.
        /// </summary>
        internal const int psaSuccess = 0;

        internal const int psaFail = 1;

        internal const int psaDevice_NotFound = 51;

        internal const int psaDevice_NotConnected = 52;

        internal const int psaDevice_AlreadyConnected = 53;

        internal const int psaDevice_UnexpectedAnswer = 54;

        internal const int psaUnkownError = 99;

        internal const int psaIntf_InvalidBufferSize = 71;

        internal const int psaIntf_NotCalibrated = 72;

        internal const int psaUnsupportedFunction = 98;

        /// <summary>
        /// The debug levels use 0–3 and the log levels use 16–22, so the two ranges never overlap
        /// and a level value shows which set it belongs to.
        /// </summary>
        internal const int debugNone = 0;

        internal const int debugNotice = 1;

        internal const int debugSystem = 2;

        internal const int debugError = 3;

        internal const int logOff = 16;

        internal const int logFatal = 17;

        internal const int logError = 18;

        internal const int logWarn = 19;

        internal const int logInfo = 20;

        internal const int logDebug = 21;

        internal const int logTrace = 22;

        /// <summary>
        /// sfUse and sfAmbientLightElimination are distinct single bits (1 and 2), so they can be
        /// combined with bitwise OR.
        /// </summary>
        internal const uint sfNone = 0;

        internal const uint sfUse = 1;

        internal const uint sfAmbientLightElimination = 2;

        internal const int deviceTypeUnknown = 0;

        internal const int deviceTypeGen3 = 1;

        internal const int deviceTypeGen4 = 2;

        /// <summary>
        /// Each support flag is a distinct power of two from 1 to 128, so a uint mask, such as the
        /// one GetSystemInfoFlags returns, can be tested with AND; for example, 2 | 8 = 10 has both
        /// the color and the MSR bits set.
        /// </summary>
        internal const uint supportUvLight = 1;

        internal const uint supportColor = 2;

        internal const uint supportBarcode = 4;

        internal const uint supportMsr = 8;

        internal const uint supportTextDisplay = 16;

        internal const uint supportExternalStatusLed = 32;

        internal const uint supportExternalBuzzer = 64;

        internal const uint supportGraphicalDisplay = 128;

        /// <summary>
        /// The property keys are uint to match the Key parameter of the Has/GetProperty functions;
        /// they are grouped as 1–4, 20–26, 51–53 and 100–110.
        /// </summary>
        internal const uint keyNone = 0;

        internal const uint keyDllCompileDate = 1;

        internal const uint keyDllCompileTime = 2;

        internal const uint keyDllVersionString = 3;

        internal const uint keyApiVersionString = 4;
        
        internal const uint keyDeviceVid = 20;
        internal const uint keyDevicePid = 21;
        internal const uint keyDeviceFirmwareDate = 22;
        internal const uint keyDeviceFirmwareTime = 23;
        internal const uint keyDeviceFirmwareVersionString = 24;
        internal const uint keyDeviceFirmwareVersionMajor = 25;
        internal const uint keyDeviceFirmwareVersionMinor = 26;
        internal const uint keyDeviceProductionId = 51;
        internal const uint keyDeviceSerialNumber = 52;
        internal const uint keyDevicePcbRevision = 53;
        internal const uint keyDeviceSupportUvLight = 100;
        internal const uint keyDeviceSupportColor = 101;
        internal const uint keyDeviceSupportBarcode = 102;
        internal const uint keyDeviceSupportMsr = 103;
        internal const uint keyDeviceSupportTextDisplay = 104;
        internal const uint keyDeviceSupportExternalStatusLed = 105;
        internal const uint keyDeviceSupportExternalBuzzer = 106;
        internal const uint keyDeviceSupportGraphicalDisplay = 107;
        internal const uint keyDeviceSupportGlareReduction = 108;
        internal const uint keyDeviceSupportBatteryChargeLevel = 109;
        internal const uint keyDeviceSupportRealTimeClock = 110;

        /// <summary>
        /// The slu and slc values are bytes; SetExtStatusLED takes a byte color, so the slc values
        /// fit its parameter without a cast.
        /// </summary>
        internal const byte sluPermanent = 2;

        internal const byte sluFlashing = 3;

        internal const byte slcBlack = 0;

        internal const byte slcRed = 1;

        internal const byte slcGreen = 2;

        internal const byte slcYellow = 3;

        internal const byte slcBlue = 4;

        internal const byte slcPurple = 5;

        internal const byte slcTurquise = 6;

        internal const byte slcwhite = 7;

        /// <summary>
        /// These are the two values for the int WaitForDocMode parameter of SetMode, and GetMode
        /// returns an int of the same kind.
        /// </summary>
        internal const int wfdmAuto = 0;

        internal const int wfdmManual = 1;

        internal const int INFINITE_DURATION_STATUSLED = 0;

        internal const int TouchUp = 0;

        internal const int TouchDown = 1;

        internal const int ioNone = 0;

        /// <summary>
        /// ioStitching and ioBest are both 1, so an ImageOptimize argument set to either one sends
        /// the same value to native code.
        /// </summary>
        internal const int ioStitching = 1;

        internal const int ioBest = 1;

        /// <summary>
        /// CharSet.Unicode marshals filePath as UTF-16 and lets the runtime bind to the
        /// wide-character LoadLibrary export; the returned module handle is ignored at its only
        /// call site.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string filePath);
        /// <summary>
        /// The caller owns the unmanaged message buffer and passes its capacity in
        /// MaxMessageLength; the code is written back through OutError.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern void GetLastPSAError(ref int OutError, IntPtr OutMessage, int MaxMessageLength);
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetLastPSAError(int Error, IntPtr Message, IntPtr Function);
        /// <summary>
        /// Only a function pointer reaches native code, so the caller must keep the TOnDebug
        /// delegate instance referenced for as long as native code may call it, or the garbage
        /// collector can reclaim it.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetupDebug(TOnDebug OnDebug, int NewDebugLevel);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ConnectToDevice();
        [DllImport("PageScanApi.native.dll")]
        internal static extern int DisconnectFromDevice();
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ResetDevice();
        /// <summary>
        /// I1 marshals the return value as a single byte rather than the default four-byte Win32
        /// BOOL; the bool functions below do the same.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool IsDeviceConnected();
        [DllImport("PageScanApi.native.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool IsDevicePlugged();
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetAutoReset([MarshalAs(UnmanagedType.I1)] bool enabled);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetAutoReset([MarshalAs(UnmanagedType.I1)] out bool enabled);
        /// <summary>
        /// UIntPtr carries a pointer-sized unsigned size, so DataSize is 4 bytes in an x86 process
        /// and 8 in an x64 one.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int UpdateFirmware(IntPtr FirmwareData, UIntPtr DataSize, int LineCount, [MarshalAs(UnmanagedType.I1)] bool UpdateBootCode);
        /// <summary>
        /// RequestPentaConfig reports a byte count through nBytes, and GetPentaConfig takes a
        /// buffer with no length, so that buffer has to be allocated at the reported size or
        /// larger.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int RequestPentaConfig(ref int nBytes);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetPentaConfig(IntPtr ConfigBuffer);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetPentaConfig(IntPtr ConfigBuffer, int nBytes);
        /// <summary>
        /// [In] makes the array marshal one way only, into native code; changes native code makes
        /// are not copied back.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int UpdateDevice(DeviceUpdateType updType, [In] byte[] buffer, int nBytes);
        /// <summary>
        /// The result is a raw native pointer; turning it into a managed string is left to the
        /// caller.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern IntPtr GetDllVersion();
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetAPIInfo(ref TPSAAPIInfo APIInfo);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetSystemInfo(ref TPSADeviceInfo DeviceInfo);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetSystemInfoFlags(out uint DeviceInfoFlags);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetSystemVidPid(out int Vid, out int Pid);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetDeviceType();
        /// <summary>
        /// Density comes back in pixels per meter; multiply by 0.0254 for DPI, so 11811 px/m is
        /// about 300 DPI.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetResolutionInfo(int Resolution, out int ImageWidth, out int ImageHeight, out int PixelPerMeterX, out int PixelPerMeterY);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetBatteryChargeLevel(out int Level);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetRealTimeClock(out int year, out int month, out int day, out int hour, out int minute, out int second);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetRealTimeClock(int year, int month, int day, int hour, int minute, int second);
        [DllImport("PageScanApi.native.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool HasPropertyString(uint Key);
        /// <summary>
        /// Strings are read in two steps: GetPropertyStringSize supplies BufferSize, then
        /// GetPropertyString fills an unmanaged buffer of that size.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetPropertyStringSize(uint Key, out int BufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetPropertyString(uint Key, IntPtr Buffer, int BufferSize);
        [DllImport("PageScanApi.native.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool HasPropertyInt(uint Key);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetPropertyInt(uint Key, out int Value);
        [DllImport("PageScanApi.native.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool HasPropertyUInt(uint Key);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetPropertyUInt(uint Key, out uint Value);
        [DllImport("PageScanApi.native.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool HasPropertyDouble(uint Key);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetPropertyDouble(uint Key, out double Value);
        /// <summary>
        /// The settings struct is passed by value here but returned through out in the getter, so
        /// changing a struct read by the getter has no effect until it is passed back to the
        /// setter.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetStatusLEDSettings([MarshalAs(UnmanagedType.I1)] bool ActiveState, TPSAStatusLEDSettings StatusLEDSetting);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetStatusLEDSettings([MarshalAs(UnmanagedType.I1)] bool ActiveState, out TPSAStatusLEDSettings StatusLEDSetting);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int UseStatusLED([MarshalAs(UnmanagedType.I1)] bool Enabled);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetExtStatusLED(byte color);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int UseExtStatusLED([MarshalAs(UnmanagedType.I1)] bool Enabled, [MarshalAs(UnmanagedType.I1)] bool UseGreen, int Duration);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetBuzzerSettings2(TPSABuzzerSettings2 BuzzerSettings);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetBuzzerSettings2(out TPSABuzzerSettings2 BuzzerSettings);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int UseBuzzer();
        [DllImport("PageScanApi.native.dll")]
        internal static extern int UseExtBuzzer();
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetMode(int WaitForDocMode);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetMode();
        /// <summary>
        /// All Setup*Callback functions take delegates; each delegate passed in must stay
        /// referenced while native code may call back through it.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetupOnDevicePlugCallback(TOnDevicePlug OnPresent);
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetupOnDocumentCallback(TOnDocumentInsert OnPresent);
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetupOnDocumentRemoveCallback(TOnDocumentRemove OnRemove);
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetupOnOcrCallback(TOnOcrPresent OnPresent);
        /// <summary>
        /// ReadOcrDevice reports OcrResult and a buffer size; GetOcrOutputDevice then fills an
        /// unmanaged buffer of that size.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ReadOcrDevice(out int OcrResult, out UIntPtr MrzBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetOcrOutputDevice(IntPtr MrzBuffer, UIntPtr MrzBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetupOnBarcodeCallback(TOnBarcodePresent OnPresent);
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetupOnMsrCallback(TOnMsrPresent OnPresent);
        [DllImport("PageScanApi.native.dll")]
        internal static extern void SetupOnTouchDisplayCallback(TOnTouchDisplay OnTouchDisplay);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int Scan();
        [DllImport("PageScanApi.native.dll")]
        internal static extern int IsDocumentPresent([MarshalAs(UnmanagedType.I1)] out bool DocInPlace);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ScanAndCheck([MarshalAs(UnmanagedType.I1)] out bool DocInPlace);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int EstimateDocumentMotion(int LightSource, out double Delta);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int CheckUvDullness([MarshalAs(UnmanagedType.I1)] out bool IsDull);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int CheckB900Ink([MarshalAs(UnmanagedType.I1)] out bool InkDetected);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetScanSettingsEx(TPSAScanSettingsEx ScanSettings);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetScanSettingsEx(out TPSAScanSettingsEx ScanSettings);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetExposureFactor(int LightSource, double Factor);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetCurrentPixelDensity(out int PixelPerMeterX, out int PixelPerMeterY);
        /// <summary>
        /// Each Prepare* call reports ImageBufferSize; the matching Get* call (GetRawImage,
        /// GetBmpImage, GetJpegImage or GetPngImage) then copies the prepared image into an
        /// unmanaged buffer of that size.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareRawImage(int LightSource, int ImageOptimize, out int ImageWidth, out int ImageHeight, out int BitsPerPixel, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareRawFacialImage(int LightSource, int ImageOptimize, out int ImageWidth, out int ImageHeight, out int BitsPerPixel, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareRawClippedDocumentImage(int LightSource, int ImageOptimize, out int ImageWidth, out int ImageHeight, out int BitsPerPixel, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetRawImage(IntPtr ImageBuffer, UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareBmpImage(int LightSource, int ImageOptimize, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareBmpFacialImage(int LightSource, int ImageOptimize, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareBmpClippedDocumentImage(int LightSource, int ImageOptimize, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetBmpImage(IntPtr ImageBuffer, UIntPtr ImageBufferSize);
        /// <summary>
        /// JpegQuality is a 16-bit short, not an int, and must be declared that way to match the
        /// native signature.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareJpegImage(int LightSource, int ImageOptimize, short JpegQuality, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareJpegFacialImage(int LightSource, int ImageOptimize, short JpegQuality, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PrepareJpegClippedDocumentImage(int LightSource, int ImageOptimize, short JpegQuality, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetJpegImage(IntPtr ImageBuffer, UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PreparePngImage(int LightSource, int ImageOptimize, short CompressionLevel, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PreparePngFacialImage(int LightSource, int ImageOptimize, short CompressionLevel, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int PreparePngClippedDocumentImage(int LightSource, int ImageOptimize, short CompressionLevel, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetPngImage(IntPtr ImageBuffer, UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetClippedDocumentShape(out DocumentShape Shape);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetClippedDocumentSizeMillimeters(out double WidthMm, out double HeightMm);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int AmbientLightAnalyze(int Resolution, int LightSource);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int AmbientLightEstimateArtifacts(out double Proportion);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ThumbnailSetExposureFactor(double Factor);
        /// <summary>
        /// ThumbnailRequest reports the byte count; ThumbnailGetImage then fills a managed array of
        /// that length, and [Out] copies the native writes back into the array.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ThumbnailRequest(out int Width, out int Height, out UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ThumbnailGetImage([Out] byte[] ImageBuffer, UIntPtr ImageBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ThumbnailAmbientEstimateArtifacts(out double Proportion);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ThumbnailGetResolutionInfo(out int ImageWidth, out int ImageHeight, out int PixelPerMeterX, out int PixelPerMeterY);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ReadOcr(out int OcrResult, out int MrzLength, out UIntPtr MrzBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ReadOcrPc(out int OcrResult, out UIntPtr MrzBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetOcrOutputPc(IntPtr MrzBuffer, UIntPtr MrzBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetOcrOutput(IntPtr MrzBuffer, UIntPtr MrzBufferSize);
        /// <summary>
        /// ReadBarcode and ReadMsr follow the same pattern: a found flag, a length and a buffer
        /// size, followed by a Get*Output call into a buffer of that size.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ReadBarcode([MarshalAs(UnmanagedType.I1)] out bool BarcodeFound, out int BarcodeLength, out UIntPtr BarcodeBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetBarcodeOutput(IntPtr BarcodeBuffer, UIntPtr BarcodeBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ReadMsr([MarshalAs(UnmanagedType.I1)] out bool MsrFound, out int MsrLength, out UIntPtr MsrBufferSize);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetMsrOutput(IntPtr MsrBuffer, UIntPtr MsrBufferSize);
        /// <summary>
        /// LPStr marshals the text as a null-terminated string in the system ANSI code page, so
        /// characters outside that code page may not reach the display unchanged.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int SetDisplayText([MarshalAs(UnmanagedType.LPStr)] string DisplayText);
        /// <summary>
        /// The image array uses default marshalling, which copies it into native code only; Width
        /// and Height describe its layout to native code.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int StoreDisplayImage(uint Page, uint Position, byte[] ImageBuffer, uint Width, uint Height);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ClearDisplayImage(uint Page, uint Position);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ShowDisplayImage(uint Page, uint Position);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ShowDisplayImageNoStore(byte[] ImageBuffer, uint Width, uint Height);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int GetDisplayDimensions(out uint DisplayWidth, out uint DisplayHeight);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ShowDisplayImageAndText(uint Page, uint Position, [MarshalAs(UnmanagedType.LPStr)] string Text);
        [DllImport("PageScanApi.native.dll")]
        internal static extern int ShowDisplayImageNoStoreAndText(byte[] ImageBuffer, uint Width, uint Height, [MarshalAs(UnmanagedType.LPStr)] string Text);
        /// <summary>
        /// Unlike IsDocumentPresent, this check takes a light-source argument along with the out
        /// flag.
        /// </summary>
        [DllImport("PageScanApi.native.dll")]
        internal static extern int CheckDocumentPresentPc(int Light, [MarshalAs(UnmanagedType.I1)] out bool DocInPlace);

        /// <summary>
        /// Tries a fixed, version-specific temp folder first, then falls back to a new random temp
        /// folder if that copy cannot be written or verified.
        /// </summary>
        internal static void loadDll()
        {
            // IntPtr.Size is 8 only in a 64-bit process; a process cannot load a native DLL built
            // for the other bitness, so this choice decides both the resource and the folder name.
            bool is64 = IntPtr.Size == 8;
            string destination = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PageScanApi." + (is64 ? "x64" : "x86") + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            string dllRes = (is64 ? "Calrefen.FullPage.Resources.x64.PageScanAPI.dll" : "Calrefen.FullPage.Resources.x86.PageScanAPI.dll");
            byte[] dllBytes;
            // GetManifestResourceStream returns null when no resource has that name; CopyTo would
            // then throw, and because this runs in the static constructor, it would surface as a
            // TypeInitializationException.
            using (var resources = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(dllRes))
            using (var buffer = new System.IO.MemoryStream())
            {
                resources.CopyTo(buffer);
                dllBytes = buffer.ToArray();
            }
            // The result of the fallback attempt is ignored; if it also returns false, nothing is
            // loaded from either path.
            if (!loadMatchingDll(destination, dllBytes))
                loadMatchingDll(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()), dllBytes);
        }

        /// <summary>
        /// Returns true only after the file at destination matches dllBytes exactly and LoadLibrary
        /// has been called; any mismatch or exception gives false.
        /// </summary>
        private static bool loadMatchingDll(string destination, byte[] dllBytes)
        {
            try
            {
                // Creates the folder when it is missing; the result of the later write is not
                // taken on trust either way.
                if (!System.IO.Directory.Exists(destination))
                    System.IO.Directory.CreateDirectory(destination);
                string destFile = System.IO.Path.Combine(destination, "PageScanApi.native.dll");
                // A failed write is swallowed, for example when another process already has the
                // file loaded; the byte comparison below then decides whether the existing copy
                // can be used.
                try
                {
                    System.IO.File.WriteAllBytes(destFile, dllBytes);
                }
                catch
                {

                }
                // FileShare.Read lets other readers open the file but blocks writers while the
                // contents are compared.
                using (var dllStream = new System.IO.FileStream(destFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    // A size difference is enough to reject the copy, and it also keeps the later
                    // index loop inside both arrays.
                    if (dllStream.Length != dllBytes.Length)
                        return false;
                    var existing = new byte[dllBytes.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than asked, so the loop repeats until the
                    // whole length has been read.
                    while (offset < existing.Length)
                    {
                        int numRead = dllStream.Read(existing, offset, existing.Length - offset);
                        // A read of zero bytes means the stream ended early, so the copy is
                        // treated as not matching.
                        if (numRead < 1)
                            return false;
                        offset += numRead;
                    }
                    // Compares every byte, so a truncated or different build at the same path is
                    // rejected, and the caller moves on to the random folder.
                    for (int i = 0; i < existing.Length; i++)
                    {
                        if (existing[i] != dllBytes[i])
                            return false;
                    }
                    // The handle LoadLibrary returns is not checked, so true is returned even if
                    // loading fails.
                    LoadLibrary(destFile);
                    return true;
                }
            }
            catch
            {
                // Any exception, such as access being denied while creating the folder or opening
                // the file, reports a mismatch so the caller can try another folder.
                return false;
            }
        }

        /// <summary>
        /// Runs once, before the first call to any static method of this class, including the
        /// extern ones; the const fields are inlined at compile time, so reading them does not
        /// trigger it.
        /// </summary>
        static Dll()
        {
            loadDll();
        }
    }
}
