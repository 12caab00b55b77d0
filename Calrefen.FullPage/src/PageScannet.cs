/*
 * Declares the values exchanged with a native scanner library. Flag and code enums carry fixed
 * numbers across the boundary. Stdcall delegates describe callbacks that native code invokes.
 * Packed structs have byte offsets that must match native memory exactly. Plain managed classes
 * and structs hold the same kinds of data in friendlier types. Several packed structs have a
 * managed counterpart, such as TPSABuzzerSettings2 with BuzzerSettings and TPSAStatusLEDSettings
 * with LedSettings, so a field changed in one has no effect on its partner until it is changed
 * there too.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;

namespace Calrefen.FullPage
{
    /// <summary>
    /// Each member is a single bit so features combine with bitwise OR, e.g. Color | Barcode = 2 |
    /// 4 = 6, and are tested with &amp; or HasFlag.
    /// </summary>
    [System.Flags]
    public enum DeviceInfoFlags
    {
        None                = 0,
        UvLight             = (1 << 0),
        Color               = (1 << 1),
        Barcode             = (1 << 2),
        Msr                 = (1 << 3),
        TextDisplay         = (1 << 4),
        ExternalStatusLed   = (1 << 5),
        ExternalBuzzer      = (1 << 6),
        GraphicalDisplay    = (1 << 7),
        GlareReduction      = (1 << 9),
        BatteryChargeLevel  = (1 << 10),
        RealTimeClock       = (1 << 11)
    }

    public enum DocumentShape
    {
        // Initialize explicitly to be sure the values are fixed and are well known.
        NoClippingFound     = 0,
        Id1                 = 1,
        Id2                 = 2,
        Id3                 = 3,
        /// <summary>
        /// Kept far from the small shape codes so it cannot collide with a real shape value.
        /// </summary>
        Unknown             = 9999
    }

    public enum DeviceType
    {
        Unknown = 0,
        Gen3 = 1,
        Gen4 = 2
    }

    /// <summary>
    /// The underlying type is uint so the value fills the 4-byte UInt32 slot at offset 20 of
    /// TPSAScanSettingsEx.
    /// </summary>
    [System.Flags]
    public enum ScanFlags : uint
    {
        None                            = 0,
        MotionDetectionNegativeOnFail   = (1 << 8)
    }

    /// <summary>
    /// Set once per light source in ScanSettings; enabling both bits gives Use |
    /// AmbientLightElimination = 3.
    /// </summary>
    [System.Flags]
    public enum ScanLightFlags
    {
        None                        = 0,

        Use                         = (1 << 0),
        AmbientLightElimination     = (1 << 1)
    }

    /// <summary>
    /// Declared as uint because 0xF0000000 is larger than int.MaxValue and would not compile as an
    /// int-backed constant.
    /// </summary>
    public enum DeviceUpdateType : uint
    {
        Firmware            = 0x00000000,
        Configuration       = 0x00000001,
        Bootloader          = 0xF0000000
    }

    public enum ImageClipping
    {
        None      = 0,
        Document  = 1,
        Face      = 2
    }

    public enum ImageFileType
    {
        Raw   = 0,
        Bmp   = 1,
        Png   = 2,
        Jpeg  = 3,
        Ppm   = 4
    }

    public enum ImageOptimize
    {
        None  = 0,
        Best  = 1
    }

    public enum LedUsage
    {
        Permanent = 2,
        Flashing  = 3
    }

    public enum LedColor
    {
        Black     = 0,
        Red       = 1,
        Green     = 2,
        Yellow    = 3,
        Blue      = 4,
        Purple    = 5,
        Turquoise = 6,
        White     = 7
    }

    public enum LightSource
    {
        Infrared            = 0,
        Visible             = 1,
        Ultraviolet         = 2,
        UltravioletVisible  = 3
    }

    /// <summary>
    /// Numbers start at 16 and rise with verbosity, so a test such as level &lt;= Warn matches Off,
    /// Fatal, Error and Warn.
    /// </summary>
    public enum LogLevel
    {
        Off     = 16,
        Fatal   = 17,
        Error   = 18,
        Warn    = 19,
        Info    = 20,
        Debug   = 21,
        Trace   = 22
    }

    public enum PlugState
    {
        Plugged   = 0,
        Unplugged = 1
    }

    /// <summary>
    /// Encoding of the OCR text that the native library reports.
    /// </summary>
    public enum TextEncoding
    {
        Ascii = 0
    }

    public enum ScanResolution
    {
        Undefined = 0,
        Low       = 1,
        Default   = 2,
        Med3      = 3,
        Med4      = 4,
        High      = 5
    }

    /// <summary>
    /// Codes are neither contiguous nor sorted. Casting an int outside this list yields an unnamed
    /// Result value rather than an exception, so switches need a default branch.
    /// </summary>
    public enum Result
    {
        Success                     = 0,
        Fail                        = 1,
        Device_NotFound             = 51,
        Device_NotConnected         = 52,
        Device_AlreadyConnected     = 53,
        Device_UnexpectedAnswer     = 54,
        UnkownError                 = 99,
        Intf_InvalidBufferSize      = 71,
        Intf_NotCalibrated          = 72,
        UnsupportedFunction         = 98
    }

    public enum PropertyKey
    {
        None                                = 0,

        // API Info
        DllCompileDate                      = 1,
        DllCompileTime                      = 2,
        DllVersionString                    = 3,
        ApiVersionString                    = 4,

        // Device Info
        DeviceVid                           = 20,
        DevicePid                           = 21,
        DeviceFirmwareDate                  = 22,
        DeviceFirmwareTime                  = 23,
        DeviceFirmwareVersionString         = 24,
        DeviceFirmwareVersionMajor          = 25,
        DeviceFirmwareVersionMinor          = 26,
        DeviceBarcodeFirmwareRevisionInfo   = 30,
        DeviceProductionId                  = 51,
        DeviceSerialNumber                  = 52,
        DevicePcbRevision                   = 53,
        DeviceIlluminationRevision          = 54,
        DeviceIlluminationRevisionVerbose   = 55,
        DeviceIlluminationGeneration        = 56,
        DeviceIlluminationGenerationVerbose = 57,
        DeviceIlluminationVariant           = 58,
        DeviceIlluminationVariantVerbose    = 59,
        DeviceSupportUvLight                = 100,
        DeviceSupportColor                  = 101,
        DeviceSupportBarcode                = 102,
        DeviceSupportMsr                    = 103,
        DeviceSupportTextDisplay            = 104,
        DeviceSupportExternalStatusLed      = 105,
        DeviceSupportExternalBuzzer         = 106,
        DeviceSupportGraphicalDisplay       = 107,
        DeviceSupportGlareReduction         = 108,
        DeviceSupportBatteryChargeLevel     = 109,
        DeviceSupportRealTimeClock          = 110
    }

    /// <summary>
    /// StdCall fixes the calling convention of the function pointer marshaled from this delegate. A
    /// delegate instance handed to native code must stay referenced while native code holds the
    /// pointer, or the garbage collector may reclaim it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TOnBarcodePresent();

    /// <summary>
    /// All string parameters arrive as null-terminated ANSI char pointers and are converted to
    /// managed strings for the duration of the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TOnDebug(int Timestamp,
        [MarshalAs(UnmanagedType.LPStr)] string Thread,
        [MarshalAs(UnmanagedType.LPStr)] string Domain,
        Int32 Level,
        [MarshalAs(UnmanagedType.LPStr)] string Function,
        [MarshalAs(UnmanagedType.LPStr)] string Message);

    /// <summary>
    /// I1 marshals the flag as one byte instead of the default four-byte Win32 BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TOnDevicePlug([MarshalAs(UnmanagedType.I1)] bool PluggedIn);

    /// <summary>
    /// Passed by reference so the managed handler can write a value that native code reads after
    /// the callback returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TOnDocumentInsert(ref Int32 WaitForDocMode);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TOnDocumentRemove();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TOnMsrPresent();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TOnOcrPresent();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void TOnTouchDisplay(Int32 TouchDown, float RelativeX, float RelativeY);

    /// <summary>
    /// With Pack = 1 the layout is 12 + 9 + 4 + 4 = 29 bytes with no padding. The arrays are stored
    /// inline, so their SizeConst values define the offsets of Version and Number.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TPSAAPIInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 12)]
        public byte[] CompileDate;

        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 9)]
        public byte[] CompileTime;

        public Int32 Version;
        public Int32 Number;
    }

    /// <summary>
    /// The packed size is 12 + 9 + 7 one-byte flags + 4 + 4 = 36 bytes. Each bool is forced to one
    /// byte, because the default four-byte bool would shift Version and Number.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TPSADeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] CompileDate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public byte[] CompileTime;

        [MarshalAs(UnmanagedType.I1)]
        public bool Support_UV;

        [MarshalAs(UnmanagedType.I1)]
        public bool Support_Color;

        [MarshalAs(UnmanagedType.I1)]
        public bool Support_Barcode;

        [MarshalAs(UnmanagedType.I1)]
        public bool Support_MSR;

        [MarshalAs(UnmanagedType.I1)]
        public bool Support_Display;

        [MarshalAs(UnmanagedType.I1)]
        public bool Support_ExtStatusLed;

        [MarshalAs(UnmanagedType.I1)]
        public bool Support_ExtBuzzer;

        public Int32 Version;
        public Int32 Number;
    }

    /// <summary>
    /// The offsets 0, 1, 5 and 9 place the Int32 fields at unaligned addresses directly after the
    /// one-byte Volume, giving 13 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TPSABuzzerSettings2
    {
        [FieldOffset(0)]
        public byte Volume;

        [FieldOffset(1)]
        public Int32 Duration;

        [FieldOffset(5)]
        public Int32 HighTime;

        [FieldOffset(9)]
        public Int32 LowTime;
    }

    /// <summary>
    /// The four light switches take one byte each at offsets 0–3, and Resolution follows at 4, for
    /// 8 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TPSAScanSettings
    {
        [FieldOffset(0), MarshalAs(UnmanagedType.I1)]
        public bool ScanIRLight;

        [FieldOffset(1), MarshalAs(UnmanagedType.I1)]
        public bool ScanUvOnlyLight;

        [FieldOffset(2), MarshalAs(UnmanagedType.I1)]
        public bool ScanUV3Light;

        [FieldOffset(3), MarshalAs(UnmanagedType.I1)]
        public bool ScanVisibleLight;

        [FieldOffset(4)]
        public Int32 Resolution;
    }

    /// <summary>
    /// Unlike TPSAScanSettings, every light field here is a 32-bit value, so the offsets step by 4
    /// up to ScanFlags at 20, giving 24 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct TPSAScanSettingsEx
    {
        [FieldOffset(0)]
        public UInt32 ScanIRLight;

        [FieldOffset(4)]
        public UInt32 ScanUvOnlyLight;

        [FieldOffset(8)]
        public UInt32 ScanUV3Light;

        [FieldOffset(12)]
        public UInt32 ScanVisibleLight;

        [FieldOffset(16)]
        public Int32 Resolution;

        [FieldOffset(20)]
        public ScanFlags ScanFlags;
    }

    /// <summary>
    /// Color and Usage are single bytes, so only values up to 255 survive; every LedColor (0–7) and
    /// LedUsage (2–3) value fits. The UInt32 fields start at odd offsets 3, 7 and 11, giving 15
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    internal struct TPSAStatusLEDSettings
    {
        [FieldOffset(0), MarshalAs(UnmanagedType.I1)]
        public bool Enabled;

        [FieldOffset(1)]
        public byte Color;

        [FieldOffset(2)]
        public byte Usage;

        [FieldOffset(3)]
        public UInt32 Duration;

        [FieldOffset(7)]
        public UInt32 HighTime;

        [FieldOffset(11)]
        public UInt32 LowTime;
    }

    public delegate void LogHandler(string message);

    public class ApiInfo
    {
        public string   DllCompileDate;
        public string   DllCompileTime;
        public string   DllVersion;
        public int      ApiVersion;
        public int      ApiNumber;
    }

    /// <summary>
    /// Features holds capability bits of DeviceInfoFlags; Vid and Pid are 16-bit identifiers.
    /// </summary>
    public class DeviceInfo
    {
        public string           CompileDate;
        public string           CompileTime;
        public DeviceInfoFlags  Features;
        public int              Version;
        public int              Number;
        public short            Vid, Pid;
    }

    /// <summary>
    /// Light fields left unset default to ScanLightFlags.None (0), because enum fields start at
    /// zero. Resolution starts at Default (2) rather than Undefined (0).
    /// </summary>
    public class ScanSettings
    {
        public ScanLightFlags   Infrared;
        public ScanLightFlags   Visible;
        public ScanLightFlags   Ultraviolet;
        public ScanLightFlags   UltravioletVisible;
        public ScanResolution   Resolution  = ScanResolution.Default;
        public ScanFlags        Flags       = ScanFlags.None;
    }

    /// <summary>
    /// Densities are in pixels per meter, not per inch. For example, 300 dpi is 300 / 0.0254 ≈
    /// 11811 pixels per meter.
    /// </summary>
    public class ResolutionInfo
    {
        public int  ImageWidth;
        public int  ImageHeight;
        public int  PixelPerMeterX;
        public int  PixelPerMeterY;
    }

    /// <summary>
    /// Being a struct, a Pair is copied on assignment, and default(Pair&lt;T&gt;) holds default(T)
    /// in both X and Y.
    /// </summary>
    public struct Pair<T>
    {
        public Pair(T x, T y)
        {
            X = x;
            Y = y;
        }

        public T X, Y;
    }

    /// <summary>
    /// Volume is a byte, so it is limited to 0–255.
    /// </summary>
    public struct BuzzerSettings
    {
        public byte    Volume;
        public Int32   Duration;
        public Int32   HighTime;
        public Int32   LowTime;
    }

    /// <summary>
    /// Color and Usage are enums here, while the packed LED struct stores them as bytes.
    /// </summary>
    public struct LedSettings
    {
        public bool     Enabled;
        public LedColor Color;
        public LedUsage Usage;
        public Int32    Duration;
        public Int32    HighTime;
        public Int32    LowTime;
    }
}
