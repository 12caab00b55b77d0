/*
 * Drives a Calrefen full-page identity-document reader through the vendor's static Api. The
 * constructor subscribes to plug events and tries to connect. The conectado flag records whether a
 * connection exists, and inicializando suppresses plug handling while the constructor is still
 * connecting. A later plug reconnects and makes the orchestrator rebuild and broadcast its unit
 * list. ejecutarComando handles "scanDocument": it scans under infrared, ultraviolet and visible
 * light, saves those images plus a face crop as PNGs in ./imagesScanned, reads them back into the
 * reply with the OCR text, deletes them and sends one reply.
 */
using System;
using caldeRa;
using System.Collections.Generic;
using Calrefen.FullPage;
using System.Drawing;
using System.Drawing.Imaging;

namespace peldaVel
{
    /// <summary>
    /// Identity-document reader for the Calrefen full-page device. It keeps its own connection state
    /// and answers only the "scanDocument" command.
    /// </summary>
    class cLectorIdentificacionCalrefen : cLectorIdentificacionBase
    {
        /// <summary>
        /// Set true only after ConnectToDevice returns without throwing, and cleared on unplug.
        /// While it is false, ejecutarComando only sends an error reply.
        /// </summary>
        bool conectado;
        /// <summary>
        /// True only while the constructor is connecting, so a plug event raised during that
        /// attempt neither reconnects nor notifies. It becomes false afterwards even if the
        /// connection failed.
        /// </summary>
        bool inicializando;
        public cLectorIdentificacionCalrefen(System.Windows.Forms.Form formularioBase, cOrquestadorDispositivo cOrquestador) : base(formularioBase, cOrquestador)
        {
            conectado = false;
            inicializando = true;
            orquestador = cOrquestador;
            try
            {
                // The handler is attached before connecting, so if this first attempt throws, a
                // later plug can still connect.
                Calrefen.FullPage.Api.OnDevicePlugged += eventoConexionDispositivo;
                Calrefen.FullPage.Api.ConnectToDevice();
                conectado = true;
                inicializando = false;
            }
            catch (Exception)
            {
                // On failure conectado stays false, and commands are refused until a plug event
                // succeeds.
                inicializando = false;
            }
        }

        /// <summary>
        /// Handles both plug directions. Unplug only marks the device disconnected. Plug
        /// reconnects and asks the orchestrator to rebuild and broadcast the device list.
        /// </summary>
        void eventoConexionDispositivo(object o, PlugEventArgs args)
        {
            if (args.State == PlugState.Unplugged)
            {
                conectado = false;
            }
            else
            {
                try
                {
                    if (!inicializando)
                    {
                        Calrefen.FullPage.Api.ConnectToDevice();
                        conectado = true;
                        // No IDDispositivo is set; the orchestrator handles
                        // eventCountDispositivosChange before any ID lookup, so none is needed.
                        cMensaje comando = new cMensaje();
                        comando.cDispositivo = orquestador.tipoDispositivo.ToString();
                        comando.comando = "eventCountDispositivosChange";
                        comando.tipoMensaje = ctipoMensaje.EVENTO;
                        // Makes the orchestrator re-poll its drivers and broadcast the new list as
                        // an EVENTO to all sockets.
                        orquestador.ejecutarComando(comando);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Reports at most one unit. The ID is the Base64 of the UTF-8 name "CALREFEN V.
        /// &lt;version&gt;", so the same unit gets the same ID on every poll for as long as its
        /// version is unchanged.
        /// </summary>
        public override Dictionary<string, string> getDispositivosConectados()
        {
            Dictionary<string, string> diccionarioResultados = new Dictionary<string, string>();
            DeviceInfo dispositivoObtenido;
            if (Calrefen.FullPage.Api.IsDeviceConnected())
            {
                dispositivoObtenido = Calrefen.FullPage.Api.GetDeviceInfo();
                string nombreDispositivo = "CALREFEN V. " + dispositivoObtenido.Version.ToString();
                string idDispositivo = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(nombreDispositivo));
                diccionarioResultados.Add(idDispositivo, nombreDispositivo);
            }
            return diccionarioResultados;
        }

        public override void escanearIdentificacion()
        {
            
        }

        /// <summary>
        /// Every reply is a RESPUESTA named "result_" plus the incoming command. While connected, a
        /// command other than "scanDocument" gets no reply at all.
        /// </summary>
        public override void ejecutarComando(cMensaje objComando, string IDDispositivo)
        {
            cMensaje comando = new cMensaje();
            comando.IDDispositivo = IDDispositivo;
            comando.comando = "result_" + objComando.comando;
            comando.tipoMensaje = ctipoMensaje.RESPUESTA;
            comando.cDispositivo = orquestador.tipoDispositivo.ToString();
            if (!conectado)
            {
                comando.resultado = "0";
                comando.msgError = "El dispositivo NO se encuentra conectado";
                orquestador.sendMessage(comando);
            }
            else
            {
                try
                {
                    if (objComando.comando == "scanDocument")
                    {
                        // Leftover images are removed first, so the existence checks after the
                        // scan can only find files written by this scan.
                        cArchivo.eliminarArchivo("./imagesScanned/imgInfrarrojo.png");
                        cArchivo.eliminarArchivo("./imagesScanned/imgUltravioleta.png");
                        cArchivo.eliminarArchivo("./imagesScanned/imgVisible.png");
                        cArchivo.eliminarArchivo("./imagesScanned/imgRostro.png");
                        Calrefen.FullPage.Api.SetScanSettings(new Calrefen.FullPage.ScanSettings
                        {
                            Infrared = Calrefen.FullPage.ScanLightFlags.Use,
                            Ultraviolet = Calrefen.FullPage.ScanLightFlags.Use,
                            Visible = Calrefen.FullPage.ScanLightFlags.Use,
                            Resolution = Calrefen.FullPage.ScanResolution.High
                        }
                        );
                        // Checked before Scan, so an empty reader returns an error without
                        // scanning.
                        if (!Calrefen.FullPage.Api.IsDocumentPresent())
                        {
                            comando.resultado = "0";
                            comando.msgError = "No ha ingresado el documento de identificaci&oacute;n";
                            orquestador.sendMessage(comando);
                            return;
                        }
                        Calrefen.FullPage.Api.Scan();
                        Bitmap bmpIR = null;
                        Bitmap bmpUV = null;
                        Bitmap bmpVisible = null;
                        Bitmap bmpRostro = null;
                        // The OCR text is read before the images and goes into data1.
                        string textoOcr = Calrefen.FullPage.Api.GetOcrPc();
                        // Each image has its own try, so one light source failing does not stop
                        // the others. If GetImage throws, the bitmap stays null; if only Save
                        // throws, the bitmap is set but no file exists.
                        try
                        {
                            bmpIR = Calrefen.FullPage.Api.GetImage(Calrefen.FullPage.LightSource.Infrared, Calrefen.FullPage.ImageClipping.Document, Calrefen.FullPage.ImageOptimize.Best);
                            bmpIR.Save("./imagesScanned/imgInfrarrojo.png", System.Drawing.Imaging.ImageFormat.Png);
                            
                        }
                        catch (Exception) { }
                        try
                        {
                            bmpUV = Calrefen.FullPage.Api.GetImage(Calrefen.FullPage.LightSource.Ultraviolet, Calrefen.FullPage.ImageClipping.Document, Calrefen.FullPage.ImageOptimize.Best);
                            bmpUV.Save("./imagesScanned/imgUltravioleta.png", System.Drawing.Imaging.ImageFormat.Png);
                        }
                        catch (Exception) { }
                        try
                        {
                            bmpVisible = Calrefen.FullPage.Api.GetImage(Calrefen.FullPage.LightSource.Visible, Calrefen.FullPage.ImageClipping.Document, Calrefen.FullPage.ImageOptimize.Best);
                            bmpVisible.Save("./imagesScanned/imgVisible.png", System.Drawing.Imaging.ImageFormat.Png);
                        }
                        catch (Exception) { }
                        try
                        {
                            // The face crop comes from the visible-light image, clipped to the
                            // face instead of the whole document.
                            bmpRostro = Calrefen.FullPage.Api.GetImage(Calrefen.FullPage.LightSource.Visible, Calrefen.FullPage.ImageClipping.Face, Calrefen.FullPage.ImageOptimize.Best);
                            bmpRostro.Save("./imagesScanned/imgRostro.png", System.Drawing.Imaging.ImageFormat.Png);
                        }
                        catch (Exception) { }
                        // The bitmaps are not needed once saved, so they are released here.
                        if (bmpIR != null) bmpIR.Dispose();
                        if (bmpUV != null) bmpUV.Dispose();
                        if (bmpVisible != null) bmpVisible.Dispose();
                        if (bmpRostro != null) bmpRostro.Dispose();
                        // True only when all four GetImage calls failed. A bitmap that was
                        // obtained but not saved passes this check and just leaves its data slot
                        // empty.
                        if (bmpIR==null && bmpUV==null && bmpVisible==null && bmpRostro==null)
                        {
                            comando.resultado = "0";
                            comando.msgError = "Primero debe ingresar la identificaci&oacute;n";
                            orquestador.sendMessage(comando);
                            return;
                        }
                        // Slots: data1 OCR text, data2 visible, data3 ultraviolet, data4 infrared,
                        // data5 face. This order differs from the order in which the images are
                        // captured.
                        comando.data1 = textoOcr;
                        if (cArchivo.existeArchivo("./imagesScanned/imgVisible.png"))
                        {
                            comando.data2 = cArchivo.leerArchivo("./imagesScanned/imgVisible.png");
                        }
                        if (cArchivo.existeArchivo("./imagesScanned/imgUltravioleta.png"))
                        {
                            comando.data3 = cArchivo.leerArchivo("./imagesScanned/imgUltravioleta.png");
                        }
                        if (cArchivo.existeArchivo("./imagesScanned/imgInfrarrojo.png"))
                        {
                            comando.data4 = cArchivo.leerArchivo("./imagesScanned/imgInfrarrojo.png");
                        }
                        if (cArchivo.existeArchivo("./imagesScanned/imgRostro.png"))
                        {
                            comando.data5 = cArchivo.leerArchivo("./imagesScanned/imgRostro.png");
                        }
                        // The files are removed once they are read, so no scan images stay in
                        // ./imagesScanned between commands.
                        cArchivo.eliminarArchivo("./imagesScanned/imgInfrarrojo.png");
                        cArchivo.eliminarArchivo("./imagesScanned/imgUltravioleta.png");
                        cArchivo.eliminarArchivo("./imagesScanned/imgVisible.png");
                        cArchivo.eliminarArchivo("./imagesScanned/imgRostro.png");
                        orquestador.sendMessage(comando);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the device Api or the file helpers, outside the per-image
                    // tries, becomes a single error reply carrying the exception message.
                    comando.resultado = "0";
                    comando.msgError = ex.Message;
                    orquestador.sendMessage(comando);
                }
            }
        }
    }
}
