/*
 * Tests cOrquestadorDispositivo directly, without a WebSocket server: a recording connection
 * stands in the socket list, and the orchestrator answers into it. Device fills a fresh folder
 * with one PNG and points the device type's environment variable at it. Run registers the type,
 * checks the listing and sends one command, then checks the reply's shape. The tests compare the
 * returned image with the pixels that Device wrote.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Calrefen.FullPage;
using Fleck;
using Newtonsoft.Json;
using Xunit;

namespace caldeRa.Tests
{
    /// <summary>
    /// The TWAIN scanner and the fingerprint reader, through cOrquestadorDispositivo as the
    /// program joins it: a device type, a Form1 and a socket list.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Keeps each message the orchestrator sends, decoded, in the order sent.
        /// </summary>
        class Socket : IWebSocketConnection
        {
            public List<cMensaje> received = new List<cMensaje>();
            public Action OnOpen { get; set; }
            public Action OnClose { get; set; }
            public Action<string> OnMessage { get; set; }

            public void Send(string message)
            {
                received.Add(JsonConvert.DeserializeObject<cMensaje>(message));
            }
        }

        /// <summary>
        /// A stand-in folder, named by the variable, with one device in it: an image of made-up
        /// pixels. Returns them, packed RGB.
        /// </summary>
        static byte[] Device(string variable, string name)
        {
            // The variable is set before the orchestrator is built, so registrarDispositivo sees
            // only this folder.
            string folder = Path.Combine(Path.GetTempPath(), "caldeRa.tests." + variable);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable(variable, folder);
            Directory.CreateDirectory("./imagesScanned");
            // 7 by 5 pixels at 3 bytes each: 105 bytes.
            byte[] pixels = new byte[7 * 5 * 3];
            // Seeding with the name's length makes the pixels the same on every run; PNG is
            // lossless, so they can be compared exactly.
            new Random(name.Length).NextBytes(pixels);
            Tools.RawToBitmap(pixels, 7, 5).Save(Path.Combine(folder, name), ImageFormat.Png);
            return pixels;
        }

        static cMensaje Run(clasesDispositivos tipo, string comando, string nombre, Action antes = null)
        {
            Socket socket = new Socket();
            cOrquestadorDispositivo orquestador = new cOrquestadorDispositivo(tipo, new cyteRio.Form1(), new List<IWebSocketConnection> { socket });
            orquestador.registrarDispositivo();
            // received[0] is the reply to this listing; the id is Base64 of the UTF-8 file name.
            orquestador.ejecutarComando(new cMensaje { comando = "getDispositivos", cDispositivo = tipo.ToString() });
            string id = Convert.ToBase64String(Encoding.UTF8.GetBytes(nombre));
            Assert.Equal("[{\"idDispositivo\":\"" + id + "\",\"nombreDispositivo\":\"" + nombre + "\"}]", socket.received[0].data1);
            // Runs between listing and command, so a test can remove the device after it has been
            // listed.
            if (antes != null)
                antes();
            orquestador.ejecutarComando(new cMensaje { comando = comando, cDispositivo = tipo.ToString(), IDDispositivo = id });
            // Exactly one reply per command: the listing and this one.
            Assert.Equal(2, socket.received.Count);
            cMensaje respuesta = socket.received[1];
            // The reply echoes result_ plus the command, the device type and the id, and is a
            // RESPUESTA.
            Assert.Equal(new[] { "result_" + comando, tipo.ToString(), id }, new[] { respuesta.comando, respuesta.cDispositivo, respuesta.IDDispositivo });
            Assert.Equal(ctipoMensaje.RESPUESTA, respuesta.tipoMensaje);
            return respuesta;
        }

        internal static byte[] Pixels(string base64)
        {
            // Base64, then the PNG bytes, then a Bitmap, then packed RGB.
            return Tools.BitmapToRaw(new Bitmap(new MemoryStream(Convert.FromBase64String(base64))));
        }

        [Fact]
        public void ScannerListsSourcesAndScansAPage()
        {
            byte[] pixels = Device("TWAIN_DIR", "Escaner Caja 1.png");
            cMensaje respuesta = Run(clasesDispositivos.SCANNER, "scanDocument", "Escaner Caja 1.png");
            Assert.Equal(pixels, Pixels(respuesta.data1));
            // The image comes back only in the message, with no file left behind.
            Assert.False(File.Exists("./imagesScanned/imgScanner.png"));
        }

        [Fact]
        public void FingerprintReaderListsReadersAndCaptures()
        {
            byte[] pixels = Device("FINGERPRINT_DIR", "Huellero.png");
            cMensaje respuesta = Run(clasesDispositivos.BIOMETRICO, "captureFingerprint", "Huellero.png");
            Assert.Equal(pixels, Pixels(respuesta.data1));
            Assert.False(File.Exists("./imagesScanned/imgHuella.png"));
        }

        [Fact]
        public void ADeviceThatHasGoneGetsAnErrorReply()
        {
            Device("TWAIN_DIR", "Escaner.png");
            cMensaje respuesta = Run(clasesDispositivos.SCANNER, "scanDocument", "Escaner.png",
                () => File.Delete(Path.Combine(Environment.GetEnvironmentVariable("TWAIN_DIR"), "Escaner.png")));
            // The device vanished after listing, so the reply is a failure with no image.
            Assert.Equal("0", respuesta.resultado);
            Assert.Contains("not available", respuesta.msgError);
            Assert.Null(respuesta.data1);
        }
    }
}
