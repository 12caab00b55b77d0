using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using caldeRa;
using Twain;

namespace cyteRio
{
    /// <summary>
    /// Document scanner behind TWAIN. It answers only the "scanDocument" command.
    /// </summary>
    class cScannerTwain : cScannerBase
    {
        public cScannerTwain(System.Windows.Forms.Form formularioBase, cOrquestadorDispositivo cOrquestador) : base(formularioBase, cOrquestador)
        {
        }

        /// <summary>
        /// One entry per TWAIN source, keyed as the identity-document reader keys its device: the
        /// Base64 of the UTF-8 name.
        /// </summary>
        public override Dictionary<string, string> getDispositivosConectados()
        {
            Dictionary<string, string> diccionarioResultados = new Dictionary<string, string>();
            foreach (string nombreDispositivo in SourceManager.GetSources())
            {
                string idDispositivo = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(nombreDispositivo));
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
            comando.cDispositivo = orquestador.tipoDispositivo.ToString();
            try
            {
                if (objComando.comando == "scanDocument")
                {
                    string nombreDispositivo = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(IDDispositivo));
                    // TWAIN opens the source's windows over the main window.
                    using (Bitmap bmp = SourceManager.AcquirePage(nombreDispositivo, handlerParent))
                        bmp.Save("./imagesScanned/imgScanner.png", ImageFormat.Png);
                    comando.data1 = cArchivo.leerArchivo("./imagesScanned/imgScanner.png");
                    cArchivo.eliminarArchivo("./imagesScanned/imgScanner.png");
                    orquestador.sendMessage(comando);
                }
            }
            catch (Exception ex)
            {
                comando.resultado = "0";
                comando.msgError = ex.Message;
                orquestador.sendMessage(comando);
            }
        }
    }
}
