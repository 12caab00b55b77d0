/*
 * Runs the real window, Form1, with its WebSocket server on a background thread, and drives it as
 * a browser page would, over WebSocket connections built from the same cMensaje JSON. Bridge is
 * the xUnit class fixture that BridgeTests shares: it prepares the device folders and environment
 * variables, starts the form, and closes it after the last test. Page opens one connection per
 * test, sends single-frame messages and waits for the reply that has a given comando. Tests that
 * change the device folders put them back, because every test in the class talks to the same
 * running form.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using cyteRio;
using Newtonsoft.Json;
using Xunit;

namespace caldeRa.Tests
{
    /// <summary>
    /// The started Form1, with stand-in folders made before it starts: a reader with its
    /// identity, one TWAIN scanner and no fingerprint reader.
    /// </summary>
    public class Bridge : IDisposable
    {
        /// <summary>
        /// Assigned on the window thread before Application.Run; the constructor reads it only
        /// after the Load signal.
        /// </summary>
        public Form1 form;
        /// <summary>
        /// Field initializers run before the constructor body, so PAGESCAN_DIR and device.txt are
        /// in place before the loop and before Form1 is created; false leaves the device
        /// unconnected here.
        /// </summary>
        public ScannerFolder scanner = new ScannerFolder(false);
        /// <summary>
        /// Base64 of the UTF-8 reader name: the idDispositivo the bridge is expected to report for
        /// the reader in GetDispositivosListsEachTypesDevices and
        /// PluggingTheReaderBackTellsEveryPage.
        /// </summary>
        public string scannerId = Convert.ToBase64String(Encoding.UTF8.GetBytes("CALREFEN V. 3"));

        public Bridge()
        {
            // Each folder is deleted and recreated empty, and its variable is set before Form1
            // exists. FINGERPRINT_DIR stays empty, so BIOMETRICO lists "[]".
            foreach (string variable in new[] { "TWAIN_DIR", "FINGERPRINT_DIR" })
            {
                string folder = Path.Combine(Path.GetTempPath(), "caldeRa.tests.bridge." + variable);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable(variable, folder);
            }
            // One empty file makes exactly one TWAIN source, listed under the file name
            // "Caja.png".
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("TWAIN_DIR"), "Caja.png"), "");
            ManualResetEvent loaded = new ManualResetEvent(false);
            // Application.Run blocks until the form closes, so the form needs its own thread.
            Thread window = new Thread(() =>
            {
                form = new Form1();
                form.Load += (o, e) => loaded.Set();
                Application.Run(form);
            });
            // A background thread cannot keep the test process alive if the form is never closed.
            window.IsBackground = true;
            // Windows Forms requires a single-threaded apartment.
            window.SetApartmentState(ApartmentState.STA);
            window.Start();
            // Returns only after Load has fired, so tests do not connect before the form is up.
            loaded.WaitOne();
        }

        public void Dispose()
        {
            // Close must run on the window thread; closing the form ends Application.Run and the
            // thread.
            form.Invoke(new Action(form.Close));
            scanner.Dispose();
        }
    }

    /// <summary>
    /// A page: a WebSocket client on the configured address.
    /// </summary>
    class Page : IDisposable
    {
        /// <summary>
        /// A fresh connection per Page, so each test is its own client of the bridge.
        /// </summary>
        ClientWebSocket socket = new ClientWebSocket();

        public Page()
        {
            // The address comes from the servidorWebSocket app setting, the same key the bridge's
            // configuration is read from.
            socket.ConnectAsync(new Uri(ConfigurationManager.AppSettings["servidorWebSocket"]), CancellationToken.None).Wait();
        }

        /// <summary>
        /// Only these three fields are set; every other cMensaje field is serialized at its
        /// default.
        /// </summary>
        public void Send(string cDispositivo, string comando, string IDDispositivo = null)
        {
            string json = JsonConvert.SerializeObject(new cMensaje { cDispositivo = cDispositivo, comando = comando, IDDispositivo = IDDispositivo });
            // Sent as one complete text frame (endOfMessage true).
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>
        /// The next message named comando, skipping the others; fails after ten seconds.
        /// </summary>
        public cMensaje Receive(string comando)
        {
            // One ten-second budget covers the whole wait, skipped messages included; once it runs
            // out, ReceiveAsync is cancelled and .Result throws, which fails the test.
            CancellationTokenSource timeout = new CancellationTokenSource(10000);
            while (true)
            {
                // A new stream per message, so fragments of a skipped message never leak into the
                // next one.
                MemoryStream message = new MemoryStream();
                byte[] buffer = new byte[65536];
                WebSocketReceiveResult result;
                do
                {
                    // Larger messages, such as the scan images, arrive as several frames; they are
                    // appended until EndOfMessage.
                    result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token).Result;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                cMensaje mensaje = JsonConvert.DeserializeObject<cMensaje>(Encoding.UTF8.GetString(message.ToArray()));
                // Anything else, such as an event broadcast to every page, is dropped and the loop
                // reads on.
                if (mensaje.comando == comando)
                    return mensaje;
            }
        }

        public void Dispose()
        {
            // Performs the close handshake so the bridge sees the page go away.
            socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
        }
    }

    /// <summary>
    /// xUnit creates a single Bridge and hands the same instance to every test in this class.
    /// </summary>
    public class BridgeTests : IClassFixture<Bridge>
    {
        Bridge bridge;

        public BridgeTests(Bridge bridge)
        {
            this.bridge = bridge;
        }

        [Fact]
        public void GetDispositivosListsEachTypesDevices()
        {
            using (Page page = new Page())
            {
                page.Send("LECTORTARJETAIDENTIDAD", "getDispositivos");
                // Lists the reader, under the id computed from its name.
                Assert.Equal("[{\"idDispositivo\":\"" + bridge.scannerId + "\",\"nombreDispositivo\":\"CALREFEN V. 3\"}]", page.Receive("result_getDispositivos").data1);
                page.Send("SCANNER", "getDispositivos");
                cMensaje twain = page.Receive("result_getDispositivos");
                // resultado "1" is success; the TWAIN id is derived from the file name in the same
                // way as the reader's id.
                Assert.Equal(new[] { "SCANNER", "1", "[{\"idDispositivo\":\"Q2FqYS5wbmc=\",\"nombreDispositivo\":\"Caja.png\"}]" }, new[] { twain.cDispositivo, twain.resultado, twain.data1 });
                page.Send("BIOMETRICO", "getDispositivos");
                // The fingerprint folder is empty, so the list is an empty JSON array.
                Assert.Equal("[]", page.Receive("result_getDispositivos").data1);
            }
        }

        [Fact]
        public void ScanDocumentReturnsTheOcrTextAndTheImages()
        {
            // Different seeds give each image different pixels, so a mix-up between data2 to data5
            // fails the test.
            byte[] visible = bridge.scanner.WritePpm("visible.ppm", 20, 12, 1);
            byte[] ultraviolet = bridge.scanner.WritePpm("ultraviolet.ppm", 20, 12, 2);
            byte[] infrared = bridge.scanner.WritePpm("infrared.ppm", 20, 12, 3);
            byte[] face = bridge.scanner.WritePpm("face.ppm", 6, 8, 4);
            // The OCR text is read from this file and returned unchanged in data1.
            bridge.scanner.Write("ocr.txt", "IDUTO123<<<");
            using (Page page = new Page())
            {
                page.Send("LECTORTARJETAIDENTIDAD", "scanDocument", bridge.scannerId);
                cMensaje reply = page.Receive("result_scanDocument");
                Assert.Equal("IDUTO123<<<", reply.data1);
                // Each image comes back as Base64; decoding it to packed RGB compares it byte for
                // byte with what was written.
                Assert.Equal(visible, DeviceTests.Pixels(reply.data2));
                Assert.Equal(ultraviolet, DeviceTests.Pixels(reply.data3));
                Assert.Equal(infrared, DeviceTests.Pixels(reply.data4));
                Assert.Equal(face, DeviceTests.Pixels(reply.data5));
                // The bridge leaves no scanned files behind in ./imagesScanned.
                Assert.Empty(Directory.GetFiles("./imagesScanned"));
            }
        }

        [Fact]
        public void ScanDocumentWithNoDocumentAsksForIt()
        {
            // File.Delete does not throw if the file is already gone.
            File.Delete(bridge.scanner["visible.ppm"]);
            using (Page page = new Page())
            {
                page.Send("LECTORTARJETAIDENTIDAD", "scanDocument", bridge.scannerId);
                cMensaje reply = page.Receive("result_scanDocument");
                // resultado "0" is failure; msgError is sent with the HTML entity as it stands.
                Assert.Equal("0", reply.resultado);
                Assert.Equal("No ha ingresado el documento de identificaci&oacute;n", reply.msgError);
            }
        }

        [Fact]
        public void ACommandToADeviceThatIsNotConnectedAsksToRetry()
        {
            using (Page page = new Page())
            {
                // The fingerprint folder is empty, so no id matches a connected device.
                page.Send("BIOMETRICO", "captureFingerprint", "bm8gZXN0w6E=");
                cMensaje reply = page.Receive("result_captureFingerprint");
                Assert.Equal(new[] { "0", "El dispositivo no se encuentra conectado", "retry" }, new[] { reply.resultado, reply.msgError, reply.data1 });
            }
        }

        [Fact]
        public void PluggingTheReaderBackTellsEveryPage()
        {
            using (Page one = new Page())
            using (Page two = new Page())
            {
                // The sockets are added on the window's thread: a round trip makes sure of both.
                one.Send("BIOMETRICO", "getDispositivos");
                two.Send("BIOMETRICO", "getDispositivos");
                one.Receive("result_getDispositivos");
                two.Receive("result_getDispositivos");
                string moved = ScannerFolder.Folder + ".moved";
                // Moving the folder away unplugs the reader; moving it back plugs it in again.
                Directory.Move(ScannerFolder.Folder, moved);
                // Leaves time for the bridge to see the folder gone before it returns.
                Thread.Sleep(500);
                Directory.Move(moved, ScannerFolder.Folder);
                // Both pages must get the event, not only one.
                foreach (Page page in new[] { one, two })
                {
                    cMensaje evento = page.Receive("eventCountDispositivosChange");
                    Assert.Equal(ctipoMensaje.EVENTO, evento.tipoMensaje);
                    Assert.Equal("[{\"idDispositivo\":\"" + bridge.scannerId + "\",\"nombreDispositivo\":\"CALREFEN V. 3\"}]", evento.data1);
                }
            }
        }

        [Fact]
        public void EventCountDispositivosChangeFromAPageSendsTheFreshList()
        {
            string fingerprints = Environment.GetEnvironmentVariable("FINGERPRINT_DIR");
            // A fingerprint reader appears without any device-change event having been broadcast;
            // the page asks for the list itself.
            File.WriteAllText(Path.Combine(fingerprints, "Huellero.png"), "");
            try
            {
                using (Page page = new Page())
                {
                    page.Send("BIOMETRICO", "eventCountDispositivosChange");
                    cMensaje evento = page.Receive("eventCountDispositivosChange");
                    Assert.Equal(ctipoMensaje.EVENTO, evento.tipoMensaje);
                    Assert.Equal("[{\"idDispositivo\":\"SHVlbGxlcm8ucG5n\",\"nombreDispositivo\":\"Huellero.png\"}]", evento.data1);
                }
            }
            finally
            {
                // Removes the reader and asks again, so the bridge's list is empty for the tests
                // that expect "[]" from BIOMETRICO.
                File.Delete(Path.Combine(fingerprints, "Huellero.png"));
                using (Page page = new Page())
                {
                    page.Send("BIOMETRICO", "eventCountDispositivosChange");
                    page.Receive("eventCountDispositivosChange");
                }
            }
        }

        [Fact]
        public void EachMessageGoesToTheWindowAndTheLog()
        {
            using (Page page = new Page())
            {
                // A unique id that the reply echoes back; finding it proves this very message was
                // written out.
                page.Send("SCANNER", "getDispositivos", "registro-" + Guid.NewGuid());
                string id = page.Receive("result_getDispositivos").IDDispositivo;
                // The text box belongs to the window thread, so it is read through Invoke.
                string text = (string)bridge.form.Invoke(new Func<string>(() => bridge.form.textBox1.Text));
                Assert.Contains(id, text);
                Assert.Contains(id, File.ReadAllText("./caldeRa.log"));
            }
        }
    }
}
