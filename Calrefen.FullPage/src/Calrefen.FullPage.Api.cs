using System;
using System.Linq;
using System.Drawing;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Calrefen.FullPage
{
	/// <summary>
	/// Static facade over the native scanner library. Every member forwards to Dll, and a
	/// non-success result becomes a PsaException through PsaException.Assert. State such as
	/// callbacks, the log handler and compression settings is process-wide.
	/// </summary>
	public class Api
	{
		#region Logging

		private static LogHandler useHandler = null;
		/// <summary>
		/// The proxy delegate is kept in a static field for as long as native code holds it.
		/// Otherwise the garbage collector could collect a delegate that the native library still
		/// calls.
		/// </summary>
		private static TOnDebug _logProxyDelegate = null;

		/// <summary>
		/// Runs on whatever thread the native library logs from. It formats one line and forwards
		/// it to the current managed handler, if any.
		/// </summary>
		private static void _logProxy(int Timestamp, string Thread, string Domain, int Level, string Function, string Message)
		{
			// Values outside LogLevel keep this placeholder, so an unknown native level still
			// yields a five-character column.
			string level = "?????";
			switch ((LogLevel)Level)
			{
				case LogLevel.Off:
					level = "OFF  ";
					break;
				case LogLevel.Fatal:
					level = "FATAL";
					break;
				case LogLevel.Error:
					level = "ERROR";
					break;
				case LogLevel.Warn:
					level = "WARN ";
					break;
				case LogLevel.Info:
					level = "INFO ";
					break;
				case LogLevel.Debug:
					level = "DEBUG";
					break;
				case LogLevel.Trace:
					level = "TRACE";
					break;
			}

			// The padded level names keep the column aligned, because each label is five
			// characters.
			string line = string.Format("{0} [{1}] {3} {4} : {5}", Timestamp, Thread, Domain, level, Function, Message);
			// The handler is read on each call, so replacing it through SetLogging takes effect
			// for the next line.
			if (null != useHandler)
				useHandler(line);
		}

		/// <summary>
		/// Sets up the log handler receiving the messages of the native library
		/// </summary>
		/// <param name="handler">The handler to receive log lines; null to disable logging</param>
		/// <param name="maxLevel">The maximum log level to forward</param>
		public static void SetLogging(LogHandler handler, LogLevel maxLevel)
		{
			// The native hook is detached first, before the old delegate reference is dropped.
			// This way the native side never holds a delegate that is no longer rooted.
			Dll.SetupDebug(null, Dll.logOff);
			_logProxyDelegate = null;
			useHandler = handler;
			// A null handler leaves native logging detached, which turns forwarding off.
			if (null != handler)
			{
				// The delegate is rooted in the static field before being handed to native code.
				_logProxyDelegate = _logProxy;
				Dll.SetupDebug(_logProxyDelegate, (int)maxLevel);
			}
		}

		/// <summary>
		/// Reads the native last-error code and message. The code is written into result, and the
		/// text is returned.
		/// </summary>
		internal static string getLastPSAError(ref Result result)
		{
			int code = 0;
			// The message is truncated to what fits in 512 bytes, including the terminator.
			int size = 512;
			byte[] data = new byte[size];
			// This zero byte makes an untouched buffer convert to an empty string.
			data[0] = 0;
			// The array is pinned so the native call can write through a stable address. It is
			// freed in finally even if the call throws.
			var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				Dll.GetLastPSAError(ref code, gch.AddrOfPinnedObject(), size);
			}
			finally
			{
				gch.Free();
			}
			result = (Result)code;
			return Tools.CstrToString(data);
		}

		#endregion

		#region Public Events

		/// <summary>
		/// These static fields root each proxy delegate that is passed to native code, for as long
		/// as the callback may fire.
		/// </summary>
		private static TOnDevicePlug _proxyDelegate_OnDevicePlugged = null;
		private static TOnDocumentInsert _proxyDelegate_OnDocumentPresent = null;
		private static TOnDocumentRemove _proxyDelegate_OnDocumentRemove = null;
		private static TOnOcrPresent _proxyDelegate_OnOcr = null;
		private static TOnMsrPresent _proxyDelegate_OnMsr = null;
		private static TOnBarcodePresent _proxyDelegate_OnBarcode = null;
		private static TOnTouchDisplay _proxyDelegate_OnTouchDisplay = null;
		
		private static event EventHandler<PlugEventArgs> _private_OnDevicePlugged;

		/// <summary>
		/// Native plug notification. A bool is mapped to PlugState and raised with a null sender.
		/// </summary>
		private static void _proxy_OnDevicePlugged(bool plugged)
		{
			if (null != _private_OnDevicePlugged)
				_private_OnDevicePlugged(null, new PlugEventArgs( plugged ? PlugState.Plugged : PlugState.Unplugged ));
		}

		private static event EventHandler<EventArgs> _private_OnDocumentPresent;

		/// <summary>
		/// The native library passes an int by reference. It is ignored here; subscribers only get
		/// empty EventArgs.
		/// </summary>
		private static void _proxy_OnDocument(ref int waitForDocMode)
		{
			if (null != _private_OnDocumentPresent)
				_private_OnDocumentPresent(null, new EventArgs());
		}

		private static event EventHandler<EventArgs> _private_OnDocumentRemove;

		private static void _proxy_OnDocumentRemove()
		{
			if (null != _private_OnDocumentRemove)
				_private_OnDocumentRemove(null, new EventArgs());
		}

		private static event EventHandler<OcrEventArgs> _private_OnOcr;

		private static void _proxy_OnOcr()
		{
			// Data is fetched only when someone is subscribed, so no native read happens
			// otherwise.
			if (null != _private_OnOcr)
			{
				string ocr = null;
				// A failed read is not propagated into the native callback. Subscribers then
				// receive null OCR text instead of an exception.
				try
				{
					ocr = GetOcrDevice();
				}
				catch (PsaException)
				{
				}
				_private_OnOcr(null, new OcrEventArgs(ocr));
			}
		}

		private static event EventHandler<MsrEventArgs> _private_OnMsr;

		private static void _proxy_OnMsr()
		{
			if (null != _private_OnMsr)
			{
				byte[] msr = null;
				// A failed read still raises the event, but with null data.
				try
				{
					msr = GetMsr();
				}
				catch (PsaException)
				{
				}
				_private_OnMsr(null, new MsrEventArgs(msr));
			}
		}

		private static event EventHandler<BarcodeEventArgs> _private_OnBarcode;

		private static void _proxy_OnBarcode()
		{
			if (null != _private_OnBarcode)
			{
				byte[] barcode = null;
				// A failed read still raises the event, but with null data.
				try
				{
					barcode = GetBarcode();
				}
				catch (PsaException)
				{
				}
				_private_OnBarcode(null, new BarcodeEventArgs(barcode));
			}
		}
		
		private static event EventHandler<TouchEventArgs> _private_DisplayTouchDown;

		/// <summary>
		/// One native callback serves both touch events. A nonzero TouchDown raises OnTouchDown,
		/// and zero raises OnTouchUp, with coordinates as reported.
		/// </summary>
		private static void _proxy_OnTouchDisplay(int TouchDown, float RelativeX, float RelativeY)
		{
			if ((0 != TouchDown) && (null != _private_DisplayTouchDown))
				_private_DisplayTouchDown(null, new TouchEventArgs(new Pair<double>(RelativeX, RelativeY)));
			
			if ((0 == TouchDown) && (null != _private_DisplayTouchUp))
				_private_DisplayTouchUp(null, new TouchEventArgs(new Pair<double>(RelativeX, RelativeY)));
		}
		
		private static event EventHandler<TouchEventArgs> _private_DisplayTouchUp;

		/// <summary>
		/// Device plugged event
		/// </summary>
		public static event EventHandler<PlugEventArgs> OnDevicePlugged
		{
			// The native callback is registered only when the first subscriber arrives. That check
			// must run before the += below, or registration would be skipped.
			add
			{
				// incoming message to fw
				if (null == _proxyDelegate_OnDevicePlugged)
					_proxyDelegate_OnDevicePlugged = _proxy_OnDevicePlugged;
				/// Setup the callback
				if (null == _private_OnDevicePlugged)
					Dll.SetupOnDevicePlugCallback(_proxyDelegate_OnDevicePlugged);
				_private_OnDevicePlugged += value;
			}
			// The native callback is cleared once the last subscriber leaves, so native code stops
			// calling into the proxy.
			remove
			{
				_private_OnDevicePlugged -= value;
				/// Remove the callback
				if (null == _private_OnDevicePlugged)
					Dll.SetupOnDevicePlugCallback(null);
			}
		}

		/// <summary>
		/// Document present event
		/// </summary>
		public static event EventHandler<EventArgs> OnDocumentPresent
		{
			// Same pattern as OnDevicePlugged: register on the first subscriber, before adding it.
			add
			{
				if (null == _proxyDelegate_OnDocumentPresent)
					_proxyDelegate_OnDocumentPresent = _proxy_OnDocument;
				/// Setup the callback
				if (null == _private_OnDocumentPresent)
					Dll.SetupOnDocumentCallback(_proxyDelegate_OnDocumentPresent);
				_private_OnDocumentPresent += value;
			}
			// Unregisters natively only when no subscriber remains.
			remove
			{
				_private_OnDocumentPresent -= value;
				/// Remove the callback
				if (null == _private_OnDocumentPresent)
					Dll.SetupOnDocumentCallback(null);
			}
		}

		/// <summary>
		/// Document removed event
		/// </summary>
		public static event EventHandler<EventArgs> OnDocumentRemove
		{
			// Register on the first subscriber; the null check has to come before the += below.
			add
			{
				if (null == _proxyDelegate_OnDocumentRemove)
					_proxyDelegate_OnDocumentRemove = _proxy_OnDocumentRemove;
				/// Setup the callback
				if (null == _private_OnDocumentRemove)
					Dll.SetupOnDocumentRemoveCallback(_proxyDelegate_OnDocumentRemove);
				_private_OnDocumentRemove += value;
			}
			// Unregisters natively only when no subscriber remains.
			remove
			{
				_private_OnDocumentRemove -= value;
				/// Remove the callback
				if (null == _private_OnDocumentRemove)
					Dll.SetupOnDocumentRemoveCallback(null);
			}
		}

		/// <summary>
		/// OCR data available event
		/// </summary>
		public static event EventHandler<OcrEventArgs> OnOcr
		{
			// Registering on the first subscriber enables native OCR notifications.
			add
			{
				if (null == _proxyDelegate_OnOcr)
					_proxyDelegate_OnOcr = _proxy_OnOcr;
				/// Setup the callback
				if (null == _private_OnOcr)
					Dll.SetupOnOcrCallback(_proxyDelegate_OnOcr);
				_private_OnOcr += value;
			}
			// Unregisters natively only when no subscriber remains.
			remove
			{
				_private_OnOcr -= value;
				/// Remove the callback
				if (null == _private_OnOcr)
					Dll.SetupOnOcrCallback(null);
			}
		}

		/// <summary>
		/// MSR data available event
		/// </summary>
		public static event EventHandler<MsrEventArgs> OnMsr
		{
			// Registering on the first subscriber enables native MSR notifications.
			add
			{
				if (null == _proxyDelegate_OnMsr)
					_proxyDelegate_OnMsr = _proxy_OnMsr;
				/// Setup the callback
				if (null == _private_OnMsr)
					Dll.SetupOnMsrCallback(_proxyDelegate_OnMsr);
				_private_OnMsr += value;
			}
			// Unregisters natively only when no subscriber remains.
			remove
			{
				_private_OnMsr -= value;
				/// Remove the callback
				if (null == _private_OnMsr)
					Dll.SetupOnMsrCallback(null);
			}
		}

		/// <summary>
		/// Barcode data available event
		/// </summary>
		public static event EventHandler<BarcodeEventArgs> OnBarcode
		{
			// Registering on the first subscriber enables native barcode notifications.
			add
			{
				if (null == _proxyDelegate_OnBarcode)
					_proxyDelegate_OnBarcode = _proxy_OnBarcode;
				/// Setup the callback
				if (null == _private_OnBarcode)
					Dll.SetupOnBarcodeCallback(_proxyDelegate_OnBarcode);
				_private_OnBarcode += value;
			}
			// Unregisters natively only when no subscriber remains.
			remove
			{
				_private_OnBarcode -= value;
				/// Remove the callback
				if (null == _private_OnBarcode)
					Dll.SetupOnBarcodeCallback(null);
			}
		}
		
		/// <summary>
		/// Display touched event
		/// </summary>
		public static event EventHandler<TouchEventArgs> OnTouchDown
		{
			// OnTouchDown and OnTouchUp share one native callback. It is registered only when
			// neither event has subscribers yet.
			add
			{
				// incoming message to fw
				if (null == _proxyDelegate_OnTouchDisplay)
					_proxyDelegate_OnTouchDisplay = _proxy_OnTouchDisplay;
				/// Setup the callback
				if ((null == _private_DisplayTouchUp) && (null == _private_DisplayTouchDown))
					Dll.SetupOnTouchDisplayCallback(_proxyDelegate_OnTouchDisplay);
				_private_DisplayTouchDown += value;
			}
			// The shared callback is cleared only when both touch events are empty. Removing the
			// last down handler keeps it alive while up handlers remain.
			remove
			{
				_private_DisplayTouchDown -= value;
				/// Remove the callback
				if ((null == _private_DisplayTouchUp) && (null == _private_DisplayTouchDown))
					Dll.SetupOnTouchDisplayCallback(null);
			}
		}
		
		
		/// <summary>
		/// Display touched event
		/// </summary>
		public static event EventHandler<TouchEventArgs> OnTouchUp
		{
			// The shared touch callback is registered only if neither touch event has subscribers.
			add
			{
				// incoming message to fw
				if (null == _proxyDelegate_OnTouchDisplay)
					_proxyDelegate_OnTouchDisplay = _proxy_OnTouchDisplay;
				/// Setup the callback
				if ((null == _private_DisplayTouchUp) && (null == _private_DisplayTouchDown))
					Dll.SetupOnTouchDisplayCallback(_proxyDelegate_OnTouchDisplay);
				_private_DisplayTouchUp += value;
			}
			// The shared callback is cleared only when both touch events are empty.
			remove
			{
				_private_DisplayTouchUp -= value;
				/// Remove the callback
				if ((null == _private_DisplayTouchUp) && (null == _private_DisplayTouchDown))
					Dll.SetupOnTouchDisplayCallback(null);
			}
		}
		
		#endregion
		
		#region Public Methods

		/// <summary>
		/// Get Resolution Info struct
		/// </summary>
		public static ResolutionInfo GetResolutionInfo(ScanResolution resolution)
		{
			ResolutionInfo ri = new ResolutionInfo();
			// Fills the struct fields directly through out parameters. It throws on a native
			// failure.
			PsaException.Assert(Dll.GetResolutionInfo((int)resolution, out ri.ImageWidth, out ri.ImageHeight, out ri.PixelPerMeterX, out ri.PixelPerMeterY));
			return ri;
		}

		/// <summary>
		/// Get Api Info struct
		/// </summary>
		public static ApiInfo GetApiInfo()
		{
			TPSAAPIInfo apiInfo;
			apiInfo = new TPSAAPIInfo();
			PsaException.Assert(Dll.GetAPIInfo(ref apiInfo));
			// The version pointer is read as an ANSI C string.
			string dllver = Marshal.PtrToStringAnsi(Dll.GetDllVersion());
			return new ApiInfo() {
				DllVersion = dllver,
				DllCompileDate = Tools.CstrToString(apiInfo.CompileDate),
				DllCompileTime = Tools.CstrToString(apiInfo.CompileTime),
				ApiVersion = apiInfo.Version,
				ApiNumber = apiInfo.Number,
			};
		}

		/// <summary>
		/// Get Device Info struct
		/// </summary>
		public static DeviceInfo GetDeviceInfo()
		{
			TPSADeviceInfo deviceInfo;
			deviceInfo = new TPSADeviceInfo();
			PsaException.Assert(Dll.GetSystemInfo(ref deviceInfo));
				
			uint features;
			PsaException.Assert(Dll.GetSystemInfoFlags(out features));

			int nVid = 0;
			int nPid = 0;
			// The two ids come back as int and are narrowed to Int16 below.
			PsaException.Assert(Dll.GetSystemVidPid(out nVid, out nPid));

			return new DeviceInfo() {
				Vid = (Int16)nVid,
				Pid = (Int16)nPid,
				CompileDate = Tools.CstrToString(deviceInfo.CompileDate),
				CompileTime = Tools.CstrToString(deviceInfo.CompileTime),
				Features = (DeviceInfoFlags)features,
				Version = deviceInfo.Version,
				Number = deviceInfo.Number,
			};
		}

		/// <summary>
		/// Gets the battery charge level
		/// </summary>
		public static int GetBatteryChargeLevel()
		{
			int chargelevel = 0;

 			PsaException.Assert(Dll.GetBatteryChargeLevel(out chargelevel));

			return chargelevel;
		}		

		/// <summary>
		/// Gets the current real-time clock from the device
		/// </summary>
		public static DateTime GetRealTimeClock()
		{
			int nYear, nMonth, nDay, nHours, nMinutes, nSecs;

 			PsaException.Assert(Dll.GetRealTimeClock(out nYear, out nMonth, out nDay, out nHours, out nMinutes, out nSecs));

			// The DateTime constructor throws ArgumentOutOfRangeException if the device reports a
			// field outside the calendar's range, such as month 0.
			return new DateTime(nYear, nMonth, nDay, nHours, nMinutes, nSecs, new GregorianCalendar());
		}
		
		/// <summary>
		/// Sets the real-time clock of the device
		/// </summary>
		/// <param name="dateTime">The time to set</param>
		public static void SetRealTimeClock(DateTime dateTime)
		{
			// Only whole seconds reach the device; milliseconds and Kind are not passed.
			PsaException.Assert(Dll.SetRealTimeClock(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second));
		}
		
		/// <summary>
		/// Get device/firmware properties of type string
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <returns>returns TRUE if the property value exists</returns>
		public static bool HasPropertyString(PropertyKey key)
		{
			return Dll.HasPropertyString((uint)key);
		}

		/// <summary>
		/// Get device/firmware properties of type string
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <returns>returns the string representation of the property value as indicated by key</returns>
		public static string GetPropertyString(PropertyKey key)
		{
			// Two-step read: query the size, then fill a buffer of that size.
			int size = 0;
			PsaException.Assert(Dll.GetPropertyStringSize((uint)key, out size));
			// A missing or empty value yields an empty string without a second native call.
			if (size <= 0) return "";

			byte[] data = new byte[size];
			// Pinned so the native side can write into the buffer; freed even when Assert throws.
			var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				PsaException.Assert(Dll.GetPropertyString((uint)key, gch.AddrOfPinnedObject(), size));
			}
			finally
			{
				gch.Free();
			}

			return Tools.CstrToString(data);
		}

		/// <summary>
		/// Get device/firmware properties
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <returns>returns TRUE if the property value exists</returns>
		public static bool HasPropertyInt(PropertyKey key)
		{
			return Dll.HasPropertyInt((uint)key);
		}

		/// <summary>
		/// Get device/firmware properties
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <returns>returns the value as indicated by key</returns>
		public static int GetPropertyInt(PropertyKey key)
		{
			int ival = 0;
			PsaException.Assert(Dll.GetPropertyInt((uint)key, out ival));
			return ival;
		}

		/// <summary>
		/// Get device/firmware properties of type unsigned int
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <returns>returns TRUE if the property value exists</returns>
		public static bool HasPropertyUInt(PropertyKey key)
		{
			return Dll.HasPropertyUInt((uint)key);
		}

		/// <summary>
		/// Get device/firmware properties of type unsigned int
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <returns>returns the value as indicated by key</returns>
		public static uint GetPropertyUInt(PropertyKey key)
		{
			uint val = 0;
			PsaException.Assert(Dll.GetPropertyUInt((uint)key, out val));
			return val;
		}

		/// <summary>
		/// Get device/firmware properties of type double
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <returns>returns TRUE if the property value exists</returns>
		public static bool HasPropertyDouble(PropertyKey key)
		{
			return Dll.HasPropertyDouble((uint)key);
		}

		/// <summary>
		/// Get device/firmware properties of type double
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <returns>returns the value as indicated by key</returns>
		public static double GetPropertyDouble(PropertyKey key)
		{
			double val = 0.0;
			PsaException.Assert(Dll.GetPropertyDouble((uint)key, out val));
			return val;
		}

		/// <summary>
		/// Get device/firmware properties of type string
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <param name="onDefault">Default value if <seealso cref="HasPropertyString" /> does not indicate a valid property</param>
		/// <returns>returns the string representation of the property value as indicated by key OR the default</returns>
		public static string GetProperty(PropertyKey key, string onDefault = null)
		{
			// Checking existence first avoids the exception GetPropertyString would raise for an
			// absent key. onDefault is returned instead.
			if (HasPropertyString(key)) return GetPropertyString(key);
			return onDefault;
		}

		/// <summary>
		/// Get device/firmware properties
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <param name="onDefault">Default value if <seealso cref="HasPropertyInt" /> does not indicate a valid property</param>
		/// <returns>returns the value as indicated by key OR the default</returns>
		public static int GetProperty(PropertyKey key, int onDefault)
		{
			// An existence check is done first, so an absent key returns onDefault rather than
			// throwing.
			if (HasPropertyInt(key)) return GetPropertyInt(key);
			return onDefault;
		}

		/// <summary>
		/// Get device/firmware properties of type unsigned int
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <param name="onDefault">Default value if <seealso cref="HasPropertyUInt" /> does not indicate a valid property</param>
		/// <returns>returns the value as indicated by key OR the default</returns>
		public static uint GetProperty(PropertyKey key, uint onDefault)
		{
			// An existence check is done first, so an absent key returns onDefault rather than
			// throwing.
			if (HasPropertyUInt(key)) return GetPropertyUInt(key);
			return onDefault;
		}

		/// <summary>
		/// Get device/firmware properties of type double
		/// </summary>
		/// <param name="key">A <see cref="PropertyKey"/> indicating the requested property</param>
		/// <param name="onDefault">Default value if <seealso cref="HasPropertyDouble" /> does not indicate a valid property</param>
		/// <returns>returns the value as indicated by key OR the default</returns>
		public static double GetProperty(PropertyKey key, double onDefault)
		{
			// An existence check is done first, so an absent key returns onDefault rather than
			// throwing.
			if (HasPropertyDouble(key)) return GetPropertyDouble(key);
			return onDefault;
		}

		/// <summary>
		/// Connects to the device
		/// </summary>
		public static void ConnectToDevice()
		{
			PsaException.Assert(Dll.ConnectToDevice());
		}
		
		/// <summary>
		/// Disonnects from the device
		/// </summary>
		public static void DisconnectFromDevice()
		{
			PsaException.Assert(Dll.DisconnectFromDevice());
		}

	   /// <summary>
		/// Reset the device
		/// </summary>
		public static void ResetDevice()
		{
			PsaException.Assert(Dll.ResetDevice());
		}

		/// <summary>
		/// Determines whether connected to a device
		/// </summary>
		/// <returns>true, if the sdk is connected to an opened device</returns>
		public static bool IsDeviceConnected()
		{
			return Dll.IsDeviceConnected();
		}

		/// <summary>
		/// Gets or sets the flag indicating whether the device should be automatically reset when the sdk encounters unknown or no
		/// response after an updating operation (like setting LEDs, writing on the display or switching pages)
		/// </summary>
		public static bool AutoResetEnabled
		{
			get
			{
				// The initial value is overwritten by the native call; if the call fails, Assert
				// throws before it is returned.
				bool reset = true;
				PsaException.Assert(Dll.GetAutoReset(out reset));
				return reset;
			}
			set
			{
				PsaException.Assert(Dll.SetAutoReset(value));
			}
		}

	   /// <summary>
		/// Determines whether device is plugged in
		/// </summary>
		/// <returns>true, if the device is available for communication</returns>
		public static bool IsDevicePlugged()
		{
			return Dll.IsDevicePlugged();
		}

		/// <summary>
		/// Wrapper that updates the firmware on the device
		/// </summary>
		/// <param name="data">intel hex file as ascii</param>
		public static void UpdateFirmware(byte[] data)
		{
			// Each Intel HEX record starts with ':', so this counts the records passed to the
			// native updater. For example, a file of 3 records gives lines = 3.
			int lines = data.Count(f => f == ':');
			// The array stays pinned for the whole native update, because the native side reads it
			// through a raw pointer.
			var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				IntPtr ptr = gch.AddrOfPinnedObject();
				PsaException.Assert(Dll.UpdateFirmware(ptr, (UIntPtr)data.Count(), lines, false));
			}
			finally
			{
				gch.Free();
			}
		}

		/// <summary>
		/// Wrapper that updates a device file on the device
		/// </summary>
		/// <param name="buffer">raw data segments with only complete segments</param>
		public static void UpdateDevice(DeviceUpdateType updType, byte[] buffer)
		{
			PsaException.Assert(Dll.UpdateDevice(updType, buffer, buffer.Length));
		}

		/// <summary>
		/// Two-step read: the native side reports the configuration length, then copies it into a
		/// buffer of that size.
		/// </summary>
		public static byte[] GetPentaConfig()
		{
			int len = 0;

			PsaException.Assert(Dll.RequestPentaConfig(ref len));
			
			// An empty configuration is reported as an error rather than returned as an empty
			// array.
			if (0 == len)
				throw new PsaException(Result.Fail, "Zero length configuration.");

			byte[] data = new byte[len];
			var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				IntPtr ptr = gch.AddrOfPinnedObject();
				PsaException.Assert(Dll.GetPentaConfig(ptr));
			}
			finally
			{
				gch.Free();
			}
			return data;
		}

		public static void SetPentaConfig(byte[] data)
		{
			// Pinned for the duration of the native call, which reads data.Count() bytes from the
			// pointer.
			var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				IntPtr ptr = gch.AddrOfPinnedObject();
				PsaException.Assert(Dll.SetPentaConfig(ptr, data.Count()));
			}
			finally
			{
				gch.Free();
			}
		}

		public static ScanSettings GetScanSettings()
		{
			TPSAScanSettingsEx scanSettings;
			scanSettings = new TPSAScanSettingsEx();
			// Light flags and resolution come back as raw integers and are cast to their enums
			// without validation.
			PsaException.Assert(Dll.GetScanSettingsEx(out scanSettings));

			return new ScanSettings() {
				Infrared = (ScanLightFlags)scanSettings.ScanIRLight,
				Visible = (ScanLightFlags)scanSettings.ScanVisibleLight,
				Ultraviolet = (ScanLightFlags)scanSettings.ScanUvOnlyLight,
				UltravioletVisible = (ScanLightFlags)scanSettings.ScanUV3Light,
				Resolution = (ScanResolution)scanSettings.Resolution,
				Flags = scanSettings.ScanFlags,
			};
		}
		
		/// <summary>
		/// Activates the scan for the current document. Exposure levels have to be set prior to a call here
		/// 
		/// The document presence is no longer automaticly evaluated between scan sessions.
		/// The document can be inserted any time, even when no new image has been scanned.
		/// 
		/// <para>Note that this function does not change back to ICM device mode.</para>
		/// <para>This would make the function talk to the device everytime.</para>
		///
		/// </summary>
		public static void Scan()
		{
			PsaException.Assert(Dll.Scan());
		}
		
		/// <summary>
		/// Determines whether a document is present
		/// </summary>
		public static bool IsDocumentPresent()
		{
			bool docPresent = false;
			PsaException.Assert(Dll.IsDocumentPresent(out docPresent));
			return docPresent;
		}

		/// <summary>
		/// Sets advanced scan settings (no timeouts are applied)
		/// </summary>
		/// <param name="settings">A new set of scan setting</param>
		public static void SetScanSettings(ScanSettings settings)
		{
			PsaException.Assert(
				Dll.SetScanSettingsEx(new TPSAScanSettingsEx() {
					ScanIRLight = (uint)settings.Infrared,
					ScanVisibleLight = (uint)settings.Visible,
					ScanUvOnlyLight = (uint)settings.Ultraviolet,
					ScanUV3Light = (uint)settings.UltravioletVisible,
					Resolution = (int)settings.Resolution,
					ScanFlags = settings.Flags,
				}
			));
		}

		/// <summary>
		/// Modifies the exposure time of the settings currently applied to the device
		/// Factors one and lower are allowed
		/// </summary>
		public static void SetExposureFactor(LightSource light, double factor)
		{
			PsaException.Assert(Dll.SetExposureFactor((int)light, factor));
		}

		/// <summary>
		/// Returns the deviation from the native side. The -1.0 is only an initial value, and a
		/// failure throws before it is returned.
		/// </summary>
		public static double EstimateDocumentMotion(LightSource light)
		{
			double deviation = -1.0;
			PsaException.Assert(Dll.EstimateDocumentMotion((int)light, out deviation));
			return deviation;
		}

		public static bool CheckUvDullness()
		{
			bool fauxUvLight;
			PsaException.Assert(Dll.CheckUvDullness(out fauxUvLight));
			return fauxUvLight;
		}

		public static bool CheckB900Ink()
		{
			bool pass;
			PsaException.Assert(Dll.CheckB900Ink(out pass));
			return pass;
		}
		
		/// <summary>
		/// Passed unchecked to the JPEG prepare calls. The native side decides what values outside
		/// 0 to 100 do.
		/// </summary>
		static short _jpegQuality = 80;
		/// <summary>
		/// A value from zero to 100 of gauging the jpeg compression rate
		/// </summary>
		public static short JpegQuality
		{
			set
			{
				_jpegQuality = value;
			}
			get
			{
				return _jpegQuality;
			}
		}
		
		/// <summary>
		/// Passed unchecked to the PNG prepare calls as the compression level.
		/// </summary>
		static short _pngCompression = 5;
		/// <summary>
		/// The degree of compression
		/// </summary>
		public static short PngCompressionLevel
		{
			set
			{
				_pngCompression = value;
			}
			get
			{
				return _pngCompression;
			}
		}

		/// <summary>
		/// Gets the shape of the scanned and clipped document
		/// </summary>
		/// <returns>A <see cref="DocumentShape"/></returns>
		public static DocumentShape GetClippedDocumentShape()
		{
			DocumentShape shape = DocumentShape.Unknown;
			PsaException.Assert(Dll.GetClippedDocumentShape(out shape));
			return shape;
		}

		/// <summary>
		/// Gets the size of the document in millimeters
		/// </summary>
		/// <returns>Returns a <see cref="Pair&lt;double&gt;"/> where left = with of document in mm and right = height of document in mm</returns>
		public static Pair<double> GetClippedDocumentSizeMillimeters()
		{
			double w = 0.0, h = 0.0;
			PsaException.Assert(Dll.GetClippedDocumentSizeMillimeters(out w, out h));
			return new Pair<double>(w, h);
		}

		/// <summary>
		/// Gets a unmanaged array directly for usage in PicGear and similar applications
		/// </summary>
		/// <param name="light">The light source whose image to get</param>
		/// <param name="optimize">Controls color image enhancement and defragmentation (XOR) for MRZ</param>
		/// <param name="fileType">The image file format</param>
		/// <param name="clipping">The requested clipping</param>
		/// <param name="width">[out] The width of assembled image</param>
		/// <param name="height">[out] The height of assembled image</param>
		/// <returns>An image object</returns>
		public static byte[] GetImageBytes(LightSource light, ImageOptimize optimize, ImageFileType fileType, ImageClipping clipping, out int width, out int height)
		{
			// Each format follows the same order: a Prepare call that makes the image and reports
			// its byte size, then a Get call that copies exactly that many bytes. Get must not run
			// without a successful Prepare.
			int length = 0;
			// Width and height stay 0 for encoded formats, because only the raw prepare calls
			// report dimensions.
			width = height = 0;

			switch (fileType)
			{
				case ImageFileType.Raw:
				{
					int depth = 0;
					UIntPtr nSize;
					
					// Document selects the clipped document, Face the facial region; any other
					// clipping value gets the full image.
					switch (clipping)
					{
						case ImageClipping.Document:
							PsaException.Assert(Dll.PrepareRawClippedDocumentImage((int)light, (int)optimize, out width, out height, out depth, out nSize));
							break;
						case ImageClipping.Face:
							PsaException.Assert(Dll.PrepareRawFacialImage((int)light, (int)optimize, out width, out height, out depth, out nSize));
							break;
						default:
							PsaException.Assert(Dll.PrepareRawImage((int)light, (int)optimize, out width, out height, out depth, out nSize));
							break;
					}

					// The native size is narrowed to int through uint. Sizes above int.MaxValue
					// would wrap.
					length = (int)((uint)nSize);
					byte[] rawdata = new byte[length];
					// Pinned so the native copy can write through a stable address; freed even if
					// Assert throws.
					var gch = GCHandle.Alloc(rawdata, GCHandleType.Pinned);
					try
					{
						IntPtr ptr = gch.AddrOfPinnedObject();
						PsaException.Assert(Dll.GetRawImage(ptr, (UIntPtr)length));
					}
					finally
					{
						gch.Free();
					}
					
					return rawdata;
				}
				// PPM reuses the raw pipeline and adds a text header in front of the pixel bytes.
				case ImageFileType.Ppm:
				{
					int depth = 0;
					UIntPtr nSize;
					
					switch (clipping)
					{
						case ImageClipping.Document:
							PsaException.Assert(Dll.PrepareRawClippedDocumentImage((int)light, (int)optimize, out width, out height, out depth, out nSize));
							break;
						case ImageClipping.Face:
							PsaException.Assert(Dll.PrepareRawFacialImage((int)light, (int)optimize, out width, out height, out depth, out nSize));
							break;
						default:
							PsaException.Assert(Dll.PrepareRawImage((int)light, (int)optimize, out width, out height, out depth, out nSize));
							break;
					}

					length = (int)((uint)nSize);
					byte[] rawdata = new byte[length];
					var gch = GCHandle.Alloc(rawdata, GCHandleType.Pinned);
					try
					{
						IntPtr ptr = gch.AddrOfPinnedObject();
						PsaException.Assert(Dll.GetRawImage(ptr, (UIntPtr)length));
					}
					finally
					{
						gch.Free();
					}

					// prepend the binary PPM header
					byte[] header = Encoding.ASCII.GetBytes(string.Format("P6\n{0} {1}\n255\n", width, height));
					byte[] ppmdata = new byte[header.Length + rawdata.Length];
					Buffer.BlockCopy(header, 0, ppmdata, 0, header.Length);
					Buffer.BlockCopy(rawdata, 0, ppmdata, header.Length, rawdata.Length);

					return ppmdata;
				}
				// BMP, PNG and JPEG are produced fully encoded by the native side and returned
				// unchanged.
				case ImageFileType.Bmp:
				{
					UIntPtr nSize;
					
					switch (clipping)
					{
						case ImageClipping.Document:
							PsaException.Assert(Dll.PrepareBmpClippedDocumentImage((int)light, (int)optimize, out nSize));
							break;
						case ImageClipping.Face:
							PsaException.Assert(Dll.PrepareBmpFacialImage((int)light, (int)optimize, out nSize));
							break;
						default:
							PsaException.Assert(Dll.PrepareBmpImage((int)light, (int)optimize, out nSize));
							break;
					}

					length = (int)((uint)nSize);
					byte[] rawdata = new byte[length];
					var gch = GCHandle.Alloc(rawdata, GCHandleType.Pinned);
					try
					{
						IntPtr ptr = gch.AddrOfPinnedObject();
						PsaException.Assert(Dll.GetBmpImage(ptr, (UIntPtr)length));
					}
					finally
					{
						gch.Free();
					}

					return rawdata;
				}
				case ImageFileType.Png:
				{
					UIntPtr nSize;
					
					switch (clipping)
					{
						case ImageClipping.Document:
							// The current PngCompressionLevel is read at prepare time, so changing
							// it affects later calls only.
							PsaException.Assert(Dll.PreparePngClippedDocumentImage((int)light, (int)optimize, _pngCompression, out nSize));
							break;
						case ImageClipping.Face:
							PsaException.Assert(Dll.PreparePngFacialImage((int)light, (int)optimize, _pngCompression, out nSize));
							break;
						default:
							PsaException.Assert(Dll.PreparePngImage((int)light, (int)optimize, _pngCompression, out nSize));
							break;
					}

					length = (int)((uint)nSize);
					byte[] rawdata = new byte[length];
					var gch = GCHandle.Alloc(rawdata, GCHandleType.Pinned);
					try
					{
						IntPtr ptr = gch.AddrOfPinnedObject();
						PsaException.Assert(Dll.GetPngImage(ptr, (UIntPtr)length));
					}
					finally
					{
						gch.Free();
					}

					return rawdata;
				}
				case ImageFileType.Jpeg:
				{
					UIntPtr nSize = UIntPtr.Zero;
					
					switch (clipping)
					{
						case ImageClipping.Document:
							// The current JpegQuality is read at prepare time.
							PsaException.Assert(Dll.PrepareJpegClippedDocumentImage((int)light, (int)optimize, _jpegQuality, out nSize));
							break;
						case ImageClipping.Face:
							PsaException.Assert(Dll.PrepareJpegFacialImage((int)light, (int)optimize, _jpegQuality, out nSize));
							break;
						default:
							PsaException.Assert(Dll.PrepareJpegImage((int)light, (int)optimize, _jpegQuality, out nSize));
							break;
					}

					length = (int)((uint)nSize);
					byte[] rawdata = new byte[length];
					var gch = GCHandle.Alloc(rawdata, GCHandleType.Pinned);
					try
					{
						IntPtr ptr = gch.AddrOfPinnedObject();
						PsaException.Assert(Dll.GetJpegImage(ptr, (UIntPtr)length));
					}
					finally
					{
						gch.Free();
					}
					
					
					return rawdata;
				}
			}
			// File types not handled above return null instead of throwing.
			return null;
		}

		/// <summary>
		/// Gets an image object for a given light source <seealso cref="LightSource"/>
		/// As always, no actual call to the device is made. <see cref="Scan"/> and <see cref="IsDocumentPresent"/> should be called
		/// Be warned and don't forget to dispose the image when you're done (Use <see cref="System.IDisposable"/>)
		/// !!! a list of Image objects are not properly disposed with <see cref="Dispose()"/> on list object levels 
		/// </summary>
		/// <param name="light">The light source whose image to get</param>
		/// <param name="clipping">The requested clipping</param>
		/// <param name="optimize">The requested optimization</param>
		/// <returns>An image object</returns>
		public static Bitmap GetImage(LightSource light, ImageClipping clipping = ImageClipping.None, ImageOptimize optimize = ImageOptimize.Best)
		{
			int dwWidth = 0, dwHeight = 0;
			// Raw bytes plus the dimensions reported by the prepare call are turned into a Bitmap.
			// The caller owns and must dispose it.
			byte[] rawdata = GetImageBytes(light, optimize, ImageFileType.Raw, clipping, out dwWidth, out dwHeight);
			
			Bitmap imgResult = Tools.RawToBitmap(rawdata, dwWidth, dwHeight);
			
			int nPixelX, nPixelY;
			// Density is read separately from the current scan settings, in pixels per meter.
			PsaException.Assert(Dll.GetCurrentPixelDensity(out nPixelX, out nPixelY));
			
			// nPixelX [px/m] = 1/0.0254 * [px/inch] -- nPixelY [px/m] = 1/0.0254 * [px/inch]
			imgResult.SetResolution(nPixelX * 0.0254f, nPixelY * 0.0254f);

			return imgResult;
		}

		/// <summary>
		/// Gets the current pixel density in pixels per meter
		/// </summary>
		public static Pair<int> GetCurrentPixelPerMeter()
		{
			Pair<int> p;
			// Both fields are assigned through out, so the struct needs no initialization.
			PsaException.Assert(Dll.GetCurrentPixelDensity(out p.X, out p.Y));
			return p;
		}

		/// <summary>
		/// Gets the currently available OCR string in the machine readable PC character set
		/// </summary>
		/// <returns>A string of unicode characters</returns>
		public static string GetOcrPc()
		{
			int enc = 0;
			UIntPtr pLength;
			// The first call reports encoding and length. The second copies the text.
			PsaException.Assert(Dll.ReadOcrPc(out enc, out pLength));

			// Returns null for any encoding other than ASCII or for empty output, so callers must
			// handle null.
			if ((TextEncoding)enc != TextEncoding.Ascii || (uint)pLength == 0)
				return null;

			byte[] pData = new byte[(uint)pLength];
			GCHandle gch = GCHandle.Alloc(pData, GCHandleType.Pinned);
			try
			{
				PsaException.Assert(Dll.GetOcrOutputPc(gch.AddrOfPinnedObject(), pLength));
			}
			finally
			{
				gch.Free();
			}
			
			return Tools.CstrToString(pData);
		}
		
		/// <summary>
		/// Gets the currently available OCR string in the human readable device character set
		/// </summary>
		/// <returns>A string of unicode characters</returns>
		public static string GetOcrDevice()
		{
			int enc = 0;
			UIntPtr pLength;
			// The first call reports encoding and length. The second copies the text.
			PsaException.Assert(Dll.ReadOcrDevice(out enc, out pLength));

			// Returns null for any encoding other than ASCII or for empty output. The OnOcr proxy
			// passes that null through.
			if ((TextEncoding)enc != TextEncoding.Ascii || (uint)pLength == 0)
				return null;

			byte[] pData = new byte[(uint)pLength];
			GCHandle gch = GCHandle.Alloc(pData, GCHandleType.Pinned);
			try
			{
				PsaException.Assert(Dll.GetOcrOutputDevice(gch.AddrOfPinnedObject(), pLength));
			}
			finally
			{
				gch.Free();
			}
			
			return Tools.CstrToString(pData);
		}

		/// <summary>
		/// Gets the currently available MSR data
		/// </summary>
		/// <returns>A string of bytes</returns>
		public static byte[] GetMsr()
		{
			bool found = false;
			int length = 0;
			UIntPtr pLength;
			// Reads status and length first. found is read but does not affect the result.
			PsaException.Assert(Dll.ReadMsr(out found, out length, out pLength));

			// A length of 0 means no data, and null is returned without a copy call.
			if (0 == length)
				return null;

			byte[] pData = new byte[(uint)pLength];
			GCHandle gch = GCHandle.Alloc(pData, GCHandleType.Pinned);
			try
			{
				PsaException.Assert(Dll.GetMsrOutput(gch.AddrOfPinnedObject(), pLength));
			}
			finally
			{
				gch.Free();
			}
			
			return pData;
		}
		
		/// <summary>
		/// Gets the currently available barcode data
		/// </summary>
		/// <returns>A string of bytes</returns>
		public static byte[] GetBarcode()
		{
			bool found = false;
			int length = 0;
			UIntPtr pLength;
			// Reads status and length first. found is read but does not affect the result.
			PsaException.Assert(Dll.ReadBarcode(out found, out length, out pLength));

			// A length of 0 means no data, and null is returned without a copy call.
			if (0 == length)
				return null;

			byte[] pData = new byte[(uint)pLength];
			GCHandle gch = GCHandle.Alloc(pData, GCHandleType.Pinned);
			try
			{
				PsaException.Assert(Dll.GetBarcodeOutput(gch.AddrOfPinnedObject(), pLength));
			}
			finally
			{
				gch.Free();
			}
			
			return pData;
		}

		/// <summary>
		/// Access internal color /alert led
		/// Only Pentacore and firmware versions that come with a status LED
		/// </summary>
		public static void SetStatusLed(bool active, LedSettings settings)
		{
			// Every field of the native struct is assigned, so it can be passed without new. Color
			// and Usage are narrowed to byte, and the times to uint.
			TPSAStatusLEDSettings led;
			led.Color = (byte)settings.Color;
			led.Duration = (uint)settings.Duration;
			led.HighTime = (uint)settings.HighTime;
			led.LowTime = (uint)settings.LowTime;
			led.Usage = (byte)settings.Usage;
			led.Enabled = settings.Enabled;
			PsaException.Assert(Dll.SetStatusLEDSettings(active, led));
		}

		/// <summary>
		/// Gets the status led settings
		/// Only Pentacore and firmware versions that come with a status LED
		/// </summary>
		public static LedSettings GetStatusLed(bool active)
		{
			LedSettings settings;
			settings = new LedSettings();
			TPSAStatusLEDSettings led;
			led = new TPSAStatusLEDSettings();
			// The active flag selects which stored LED configuration is read.
			PsaException.Assert(Dll.GetStatusLEDSettings(active, out led));
			settings.Enabled = led.Enabled;
			settings.Color = (LedColor)led.Color;
			settings.Duration = (int)led.Duration;
			settings.HighTime = (int)led.HighTime;
			settings.LowTime = (int)led.LowTime;
			settings.Usage = (LedUsage)led.Usage;
			return settings;
		}

		/// <summary>
		/// Activates alert led blinking
		/// Only Pentacore and firmware versions that come with a status LED
		/// </summary>
		public static void UseStatusLed(bool active)
		{
			PsaException.Assert(Dll.UseStatusLED(active));
		}

		/// <summary>
		/// Controls an additional LED, supported by sensing-type penta, only
		/// </summary>
		public static void SetExtStatusLed(LedColor color)
		{
			PsaException.Assert(Dll.SetExtStatusLED((byte)color));
		}

		/// <summary>
		/// Sets the Buzzer a certain way
		/// Only Pentacore and firmware versions that come with a buzzer
		/// </summary>
		public static void SetBuzzer(BuzzerSettings settings)
		{
			// All four fields are assigned before use, as the struct is not constructed with new.
			TPSABuzzerSettings2 buzzer;
			buzzer.Volume = settings.Volume;
			buzzer.Duration = settings.Duration;
			buzzer.HighTime = settings.HighTime;
			buzzer.LowTime = settings.LowTime;
			PsaException.Assert(Dll.SetBuzzerSettings2(buzzer));
		}

		/// <summary>
		/// Gets the current buzzer configuration
		/// Only Pentacore and firmware versions that come with a buzzer
		/// </summary>
		public static BuzzerSettings GetBuzzer()
		{
			BuzzerSettings settings;
			settings = new BuzzerSettings();
			TPSABuzzerSettings2 buzzer;
			buzzer = new TPSABuzzerSettings2();
			PsaException.Assert(Dll.GetBuzzerSettings2(out buzzer));
			
			settings.Volume = buzzer.Volume;
			settings.Duration = buzzer.Duration;
			settings.HighTime = buzzer.HighTime;
			settings.LowTime = buzzer.LowTime;
			return settings;
		}

		/// <summary>
		/// Activates buzz
		/// Only Pentacore and firmware versions that come with a buzzer
		/// </summary>
		public static void UseBuzzer()
		{
			PsaException.Assert(Dll.UseBuzzer());
		}

		/// <summary>
		/// Removes the image at the desired page and position
		/// </summary>
		public static void ClearDisplay(int page, int position)
		{
			PsaException.Assert(Dll.ClearDisplayImage((uint)page, (uint)position));
		}

		/// <summary>
		/// Stores an image at the desired page and position
		/// </summary>
		public static void StoreDisplay(int page, int position, Image image)
		{
			// The Image is copied into a Bitmap so any Image subtype can be converted to raw
			// bytes; the copy is released once converted. The dimensions sent come from the original
			// image.
			byte[] data;
			using (Bitmap copy = new Bitmap(image))
				data = Tools.BitmapToRaw(copy);
			PsaException.Assert(Dll.StoreDisplayImage((uint)page, (uint)position, data, (uint)image.Width, (uint)image.Height));
		}

		/// <summary>
		/// Stores an image at the desired page and position
		/// </summary>
		public static void StoreDisplay(int page, int position, byte[] rawData, int width, int height)
		{
			// Raw data is passed unchanged, so its layout has to match what the device expects for
			// width by height.
			PsaException.Assert(Dll.StoreDisplayImage((uint)page, (uint)position, rawData, (uint)width, (uint)height));
		}

		/// <summary>
		/// Shows some text on the mobile display
		/// </summary>
		public static void ShowDisplay(string message)
		{
			PsaException.Assert(Dll.SetDisplayText(message));
		}

		/// <summary>
		/// Shows an image stored at the desired page and position on the display
		/// </summary>
		public static void ShowDisplay(int page, int position)
		{
			PsaException.Assert(Dll.ShowDisplayImage((uint)page, (uint)position));
		}
		
		/// <summary>
		/// Shows an image on the display - notice that the image is not stored internally
		/// </summary>
		/// <param name="image">raw image data as bitmap; empty bitmap for clear</param>
		public static void ShowDisplay(Image image)
		{
			// The image is converted and sent for immediate display only; no page or position slot
			// is written.
			byte[] data;
			using (Bitmap copy = new Bitmap(image))
				data = Tools.BitmapToRaw(copy);
			PsaException.Assert(Dll.ShowDisplayImageNoStore(data, (uint)image.Width, (uint)image.Height));
		}
		
		/// <summary>
		/// Gets the dimensions of the display
		/// </summary>
		/// <returns>A pair containing the dimensions (X and Y)</returns>
		public static Pair<int> GetDisplayDimensions()
		{
			Pair<int> result = new Pair<int>();
			uint nWidth = 0;
			uint nHeight = 0;
			PsaException.Assert(Dll.GetDisplayDimensions(out nWidth, out nHeight));
			result.X = (int)nWidth;
			result.Y = (int)nHeight;
			return result;
		}

		/// <summary>
		/// Shows an image stored at the desired page and position with a message on display
		/// </summary>
		/// <param name="message">message to display</param>
		public static void ShowDisplay(int page, int position, string message)
		{
			PsaException.Assert(Dll.ShowDisplayImageAndText((uint)page, (uint)position, message));
		}

		/// <summary>
		/// Shows an image and a message on the display - notice that the image is not stored internally
		/// </summary>
		/// <param name="image">raw image data as bitmap</param>
		/// <param name="message">message to display</param>
		public static void ShowDisplay(Image image, string message)
		{
			// Same conversion as the image-only overload, with the text sent in the same native
			// call.
			byte[] data;
			using (Bitmap copy = new Bitmap(image))
				data = Tools.BitmapToRaw(copy);
			PsaException.Assert(Dll.ShowDisplayImageNoStoreAndText(data, (uint)image.Width, (uint)image.Height, message));
		}
		
		/// <summary>
		/// Shows an image and a message on the display - notice that the image is not stored internally
		/// <param name="rawData">raw image data</param>
		/// <param name="width">image width</param>
		/// <param name="height">image height</param>
		/// <param name="message">message to display</param>
		/// </summary>
		public static void ShowDisplay(byte[] rawData, int width, int height, string message)
		{
			PsaException.Assert(Dll.ShowDisplayImageNoStoreAndText(rawData, (uint)width, (uint)height, message));
		}

		/// <summary>
		/// Call this once prior to checking whether a document is present! Prepares an ambient light scan <seealso cref="AmbientLightEstimateArtifacts"/>
		/// </summary>
		/// <param name="resolution">Low or high resolution devices - chose low whenever possible</param>
		/// <param name="light">chose right there! visible</param>
		public static void AmbientLightAnalyze(ScanResolution resolution, LightSource light)
		{
			// Per its contract this must run once before document presence is checked, so that
			// AmbientLightEstimateArtifacts has a baseline.
			PsaException.Assert(Dll.AmbientLightAnalyze((int)resolution, (int)light));
		}
		
		/// <summary>
		/// Gets the ambient light deviation
		/// </summary>
		public static double AmbientLightEstimateArtifacts()
		{
			double deviation;
			PsaException.Assert(Dll.AmbientLightEstimateArtifacts(out deviation));
			return deviation;
		}

		/// <summary>
		/// Sets the exposure factor used for thumbnails
		/// </summary>
		public static void ThumbnailSetExposureFactor(double factor)
		{
			PsaException.Assert(Dll.ThumbnailSetExposureFactor(factor));
		}
		
		public static Bitmap ThumbnailRequest()
		{
			int width = 0;
			int height = 0;
			UIntPtr iDataLen = UIntPtr.Zero;

			// The first call reports the size and dimensions. The second fills a buffer of exactly
			// that size.
			PsaException.Assert(Dll.ThumbnailRequest(out width, out height, out iDataLen));

			// The length is narrowed through uint to int for the array size.
			byte[] data = new byte[(int)(uint)iDataLen];

			PsaException.Assert(Dll.ThumbnailGetImage(data, iDataLen));
			
			// convert from 8 bit raw to managed bmp
			Bitmap bmp = Tools.Raw8BitToBitmap(data, width, height);
			
			// get data from the Api (stored internally) for this thumbnail
			int outImageWidth, outImageHeight, outPixelDensityX, outPixelDensityY;
			PsaException.Assert(Dll.ThumbnailGetResolutionInfo(out outImageWidth, out outImageHeight, out outPixelDensityX, out outPixelDensityY));
			
			// image().SetResolution
			bmp.SetResolution(outPixelDensityX*25.4f/1000.0f, outPixelDensityY*25.4f/1000.0f);
			
			return bmp;
		}
		
		public static void ThumbnailGetResolutionInfo(out int ImageWidth, out int ImageHeight, out int PixelPerMeterX, out int PixelPerMeterY)
		{
			PsaException.Assert(Dll.ThumbnailGetResolutionInfo(out ImageWidth, out ImageHeight, out PixelPerMeterX, out PixelPerMeterY));
		}

		/// <summary>
		/// Gets the thumbnail ambient light deviation
		/// </summary>
		public static double ThumbnailAmbientEstimateArtifacts()
		{
			double deviation;
			PsaException.Assert(Dll.ThumbnailAmbientEstimateArtifacts(out deviation));
			return deviation;
		}
		
		#endregion
	}
}
