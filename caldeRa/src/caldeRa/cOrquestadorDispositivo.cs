/*
 * Coordinates one device category for a WinForms host and a shared list of WebSocket connections.
 * The constructor maps indexed category keys to driver type names. registrarDispositivo creates,
 * by reflection, the drivers whose key matches the category, passing the form and this
 * orchestrator, and then polls them for attached units. obtenerDispositivosConectados rebuilds two
 * dictionaries keyed by unit ID: display names for getDispositivos and owning drivers for routing.
 * ejecutarComando answers list requests and change events itself, forwards other commands to the
 * driver that owns the ID, and otherwise replies with a retry error. Its replies are broadcast as
 * JSON to every socket.
 */
using System;
using System.Windows.Forms;
using Fleck;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace caldeRa
{
    public class cOrquestadorDispositivo
    {
        public Form formularioPrincipal;
        IntPtr handler;
        List<IWebSocketConnection> listaSockets;
        Dictionary<string, string> diccionarioClasesDispositivos;
        /// <summary>
        /// Unit ID to display name. It is filled in step with dispositivosDetectadosOrquestados, so
        /// both always hold the same keys.
        /// </summary>
        Dictionary<string, string> lDispositivosConectados = new Dictionary<string, string>();
        /// <summary>
        /// Unit ID to the driver that reported it, used by ejecutarComando to route device
        /// commands.
        /// </summary>
        Dictionary<string, cDispositivo> dispositivosDetectadosOrquestados;
        /// <summary>
        /// Driver instances created by registrarDispositivo. obtenerDispositivosConectados casts
        /// each one to cDispositivo.
        /// </summary>
        ArrayList listaDispositivos;
        public clasesDispositivos tipoDispositivo;
        public cOrquestadorDispositivo(clasesDispositivos tipoDispositivos, Form formularioBase, List<IWebSocketConnection> sockets)
        {
            formularioPrincipal = formularioBase;
            listaSockets = sockets;
            handler = formularioPrincipal.Handle;
            listaDispositivos = new ArrayList();
            dispositivosDetectadosOrquestados = new Dictionary<string, cDispositivo>();
            tipoDispositivo = tipoDispositivos;
            diccionarioClasesDispositivos = new Dictionary<string, string>();
            // Keys are "<insertion index>_<category name>", e.g. "0_BIOMETRICO".
            // registrarDispositivo splits them on '_' and compares the second part with
            // tipoDispositivo, while the index keeps keys unique.
            diccionarioClasesDispositivos.Add(diccionarioClasesDispositivos.Count.ToString()+"_"+clasesDispositivos.BIOMETRICO.ToString(), "dalrenixUtilitiesBiometrico.cBiometricoWatsonMini");
            diccionarioClasesDispositivos.Add(diccionarioClasesDispositivos.Count.ToString() + "_" + clasesDispositivos.LECTORTARJETAIDENTIDAD.ToString(), "peldaVel.cLectorIdentificacionCalrefen");
            // String concatenation converts the enum to its name, so this key is "2_SCANNER" in
            // the same form as the others.
            diccionarioClasesDispositivos.Add(diccionarioClasesDispositivos.Count.ToString() + "_" + clasesDispositivos.SCANNER, "cyteRio.cScannerTwain");
        }

        /// <summary>
        /// Serializes the whole message, including unset null fields, and sends it to every
        /// connection in the shared list. With no connections nothing is sent.
        /// </summary>
        public void sendMessage(cMensaje comando)
        {
            foreach (IWebSocketConnection socket in listaSockets)
            {
                string msgJson= JsonConvert.SerializeObject(comando);
                socket.Send(msgJson);
            }
        }

        public void setMensajeDebug(string msg)
        {
            cArchivo.escribirLog(msg);
            // Assumes the main form is cyteRio.Form1. Any other form makes this cast throw.
            System.Windows.Forms.TextBox tbox =((cyteRio.Form1)formularioPrincipal).textBox1;
            tbox.Text = tbox.Text + "\r\n" + msg;
        }

        /// <summary>
        /// Each driver class needs a public constructor taking (Form, cOrquestadorDispositivo),
        /// because those are the arguments passed to Activator.CreateInstance.
        /// </summary>
        public void registrarDispositivo()
        {
            object[] args = new object[] { formularioPrincipal, this };
            foreach (KeyValuePair<string,string> par in diccionarioClasesDispositivos)
            {
                string[] partes = par.Key.Split('_');
                if (partes[1] == tipoDispositivo.ToString())
                {
                    // A type name without an assembly is only looked up in the executing assembly
                    // and mscorlib.
                    Type tipo = Type.GetType(par.Value);
                    var instance = Activator.CreateInstance(tipo, args);
                    listaDispositivos.Add(instance);
                }
            }
            // Polls the new drivers right away, so commands can be routed to their units without
            // waiting for a change event.
            obtenerDispositivosConectados();
        }
        
        public void ejecutarComando(cMensaje objComando)
        {
            // The reply always carries this orchestrator's category and echoes the caller's unit
            // ID.
            cMensaje comando = new cMensaje();
            comando.cDispositivo = tipoDispositivo.ToString();
            comando.IDDispositivo = objComando.IDDispositivo;
            
            // The two list commands are checked before any ID lookup, so they work without an
            // IDDispositivo.
            if (objComando.comando == "getDispositivos")
            {
                string dispositivos = getDispositivos();
                comando.resultado = "1";
                comando.data1 = dispositivos;
                comando.comando = "result_" + objComando.comando;
                comando.tipoMensaje = ctipoMensaje.RESPUESTA;
                sendMessage(comando);
            }
            else if (objComando.comando == "eventCountDispositivosChange")
            {
                obtenerDispositivosConectados();
                string dispositivos = getDispositivos();
                comando.tipoMensaje = ctipoMensaje.EVENTO;
                comando.resultado = "1";
                comando.data1 = dispositivos;
                comando.comando = objComando.comando;
                sendMessage(comando);
            }
            else if (dispositivosDetectadosOrquestados.ContainsKey(objComando.IDDispositivo))
            {
                dispositivosDetectadosOrquestados[objComando.IDDispositivo].ejecutarComando(objComando, objComando.IDDispositivo);
            }
            else
            {
                comando.resultado = "0";
                comando.msgError = "El dispositivo no se encuentra conectado";
                // "retry" in data1 lets the client tell an absent unit apart from a failure
                // reported by a driver.
                comando.data1 = "retry";
                comando.comando = "result_" + objComando.comando;
                comando.tipoMensaje = ctipoMensaje.RESPUESTA;
                sendMessage(comando);
            }
        }

        /// <summary>
        /// Clears and refills both dictionaries from every driver. If two drivers report the same
        /// ID, Add throws partway through and leaves the maps partly filled.
        /// </summary>
        public void obtenerDispositivosConectados()
        {
            dispositivosDetectadosOrquestados.Clear();
            lDispositivosConectados.Clear();
            Dictionary<string, string> dispositivosEncontrados;
            foreach (cDispositivo dispositivo in listaDispositivos)
            {
                dispositivosEncontrados = dispositivo.getDispositivosConectados();
                foreach (KeyValuePair<string,string> par in dispositivosEncontrados)
                {
                    lDispositivosConectados.Add(par.Key, par.Value);
                    dispositivosDetectadosOrquestados.Add(par.Key, dispositivo);
                }
            }
        }
        /// <summary>
        /// Builds a JSON array by concatenating strings: one unit gives
        /// [{"idDispositivo":"X","nombreDispositivo":"Y"}], two are joined by a comma, and none
        /// gives "[]". IDs and names are inserted as they are.
        /// </summary>
        public string getDispositivos()
        {
            string listaDispositivosJson = "";
            foreach (KeyValuePair<string,string> par in lDispositivosConectados)
            {
                string dispositivoJson = "{\"idDispositivo\":\""+ par.Key + "\",\"nombreDispositivo\":\""+par.Value+"\"}";
                if(listaDispositivosJson=="")
                    listaDispositivosJson = dispositivoJson;
                else
                    listaDispositivosJson = listaDispositivosJson +","+dispositivoJson;
            }
            return "["+ listaDispositivosJson + "]";
        }
    }
}
