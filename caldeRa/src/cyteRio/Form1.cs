using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using caldeRa;
using Fleck;
using Newtonsoft.Json;

namespace cyteRio
{
    /// <summary>
    /// Main window. On load it starts the bridge: one orchestrator per device type, all sharing
    /// the list of open sockets, and the WebSocket server that feeds them commands.
    /// </summary>
    public class Form1 : Form
    {
        public TextBox textBox1;
        List<IWebSocketConnection> listaSockets = new List<IWebSocketConnection>();
        List<cOrquestadorDispositivo> orquestadores = new List<cOrquestadorDispositivo>();

        public Form1()
        {
            textBox1 = new TextBox();
            textBox1.Multiline = true;
            textBox1.ScrollBars = ScrollBars.Vertical;
            textBox1.Dock = DockStyle.Fill;
            Controls.Add(textBox1);
            ClientSize = new Size(640, 400);
            Text = "caldeRa";
            Load += Form1_Load;
        }

        void Form1_Load(object sender, EventArgs e)
        {
            // The device classes write their images here, relative to the working folder.
            Directory.CreateDirectory("./imagesScanned");
            foreach (clasesDispositivos tipo in Enum.GetValues(typeof(clasesDispositivos)))
            {
                cOrquestadorDispositivo orquestador = new cOrquestadorDispositivo(tipo, this, listaSockets);
                orquestador.registrarDispositivo();
                orquestadores.Add(orquestador);
            }
            WebSocketServer servidor = new WebSocketServer(ConfigurationManager.AppSettings["servidorWebSocket"]);
            // Sockets and messages are handled on the window's thread: setMensajeDebug writes
            // textBox1, and TWAIN wants the window's thread.
            servidor.Start(socket =>
            {
                socket.OnOpen = () => BeginInvoke(new Action(() => listaSockets.Add(socket)));
                socket.OnClose = () => BeginInvoke(new Action(() => listaSockets.Remove(socket)));
                socket.OnMessage = mensaje => BeginInvoke(new Action(() => recibirMensaje(mensaje)));
            });
        }

        /// <summary>
        /// Hands the command to the orchestrator of the device type that it names.
        /// </summary>
        void recibirMensaje(string mensaje)
        {
            cMensaje objComando = JsonConvert.DeserializeObject<cMensaje>(mensaje);
            cOrquestadorDispositivo orquestador = orquestadores.Find(o => o.tipoDispositivo.ToString() == objComando.cDispositivo);
            orquestador.setMensajeDebug(mensaje);
            orquestador.ejecutarComando(objComando);
        }
    }
}
