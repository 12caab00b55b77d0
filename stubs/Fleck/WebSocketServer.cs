// Stand-in for the Fleck WebSocket server library, which NuGet does not serve here. It holds only
// the members that caldeRa calls, and really speaks WebSocket (RFC 6455) over TcpListener: the
// opening handshake, masked client text frames, ping and close from the client, and unmasked text
// frames from the server, which any thread may send.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        void Send(string message);
    }

    public class WebSocketServer
    {
        readonly Uri location;

        /// <param name="location">ws://host:port, the address and port to listen on</param>
        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        /// <summary>
        /// Listens from now on. config gets each new connection before its handshake, to set the
        /// handlers; OnOpen follows the handshake.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            IPAddress address;
            if (!IPAddress.TryParse(location.Host, out address))
                address = Dns.GetHostAddresses(location.Host)[0];
            TcpListener listener = new TcpListener(address, location.Port);
            listener.Start();
            Thread aceptar = new Thread(() =>
            {
                while (true)
                {
                    WebSocketConnection connection = new WebSocketConnection(listener.AcceptTcpClient());
                    config(connection);
                    new Thread(connection.Run) { IsBackground = true }.Start();
                }
            });
            aceptar.IsBackground = true;
            aceptar.Start();
        }
    }

    class WebSocketConnection : IWebSocketConnection
    {
        const string Guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        readonly TcpClient client;
        readonly NetworkStream stream;

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }

        public WebSocketConnection(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
            OnOpen = () => { };
            OnClose = () => { };
            OnMessage = message => { };
        }

        /// <summary>
        /// Writes the frame synchronously under the stream lock and returns nothing, whereas
        /// Fleck's Send returns a Task and writes asynchronously.
        /// </summary>
        public void Send(string message)
        {
            SendFrame(1, Encoding.UTF8.GetBytes(message));
        }

        internal void Run()
        {
            bool abierta = false;
            try
            {
                Handshake();
                abierta = true;
                OnOpen();
                while (true)
                {
                    int opcode;
                    byte[] payload = ReadFrame(out opcode);
                    // Only text, ping and close frames are acted on. A binary or continuation
                    // frame is read and dropped, whereas Fleck passes binary data to OnBinary and
                    // joins fragmented messages.
                    if (opcode == 1)
                        OnMessage(Encoding.UTF8.GetString(payload));
                    else if (opcode == 9)
                        SendFrame(10, payload);
                    else if (opcode == 8)
                    {
                        SendFrame(8, payload);
                        break;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                client.Close();
                if (abierta)
                    OnClose();
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request and answers it with the key's accept value.
        /// </summary>
        void Handshake()
        {
            StringBuilder request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
                request.Append((char)ReadExactly(1)[0]);
            string key = null;
            foreach (string line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring(line.IndexOf(':') + 1).Trim();
            }
            if (key == null)
                throw new IOException("Not a WebSocket upgrade request");
            string accept;
            using (SHA1 sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + Guid)));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            lock (stream)
                stream.Write(response, 0, response.Length);
        }

        byte[] ReadFrame(out int opcode)
        {
            byte[] header = ReadExactly(2);
            opcode = header[0] & 0x0F;
            long length = header[1] & 0x7F;
            if (length >= 126)
            {
                byte[] extended = ReadExactly(length == 126 ? 2 : 8);
                length = 0;
                foreach (byte b in extended)
                    length = (length << 8) | b;
            }
            byte[] mask = (header[1] & 0x80) != 0 ? ReadExactly(4) : null;
            byte[] payload = ReadExactly((int)length);
            if (mask != null)
            {
                for (int i = 0; i < payload.Length; i++)
                    payload[i] ^= mask[i % 4];
            }
            return payload;
        }

        byte[] ReadExactly(int count)
        {
            byte[] data = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(data, offset, count - offset);
                if (read < 1)
                    throw new IOException("Connection closed");
                offset += read;
            }
            return data;
        }

        /// <summary>
        /// A send on a closed connection is dropped, as the library does.
        /// </summary>
        void SendFrame(int opcode, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
                frame.WriteByte((byte)payload.Length);
            else if (payload.Length <= 0xFFFF)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                    frame.WriteByte((byte)((long)payload.Length >> shift));
            }
            frame.Write(payload, 0, payload.Length);
            try
            {
                lock (stream)
                    stream.Write(frame.ToArray(), 0, (int)frame.Length);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
