// Substituto (fora do Windows) do HttpListener do .NET Framework, com WebSocket.
// O HttpListener do Mono não faz o upgrade (IsWebSocketRequest é sempre false e
// AcceptWebSocketAsync não está implementado); no Windows quem faz é o servidor HTTP
// do sistema. Aqui, sobre um TcpListener: só o que o Server (src/PelroTor/Server.cs)
// chama, nos namespaces dos tipos que substitui, e um WebSocket de servidor (RFC 6455).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net
{
    internal sealed class HttpListener
    {
        public readonly List<string> Prefixes = new List<string>();
        public bool IsListening { get; private set; }

        private TcpListener tcp;
        private readonly ConcurrentQueue<HttpListenerContext> ready = new ConcurrentQueue<HttpListenerContext>();
        private readonly SemaphoreSlim readyCount = new SemaphoreSlim(0);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public void Start()
        {
            var uri = new Uri(Prefixes[0]);
            tcp = new TcpListener(Dns.GetHostAddresses(uri.Host)[0], uri.Port);
            tcp.Start();
            IsListening = true;
            Task.Run(() => AcceptLoop());
        }

        public void Stop()
        {
            IsListening = false;
            stop.Cancel();
            tcp.Stop();
        }

        // Cada conexão lê o seu pedido à parte; o contexto pronto entra na fila.
        private async Task AcceptLoop()
        {
            while (IsListening)
            {
                TcpClient client;
                try { client = await tcp.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                var _ = Task.Run(() =>
                {
                    try
                    {
                        ready.Enqueue(HttpListenerContext.Read(client));
                        readyCount.Release();
                    }
                    catch (Exception) { client.Close(); }
                });
            }
        }

        public async Task<HttpListenerContext> GetContextAsync()
        {
            await readyCount.WaitAsync(stop.Token);
            HttpListenerContext ctx;
            ready.TryDequeue(out ctx);
            return ctx;
        }
    }

    internal sealed class HttpListenerContext
    {
        public HttpListenerRequest Request { get; private set; }
        public HttpListenerResponse Response { get; private set; }
        private readonly TcpClient client;

        private HttpListenerContext(TcpClient client, HttpListenerRequest request)
        {
            this.client = client;
            Request = request;
            Response = new HttpListenerResponse(client);
        }

        // Linha do pedido e cabeçalhos, até a linha vazia.
        internal static HttpListenerContext Read(TcpClient client)
        {
            Stream s = client.GetStream();
            var head = new StringBuilder();
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = s.ReadByte();
                if (b < 0) throw new IOException("conexão fechada antes do fim do pedido");
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) headers.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }
            return new HttpListenerContext(client, new HttpListenerRequest(lines[0].Split(' ')[0], headers));
        }

        public async Task<HttpListenerWebSocketContext> AcceptWebSocketAsync(string subProtocol)
        {
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(
                    Request.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n"
                + "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            Stream s = client.GetStream();
            await s.WriteAsync(answer, 0, answer.Length);
            return new HttpListenerWebSocketContext(new ServerWebSocket(client));
        }
    }

    internal sealed class HttpListenerRequest
    {
        public NameValueCollection Headers { get; private set; }
        private readonly string method;

        internal HttpListenerRequest(string method, NameValueCollection headers)
        {
            this.method = method;
            Headers = headers;
        }

        public bool IsWebSocketRequest
        {
            get
            {
                return method == "GET" && Headers["Sec-WebSocket-Key"] != null
                    && string.Equals(Headers["Upgrade"], "websocket", StringComparison.OrdinalIgnoreCase)
                    && (Headers["Connection"] ?? "").IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }

    internal sealed class HttpListenerResponse
    {
        public int StatusCode = 200;
        public string ContentType;
        public readonly MemoryStream OutputStream = new MemoryStream();
        private readonly TcpClient client;

        internal HttpListenerResponse(TcpClient client) { this.client = client; }

        // Manda a resposta inteira e fecha a conexão.
        public void Close()
        {
            string head = "HTTP/1.1 " + StatusCode + " " + (HttpStatusCode)StatusCode + "\r\n"
                + (ContentType != null ? "Content-Type: " + ContentType + "\r\n" : "")
                + "Content-Length: " + OutputStream.Length + "\r\nConnection: close\r\n\r\n";
            try
            {
                Stream s = client.GetStream();
                byte[] h = Encoding.ASCII.GetBytes(head);
                s.Write(h, 0, h.Length);
                OutputStream.WriteTo(s);
            }
            finally { client.Close(); }
        }

        public void Abort() { client.Close(); }
    }
}

namespace System.Net.WebSockets
{
    internal sealed class HttpListenerWebSocketContext
    {
        public WebSocket WebSocket { get; private set; }

        internal HttpListenerWebSocketContext(WebSocket webSocket) { WebSocket = webSocket; }
    }

    // O lado do servidor de um WebSocket (RFC 6455): quadros do cliente mascarados,
    // mensagens em vários quadros, ping respondido com pong e o fechamento.
    internal sealed class ServerWebSocket : WebSocket
    {
        private const int OpContinuation = 0, OpText = 1, OpBinary = 2, OpClose = 8, OpPing = 9, OpPong = 10;

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private WebSocketState state = WebSocketState.Open;
        private WebSocketCloseStatus? closeStatus;
        private string closeDescription;

        // O quadro de dados que está sendo lido
        private long frameLeft;
        private bool frameFin;
        private byte[] mask;
        private int maskPos;
        private WebSocketMessageType messageType;
        private bool sendContinues;

        public ServerWebSocket(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
        }

        public override WebSocketState State { get { return state; } }
        public override WebSocketCloseStatus? CloseStatus { get { return closeStatus; } }
        public override string CloseStatusDescription { get { return closeDescription; } }
        public override string SubProtocol { get { return null; } }

        // Lê ao menos um byte; a conexão fechada no meio é erro.
        private async Task<int> ReadSome(byte[] b, int offset, int count, CancellationToken ct)
        {
            int n = await stream.ReadAsync(b, offset, count, ct);
            if (n == 0)
            {
                state = WebSocketState.Aborted;
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
            }
            return n;
        }

        private async Task<byte[]> ReadExactly(int count, CancellationToken ct)
        {
            var b = new byte[count];
            for (int got = 0; got < count; ) got += await ReadSome(b, got, count - got, ct);
            return b;
        }

        private void Unmask(byte[] b, int offset, int count)
        {
            if (mask == null) return;
            for (int i = 0; i < count; i++) b[offset + i] ^= mask[maskPos++ % 4];
        }

        public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken ct)
        {
            while (frameLeft == 0)
            {
                byte[] h = await ReadExactly(2, ct);
                bool fin = (h[0] & 0x80) != 0;
                int op = h[0] & 0x0F;
                long len = h[1] & 0x7F;
                if (len == 126) { byte[] l = await ReadExactly(2, ct); len = (l[0] << 8) | l[1]; }
                else if (len == 127) { byte[] l = await ReadExactly(8, ct); len = 0; foreach (byte x in l) len = (len << 8) | x; }
                mask = (h[1] & 0x80) != 0 ? await ReadExactly(4, ct) : null;
                maskPos = 0;

                if (op >= OpClose)
                {
                    byte[] payload = await ReadExactly((int)len, ct);
                    Unmask(payload, 0, payload.Length);
                    if (op == OpPing) await SendFrame(OpPong, true, new ArraySegment<byte>(payload), ct);
                    if (op != OpClose) continue;
                    if (payload.Length >= 2)
                    {
                        closeStatus = (WebSocketCloseStatus)((payload[0] << 8) | payload[1]);
                        closeDescription = Encoding.UTF8.GetString(payload, 2, payload.Length - 2);
                    }
                    state = state == WebSocketState.CloseSent ? WebSocketState.Closed : WebSocketState.CloseReceived;
                    return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, closeStatus, closeDescription);
                }

                if (op != OpContinuation) messageType = op == OpBinary ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
                frameFin = fin;
                frameLeft = len;
                if (len == 0) return new WebSocketReceiveResult(0, messageType, fin);
            }

            int n = await ReadSome(buffer.Array, buffer.Offset, (int)Math.Min(buffer.Count, frameLeft), ct);
            Unmask(buffer.Array, buffer.Offset, n);
            frameLeft -= n;
            return new WebSocketReceiveResult(n, messageType, frameLeft == 0 && frameFin);
        }

        // Quadro do servidor: sem máscara
        private async Task SendFrame(int op, bool fin, ArraySegment<byte> data, CancellationToken ct)
        {
            var head = new List<byte> { (byte)((fin ? 0x80 : 0) | op) };
            if (data.Count < 126) head.Add((byte)data.Count);
            else if (data.Count <= 0xFFFF) head.AddRange(new[] { (byte)126, (byte)(data.Count >> 8), (byte)data.Count });
            else
            {
                head.Add(127);
                for (int i = 7; i >= 0; i--) head.Add((byte)((long)data.Count >> (8 * i)));
            }
            await sending.WaitAsync(ct);
            try
            {
                await stream.WriteAsync(head.ToArray(), 0, head.Count, ct);
                await stream.WriteAsync(data.Array, data.Offset, data.Count, ct);
            }
            finally { sending.Release(); }
        }

        public override async Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken ct)
        {
            int op = sendContinues ? OpContinuation : messageType == WebSocketMessageType.Binary ? OpBinary : OpText;
            sendContinues = !endOfMessage;
            await SendFrame(op, endOfMessage, buffer, ct);
        }

        public override async Task CloseOutputAsync(WebSocketCloseStatus status, string description, CancellationToken ct)
        {
            byte[] text = Encoding.UTF8.GetBytes(description ?? "");
            var payload = new byte[2 + text.Length];
            payload[0] = (byte)((int)status >> 8);
            payload[1] = (byte)status;
            Buffer.BlockCopy(text, 0, payload, 2, text.Length);
            await SendFrame(OpClose, true, new ArraySegment<byte>(payload), ct);
            state = state == WebSocketState.CloseReceived ? WebSocketState.Closed : WebSocketState.CloseSent;
        }

        // O Server só fecha depois de receber o fechamento do cliente: responde e encerra a conexão.
        public override async Task CloseAsync(WebSocketCloseStatus status, string description, CancellationToken ct)
        {
            await CloseOutputAsync(status, description, ct);
            state = WebSocketState.Closed;
            client.Close();
        }

        public override void Abort()
        {
            state = WebSocketState.Aborted;
            client.Close();
        }

        public override void Dispose() { client.Close(); }
    }
}
