/*
 * Drives the Calrefen.FullPage Api end to end against a scanner imitated by files. Each test makes
 * a ScannerFolder whose files stand for the device, its document images and its OCR, MSR, barcode,
 * touch and display data. PAGESCAN_DIR points the Api at that folder. Tests write or delete those
 * files, then check what Api returns, throws, raises or writes back. Api is static, so connection
 * state, settings, log sink and event handlers carry from call to call, and handlers must be
 * detached afterwards, as Events does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using Calrefen.FullPage;
using Xunit;

namespace caldeRa.Tests
{
    /// <summary>
    /// The library's jobs through Api, on the scanner stand-in.
    /// </summary>
    public class ApiTests
    {
        /// <summary>
        /// Asks for all four lights at the given resolution. Tests switch single lights off
        /// afterwards where they need a gap.
        /// </summary>
        static ScanSettings AllLights(ScanResolution resolution)
        {
            return new ScanSettings { Infrared = ScanLightFlags.Use, Visible = ScanLightFlags.Use, Ultraviolet = ScanLightFlags.Use, UltravioletVisible = ScanLightFlags.Use, Resolution = resolution };
        }

        /// <summary>
        /// Turns encoded image bytes back into a Bitmap for pixel comparison. The stream is left
        /// open because GDI+ may read from it for the Bitmap's lifetime.
        /// </summary>
        static Bitmap Decode(byte[] data)
        {
            return new Bitmap(new MemoryStream(data));
        }

        [Fact]
        public void ConnectionAndIdentity()
        {
            using (ScannerFolder scanner = new ScannerFolder(false))
            {
                // A PAGESCAN_DIR that does not exist makes ConnectToDevice fail with
                // Device_NotFound, naming that path, and the device is reported unplugged.
                Environment.SetEnvironmentVariable("PAGESCAN_DIR", scanner["missing"]);
                PsaException notFound = Assert.Throws<PsaException>(() => Api.ConnectToDevice());
                Assert.Equal(Result.Device_NotFound, notFound.Result);
                Assert.Contains(scanner["missing"], notFound.Message);
                Assert.False(Api.IsDevicePlugged());

                Environment.SetEnvironmentVariable("PAGESCAN_DIR", ScannerFolder.Folder);
                // With the folder present, reads fail with Device_NotConnected until a connect
                // succeeds. A second connect then fails with Device_AlreadyConnected.
                Assert.Equal(Result.Device_NotConnected, Assert.Throws<PsaException>(() => Api.GetDeviceInfo()).Result);
                Api.ConnectToDevice();
                Assert.True(Api.IsDeviceConnected());
                Assert.Equal(Result.Device_AlreadyConnected, Assert.Throws<PsaException>(() => Api.ConnectToDevice()).Result);

                DeviceInfo info = Api.GetDeviceInfo();
                Assert.Equal(new[] { 3, 7, 0x1234, 66 }, new[] { info.Version, info.Number, info.Vid, info.Pid });
                Assert.Equal(DeviceInfoFlags.UvLight | DeviceInfoFlags.Color, info.Features);
                Assert.Equal(4, Api.GetApiInfo().ApiVersion);
                // With a default, a property the device lacks yields the default.
                // GetPropertyString on such a key throws UnsupportedFunction. The int and uint
                // overloads read the same firmware major number.
                Assert.Equal("SN-0001", Api.GetProperty(PropertyKey.DeviceSerialNumber, "none"));
                Assert.Equal("none", Api.GetProperty(PropertyKey.DevicePcbRevision, "none"));
                Assert.Equal(2, Api.GetProperty(PropertyKey.DeviceFirmwareVersionMajor, 0));
                Assert.Equal(2u, Api.GetProperty(PropertyKey.DeviceFirmwareVersionMajor, 0u));
                Assert.False(Api.HasPropertyInt(PropertyKey.DeviceSerialNumber));
                Assert.Equal(Result.UnsupportedFunction, Assert.Throws<PsaException>(() => Api.GetPropertyString(PropertyKey.DevicePcbRevision)).Result);
            }
        }

        [Fact]
        public void ScanSettingsScanAndImages()
        {
            using (ScannerFolder scanner = new ScannerFolder())
            {
                // WritePpm returns the raw pixel bytes in the form Tools.BitmapToRaw produces, so
                // images can be compared byte for byte.
                byte[] visible = scanner.WritePpm("visible.ppm", 1240, 874, 1);
                byte[] infrared = scanner.WritePpm("infrared.ppm", 1240, 874, 2);
                byte[] face = scanner.WritePpm("face.ppm", 30, 40, 3);
                ScanSettings settings = AllLights(ScanResolution.Med3);
                settings.UltravioletVisible = ScanLightFlags.None;
                Api.SetScanSettings(settings);
                Assert.Equal(ScanLightFlags.None, Api.GetScanSettings().UltravioletVisible);
                Assert.Equal(ScanResolution.Med3, Api.GetScanSettings().Resolution);
                // A resolution of Undefined is rejected with Result.Fail.
                Assert.Equal(Result.Fail, Assert.Throws<PsaException>(() => Api.SetScanSettings(AllLights(ScanResolution.Undefined))).Result);

                Assert.True(Api.IsDocumentPresent());
                Api.Scan();
                Bitmap image = Api.GetImage(LightSource.Visible);
                // The visible image comes back pixel for pixel as written and, at Med3, carries
                // 300 dpi.
                Assert.Equal(visible, Tools.BitmapToRaw(image));
                Assert.Equal(300, Math.Round(image.HorizontalResolution));
                Assert.Equal(infrared, Tools.BitmapToRaw(Api.GetImage(LightSource.Infrared, ImageClipping.Document)));
                Assert.Equal(face, Tools.BitmapToRaw(Api.GetImage(LightSource.Visible, ImageClipping.Face)));
                // Ultraviolet was asked for but has no image; ultraviolet+visible was not asked for.
                Assert.Contains("ultraviolet", Assert.Throws<PsaException>(() => Api.GetImage(LightSource.Ultraviolet)).Message);
                Assert.Throws<PsaException>(() => Api.GetImage(LightSource.UltravioletVisible));

                int width, height;
                // BMP and PNG are lossless, so their decoded pixels must match exactly. JPEG is
                // lossy, so only its size is checked. Ppm returns the very bytes of the file on
                // disk.
                Assert.Equal(visible, Tools.BitmapToRaw(Decode(Api.GetImageBytes(LightSource.Visible, ImageOptimize.Best, ImageFileType.Bmp, ImageClipping.None, out width, out height))));
                Assert.Equal(face, Tools.BitmapToRaw(Decode(Api.GetImageBytes(LightSource.Visible, ImageOptimize.Best, ImageFileType.Png, ImageClipping.Face, out width, out height))));
                Assert.Equal(new Size(1240, 874), Decode(Api.GetImageBytes(LightSource.Visible, ImageOptimize.Best, ImageFileType.Jpeg, ImageClipping.None, out width, out height)).Size);
                byte[] ppm = Api.GetImageBytes(LightSource.Visible, ImageOptimize.Best, ImageFileType.Ppm, ImageClipping.None, out width, out height);
                Assert.Equal(File.ReadAllBytes(scanner["visible.ppm"]), ppm);

                // 1240 x 874 pixels at 300 dpi are 105 x 74 mm: an ID-2 document.
                Pair<double> size = Api.GetClippedDocumentSizeMillimeters();
                // 1240 / 300 × 25.4 = 104.99 mm and 874 / 300 × 25.4 = 74.00 mm. With a precision
                // of one decimal, both round to the expected values.
                Assert.Equal(105.0, size.X, 1);
                Assert.Equal(74.0, size.Y, 1);
                Assert.Equal(DocumentShape.Id2, Api.GetClippedDocumentShape());
                ResolutionInfo low = Api.GetResolutionInfo(ScanResolution.Low);
                Assert.Equal(new[] { 1240, 874, 5906 }, new[] { low.ImageWidth, low.ImageHeight, low.PixelPerMeterX });
                // 11811 pixels per meter is 300 dpi (300 / 0.0254 ≈ 11811), matching the scan
                // above.
                Assert.Equal(11811, Api.GetCurrentPixelPerMeter().Y);

                // Document presence follows visible.ppm. Once the file is gone, IsDocumentPresent
                // turns false and Scan throws.
                File.Delete(scanner["visible.ppm"]);
                Assert.False(Api.IsDocumentPresent());
                Assert.Throws<PsaException>(() => Api.Scan());
            }
        }

        [Fact]
        public void OcrMsrAndBarcode()
        {
            using (ScannerFolder scanner = new ScannerFolder())
            {
                scanner.WritePpm("visible.ppm", 4, 4, 1);
                Api.Scan();
                // With no ocr.txt or msr.txt when Scan ran, the results are null rather than
                // empty.
                Assert.Null(Api.GetOcrPc());
                Assert.Null(Api.GetMsr());
                scanner.Write("ocr.txt", "P<UTOERIKSSON<<ANNA");
                scanner.Write("msr.txt", "%B123^X");
                scanner.Write("barcode.txt", "4006381333931");
                // Files written after a scan are not seen until the next Scan, so the barcode is
                // still null here.
                Assert.Null(Api.GetBarcode());
                Api.Scan();
                Assert.Equal("P<UTOERIKSSON<<ANNA", Api.GetOcrPc());
                Assert.Equal("P<UTOERIKSSON<<ANNA", Api.GetOcrDevice());
                Assert.Equal("%B123^X", Encoding.ASCII.GetString(Api.GetMsr()));
                Assert.Equal("4006381333931", Encoding.ASCII.GetString(Api.GetBarcode()));
            }
        }

        [Fact]
        public void Events()
        {
            using (ScannerFolder scanner = new ScannerFolder())
            {
                List<string> seen = new List<string>();
                // Handlers are raised by the Api's polling, possibly off the test thread, so every
                // access to seen takes its lock, here and in Wait.
                Action<string> add = what => { lock (seen) seen.Add(what); };
                EventHandler<PlugEventArgs> plug = (o, e) => add(e.State.ToString());
                EventHandler<EventArgs> present = (o, e) => add("present");
                EventHandler<EventArgs> removed = (o, e) => add("removed");
                EventHandler<OcrEventArgs> ocr = (o, e) => add("ocr " + e.Data);
                EventHandler<MsrEventArgs> msr = (o, e) => add("msr");
                EventHandler<BarcodeEventArgs> barcode = (o, e) => add("barcode " + Encoding.ASCII.GetString(e.Data));
                EventHandler<TouchEventArgs> down = (o, e) => add("down " + e.Position.X + " " + e.Position.Y);
                EventHandler<TouchEventArgs> up = (o, e) => add("up " + e.Position.X);
                Api.OnDevicePlugged += plug;
                Api.OnDocumentPresent += present;
                Api.OnDocumentRemove += removed;
                Api.OnOcr += ocr;
                Api.OnMsr += msr;
                Api.OnBarcode += barcode;
                Api.OnTouchDown += down;
                Api.OnTouchUp += up;
                try
                {
                    // The poll looks every 100 ms: let it see the emptied folder first.
                    Thread.Sleep(300);
                    scanner.Write("ocr.txt", "MRZ");
                    scanner.Write("barcode.txt", "123");
                    scanner.WritePpm("visible.ppm", 4, 4, 1);
                    // One document arrival brings the present event plus OCR and barcode events
                    // carrying the text of ocr.txt and barcode.txt.
                    Wait(seen, "present", "ocr MRZ", "barcode 123");
                    File.Delete(scanner["visible.ppm"]);
                    Wait(seen, "removed");
                    // Handlers record X and Y for a touch down but only X for a touch up.
                    scanner.Write("touch.txt", "down 0.25 0.5");
                    Wait(seen, "down 0.25 0.5");
                    scanner.Write("touch.txt", "up 0.75 0");
                    Wait(seen, "up 0.75");
                    // Deleting the whole folder reads as unplugging and drops the connection.
                    // Recreating it reads as plugging in again.
                    Directory.Delete(ScannerFolder.Folder, true);
                    Wait(seen, "Unplugged");
                    Assert.False(Api.IsDeviceConnected());
                    Directory.CreateDirectory(ScannerFolder.Folder);
                    Wait(seen, "Plugged");
                    // No msr.txt was written, so no MSR event may have fired.
                    Assert.DoesNotContain("msr", seen);
                }
                finally
                {
                    // Api's events are static, so the handlers are removed even when an assertion
                    // fails. Left attached, they would keep writing to seen during later tests.
                    Api.OnDevicePlugged -= plug;
                    Api.OnDocumentPresent -= present;
                    Api.OnDocumentRemove -= removed;
                    Api.OnOcr -= ocr;
                    Api.OnMsr -= msr;
                    Api.OnBarcode -= barcode;
                    Api.OnTouchDown -= down;
                    Api.OnTouchUp -= up;
                }
            }
        }

        /// <summary>
        /// Polls up to 100 times with 50 ms pauses, about five seconds, until every expected entry
        /// is in seen, in any order and among any others.
        /// </summary>
        static void Wait(List<string> seen, params string[] expected)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (seen)
                {
                    if (Array.TrueForAll(expected, seen.Contains))
                        return;
                }
                Thread.Sleep(50);
            }
            // Reached only on timeout, when seen lacks at least one expected entry. This assertion
            // then always fails and shows both lists.
            Assert.Equal(expected, seen);
        }

        [Fact]
        public void LedAndBuzzer()
        {
            using (new ScannerFolder())
            {
                // Separate LED settings are kept for the two states chosen by the bool, and each
                // reads back equal to what was set.
                LedSettings on = new LedSettings { Enabled = true, Color = LedColor.Green, Usage = LedUsage.Flashing, Duration = 3000, HighTime = 200, LowTime = 100 };
                LedSettings off = new LedSettings { Enabled = false, Color = LedColor.Red, Usage = LedUsage.Permanent };
                Api.SetStatusLed(true, on);
                Api.SetStatusLed(false, off);
                Assert.Equal(on, Api.GetStatusLed(true));
                Assert.Equal(off, Api.GetStatusLed(false));
                Api.UseStatusLed(true);
                Api.SetExtStatusLed(LedColor.Blue);

                BuzzerSettings buzzer = new BuzzerSettings { Volume = 9, Duration = 500, HighTime = 50, LowTime = 25 };
                Api.SetBuzzer(buzzer);
                Assert.Equal(buzzer, Api.GetBuzzer());
                // UseStatusLed, SetExtStatusLed and UseBuzzer only have to succeed, since nothing
                // here observes their effect.
                Api.UseBuzzer();
                Api.AutoResetEnabled = true;
                Assert.True(Api.AutoResetEnabled);
            }
        }

        [Fact]
        public void Display()
        {
            using (ScannerFolder scanner = new ScannerFolder())
            {
                Assert.Equal(new Pair<int>(320, 240), Api.GetDisplayDimensions());
                // 5 × 3 pixels at 3 bytes each make 45 bytes. The fixed seed gives the same pixels
                // on every run.
                byte[] pixels = new byte[5 * 3 * 3];
                new Random(4).NextBytes(pixels);
                Bitmap image = Tools.RawToBitmap(pixels, 5, 3);
                Api.StoreDisplay(1, 2, image);
                Api.ShowDisplay(1, 2, "Bienvenido");
                Assert.Equal("Bienvenido", File.ReadAllText(scanner["display.txt"]));
                byte[] shown = File.ReadAllBytes(scanner["display.ppm"]);
                // display.ppm ends with the stored image's pixel bytes, so only its last 45 bytes
                // are compared.
                Assert.Equal(pixels, new ArraySegment<byte>(shown, shown.Length - pixels.Length, pixels.Length));
                // Showing text alone removes the image file, and showing an image alone, below,
                // removes the text file.
                Api.ShowDisplay("Solo texto");
                Assert.False(File.Exists(scanner["display.ppm"]));
                // After ClearDisplay the slot is empty, so showing it fails with a message naming
                // the page and position.
                Api.ClearDisplay(1, 2);
                Assert.Contains("page 1, position 2", Assert.Throws<PsaException>(() => Api.ShowDisplay(1, 2)).Message);
                Api.ShowDisplay(image);
                Assert.False(File.Exists(scanner["display.txt"]));
            }
        }

        [Fact]
        public void ConfigurationAndFirmware()
        {
            using (new ScannerFolder())
            {
                // With no configuration stored, GetPentaConfig throws with this exact message
                // rather than returning an empty array.
                Assert.Equal("Zero length configuration.", Assert.Throws<PsaException>(() => Api.GetPentaConfig()).Message);
                Api.SetPentaConfig(new byte[] { 1, 2, 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, Api.GetPentaConfig());
                // UpdateDevice with the Configuration type replaces the stored configuration, as
                // SetPentaConfig does.
                Api.UpdateDevice(DeviceUpdateType.Configuration, new byte[] { 4, 5 });
                Assert.Equal(new byte[] { 4, 5 }, Api.GetPentaConfig());

                Api.UpdateFirmware(Encoding.ASCII.GetBytes(":10010000214601360121470136007EFE09D2190140\n:00000001FF\n"));
                // A colon inside a record makes Api count one line too many.
                Assert.Contains("2 records, not 3", Assert.Throws<PsaException>(() => Api.UpdateFirmware(Encoding.ASCII.GetBytes(":0100:00\n:00000001FF\n"))).Message);
            }
        }

        [Fact]
        public void Logging()
        {
            using (new ScannerFolder())
            {
                List<string> lines = new List<string>();
                // At Debug level each call is logged with its level and underlying call name, so
                // GetDeviceInfo appears as GetSystemInfo.
                Api.SetLogging(line => { lock (lines) lines.Add(line); }, LogLevel.Debug);
                Api.GetDeviceInfo();
                Assert.Contains(lines, line => line.Contains("DEBUG GetSystemInfo"));

                // At Error level a successful call logs nothing, while the failure after
                // disconnecting logs an ERROR line with its reason.
                Api.SetLogging(line => { lock (lines) lines.Add(line); }, LogLevel.Error);
                lines.Clear();
                Api.GetDeviceInfo();
                Assert.Empty(lines);
                Api.DisconnectFromDevice();
                Assert.Throws<PsaException>(() => Api.GetDeviceInfo());
                Assert.Contains(lines, line => line.Contains("ERROR GetSystemInfo : Not connected to a device"));

                // A null sink turns logging off whatever the level.
                Api.SetLogging(null, LogLevel.Trace);
                lines.Clear();
                Assert.Throws<PsaException>(() => Api.GetDeviceInfo());
                Assert.Empty(lines);
            }
        }

        [Fact]
        public void ClockAndBattery()
        {
            using (ScannerFolder scanner = new ScannerFolder())
            {
                DateTime set = new DateTime(2030, 5, 17, 8, 30, 0);
                Api.SetRealTimeClock(set);
                // The clock keeps running after being set, so the read-back may be up to five
                // seconds past the set time.
                Assert.InRange(Api.GetRealTimeClock(), set, set.AddSeconds(5));
                Assert.Equal(81, Api.GetBatteryChargeLevel());
                // Rewriting device.txt with only a version line takes battery support away, so the
                // same call now throws UnsupportedFunction.
                scanner.Write("device.txt", "Version=3\n");
                Assert.Equal(Result.UnsupportedFunction, Assert.Throws<PsaException>(() => Api.GetBatteryChargeLevel()).Result);
            }
        }

        [Fact]
        public void ThumbnailsAndChecks()
        {
            using (ScannerFolder scanner = new ScannerFolder())
            {
                // Before visible.ppm exists, ThumbnailRequest throws.
                Assert.Throws<PsaException>(() => Api.ThumbnailRequest());
                byte[] pixels = scanner.WritePpm("visible.ppm", 3, 2, 5);
                Api.SetScanSettings(AllLights(ScanResolution.High));
                Api.ThumbnailSetExposureFactor(0.5);
                Bitmap thumbnail = Api.ThumbnailRequest();
                Assert.Equal(new Size(3, 2), thumbnail.Size);
                // The thumbnail is grey. Bytes 3 to 5 are the second pixel of the top row,
                // weighted 0.299, 0.587 and 0.114, and rounded by adding 500 before the integer
                // division. For 100, 100, 100 that is 100500 / 1000 = 100.
                int grey = (299 * pixels[3] + 587 * pixels[4] + 114 * pixels[5] + 500) / 1000;
                Assert.Equal(Color.FromArgb(grey, grey, grey), thumbnail.GetPixel(1, 0));
                Assert.Equal(600, Math.Round(thumbnail.HorizontalResolution));

                Assert.True(Api.CheckUvDullness());
                Assert.False(Api.CheckB900Ink());
                Assert.Equal(0.25, Api.EstimateDocumentMotion(LightSource.Visible));
                Assert.Equal(0.5, Api.ThumbnailAmbientEstimateArtifacts());
                // The ambient-light estimate throws until AmbientLightAnalyze has run, then
                // returns 0.5.
                Assert.Throws<PsaException>(() => Api.AmbientLightEstimateArtifacts());
                Api.AmbientLightAnalyze(ScanResolution.Low, LightSource.Visible);
                Assert.Equal(0.5, Api.AmbientLightEstimateArtifacts());
            }
        }
    }
}
