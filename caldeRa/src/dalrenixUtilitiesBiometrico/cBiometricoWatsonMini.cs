/*
 * Captures fingerprints for the bridge. The orchestrator first gets the connected readers, each
 * keyed by the Base64 of its UTF-8 name, and later passes one of those keys back with a command.
 * For captureFingerprint the key is decoded back to the reader name. The image is saved as PNG
 * under ./imagesScanned, which Form1_Load creates, then read back as Base64 into data1 and the
 * file deleted. The reply then goes out through the orchestrator. Any exception turns into a reply
 * carrying the failure instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using caldeRa;
using FingerprintSdk;

namespace dalrenixUtilitiesBiometrico
{
    /// <summary>
    /// Fingerprint reader. It answers only the "captureFingerprint" command.
    /// </summary>
    class cBiometricoWatsonMini : cDispositivo
    {
        cOrquestadorDispositivo orquestador;

        public cBiometricoWatsonMini(System.Windows.Forms.Form formularioBase, cOrquestadorDispositivo cOrquestador)
        {
            orquestador = cOrquestador;
            tipoDispositivo = clasesDispositivos.BIOMETRICO;
        }

        /// <summary>
        /// One entry per reader that the SDK lists, keyed by the Base64 of its UTF-8 name.
        /// </summary>
        public override Dictionary<string, string> getDispositivosConectados()
        {
            Dictionary<string, string> diccionarioResultados = new Dictionary<string, string>();
            foreach (string nombreDispositivo in FingerprintReaders.GetReaders())
            {
                string idDispositivo = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(nombreDispositivo));
                // Dictionary.Add throws ArgumentException on a duplicate key, so two readers with
                // the same name make this listing fail.
                diccionarioResultados.Add(idDispositivo, nombreDispositivo);
            }
            return diccionarioResultados;
        }

        /// <summary>
        /// Replies use "result_" plus the incoming command name; other commands get no reply.
        /// </summary>
        public override void ejecutarComando(cMensaje objComando, string IDDispositivo)
        {
            cMensaje comando = new cMensaje();
            comando.IDDispositivo = IDDispositivo;
            comando.comando = "result_" + objComando.comando;
            comando.tipoMensaje = ctipoMensaje.RESPUESTA;
            // The reply names the same device type that Form1 matches incoming commands against.
            comando.cDispositivo = orquestador.tipoDispositivo.ToString();
            try
            {
                if (objComando.comando == "captureFingerprint")
                {
                    // An id that is not valid Base64 throws FormatException here, which the catch
                    // turns into an error reply.
                    string nombreDispositivo = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(IDDispositivo));
                    using (Bitmap huella = FingerprintReaders.Capture(nombreDispositivo))
                        huella.Save("./imagesScanned/imgHuella.png", ImageFormat.Png);
                    comando.data1 = cArchivo.leerArchivo("./imagesScanned/imgHuella.png");
                    cArchivo.eliminarArchivo("./imagesScanned/imgHuella.png");
                    orquestador.sendMessage(comando);
                }
            }
            catch (Exception ex)
            {
                // Only failures set resultado here. A successful reply leaves it as cMensaje sets
                // it.
                comando.resultado = "0";
                comando.msgError = ex.Message;
                orquestador.sendMessage(comando);
            }
        }
    }
}
