/*
 * Runs a loopback HTTP listener that upgrades to WebSocket only when the Host header, the Origin
 * and the request type all pass, then answers JSON commands one message at a time. Each text
 * message is deserialized into a dictionary, dispatched by its command field, and the result is
 * sent back with the caller's requestId echoed. Choosing a certificate, through a dialog on the
 * owner form's thread or by subject match in test mode, opens a grant shared under a lock. Signing
 * then succeeds only for that thumbprint, within the time window and until its count runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PelroTor {
    // ===========================================================
    //  Servidor local: ws://127.0.0.1:65178/  +  busca dos certificados
    // ===========================================================
    internal sealed class Server {
        /// <summary>
        /// The certificate dialog runs on this form's UI thread, reached through Invoke because
        /// handlers run on pool threads.
        /// </summary>
        readonly Form owner;
        /// <summary>
        /// When set, selection skips the dialog and picks a certificate by subject substring,
        /// falling back to the first candidate.
        /// </summary>
        readonly bool testMode;
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Raises the deserializer's JSON length limit to 8 MiB; incoming messages are capped
        /// separately at 4 MiB in Handle.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        // Concessão de assinatura: o certificado só assina se o usuário escolheu ele há pouco.
        const int GrantMinutes = 5;
        /// <summary>
        /// Together with GrantMinutes, this bounds one selection to 12 signatures within 5 minutes,
        /// whichever runs out first.
        /// </summary>
        const int GrantMaxSignatures = 12;
        /// <summary>
        /// The grant fields below are read and written only inside this lock, since several
        /// connections can be handled at once.
        /// </summary>
        readonly object grantLock = new object();
        DateTime grantUntil = DateTime.MinValue;
        string grantThumb = null;
        int grantLeft = 0;

        public Server(Form owner, bool testMode) { this.owner = owner; this.testMode = testMode; }

        /// <summary>
        /// Registers the prefix before starting, then runs the accept loop in the background so
        /// Start returns at once.
        /// </summary>
        public void Start() {
            listener.Prefixes.Add("http://127.0.0.1:" + Program.Port + "/");
            listener.Start();
            Task.Run(() => AcceptLoop());
        }
        /// <summary>
        /// Stopping the listener makes the pending GetContextAsync throw, which ends AcceptLoop
        /// through its empty catch.
        /// </summary>
        public void Stop() { try { listener.Stop(); } catch {} }

        async Task AcceptLoop() {
            try {
                while (listener.IsListening) {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    // Each request is handled on its own task without awaiting, so a long
                    // WebSocket session does not block new connections.
                    Task.Run(() => Handle(ctx));
                }
            } catch {}
        }

        // Host que não seja 127.0.0.1:65178/localhost:65178 denuncia DNS rebinding: browser conecta no "127.0.0.1" mas
        // o Host header vem com hostname arbitrário. Recusa antes de upgradear o WebSocket.
        static bool HostOk(string host) {
            if (host == null) return false;
            var h = host.ToLowerInvariant();
            // The comparison is case-insensitive through lowercasing; a Host without the port, or
            // with any other port, is refused.
            return h == "127.0.0.1:65178" || h == "localhost:65178";
        }

        async Task Handle(HttpListenerContext ctx) {
            try {
                string origin = ctx.Request.Headers["Origin"] ?? "";
                // An absent Origin becomes the empty string, which passes only if AllowedOrigins
                // contains it.
                bool originOk = Program.AllowedOrigins.Contains(origin);
                if (!HostOk(ctx.Request.Headers["Host"]) || !ctx.Request.IsWebSocketRequest || !originOk) {
                    byte[] info = Encoding.UTF8.GetBytes("Assinador GALVENIA " + Program.Version + " em execução.");
                    // A plain HTTP request gets status 200 with this text; a WebSocket attempt
                    // that fails any check gets 403 with the same body, and the upgrade never
                    // happens.
                    ctx.Response.StatusCode = ctx.Request.IsWebSocketRequest ? 403 : 200;
                    ctx.Response.ContentType = "text/plain; charset=utf-8";
                    ctx.Response.OutputStream.Write(info, 0, info.Length);
                    ctx.Response.Close();
                    return;
                }
                var wsctx = await ctx.AcceptWebSocketAsync(null);
                WebSocket ws = wsctx.WebSocket;
                // The receive buffer is reused; a message may arrive in several frames, gathered
                // into a fresh MemoryStream per message.
                var buf = new byte[64 * 1024];
                while (ws.State == WebSocketState.Open) {
                    var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                        // A close frame is acknowledged and ends the session without processing
                        // any partial data.
                        if (r.MessageType == WebSocketMessageType.Close) { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); return; }
                        ms.Write(buf, 0, r.Count);
                        if (ms.Length > 4L * 1024 * 1024) { ws.Abort(); return; }   // mensagem grande demais, aborta
                    } while (!r.EndOfMessage);
                    // Messages on one connection are processed strictly in order: the reply to one
                    // is sent before the next is read. The origin is passed along to label the
                    // dialog.
                    string outText = Process(Encoding.UTF8.GetString(ms.ToArray()), origin);
                    byte[] outb = Encoding.UTF8.GetBytes(outText);
                    await ws.SendAsync(new ArraySegment<byte>(outb), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            } catch {
                // Any failure, including a dropped socket, aborts the underlying response; the
                // error itself is not logged here.
                try { ctx.Response.Abort(); } catch {}
            }
        }

        string Process(string text, string origin) {
            object reqId = null;
            Dictionary<string, object> req = null;
            try {
                // Any failure here, malformed JSON included, returns an error with no requestId,
                // because none could be read yet.
                req = json.Deserialize<Dictionary<string, object>>(text);
                if (req.ContainsKey("requestId")) reqId = req["requestId"];
            } catch { return json.Serialize(new Dictionary<string, object> { { "error", "mensagem inválida" } }); }

            Dictionary<string, object> result;
            try {
                // A missing command becomes the empty string and falls through to the
                // unknown-command branch.
                string cmd = req.ContainsKey("command") ? Convert.ToString(req["command"]) : "";
                if (cmd == "version") result = new Dictionary<string, object> { { "name", "GALVENIA Assinador" }, { "version", Program.Version } };
                else if (cmd == "selectCertificate") result = SelectCertificate(origin, req.ContainsKey("testSubject") ? Convert.ToString(req["testSubject"]) : null);
                else if (cmd == "sign") result = Sign(req);
                else if (cmd == "openSign") { if (Program.OpenSignHandler != null) Program.OpenSignHandler(); result = new Dictionary<string, object> { { "ok", true } }; }
                else result = new Dictionary<string, object> { { "error", "comando desconhecido" } };
            } catch (Exception ex) {
                Log.Write("erro: " + ex);
                // Exceptions from a command, such as bad Base64 in sign, are logged and returned
                // as message text, and the connection stays open.
                result = new Dictionary<string, object> { { "error", ex.Message } };
            }
            // requestId is added to every result, errors included, so the client can match
            // replies; it is null when the request carried none.
            result["requestId"] = reqId;
            return json.Serialize(result);
        }

        /// <summary>
        /// Returns the user's certificates that are within their validity period, have a private
        /// key and use RSA. A certificate with a key usage extension must allow digital signature
        /// or non-repudiation; one without that extension is kept.
        /// </summary>
        internal static List<X509Certificate2> Candidates() {
            var list = new List<X509Certificate2>();
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try {
                // Local time is used because NotBefore and NotAfter on X509Certificate2 are
                // reported in local time.
                var now = DateTime.Now;
                foreach (var c in store.Certificates) {
                    if (now < c.NotBefore || now > c.NotAfter) continue;
                    if (!c.HasPrivateKey) continue;
                    if (c.PublicKey.Oid.Value != "1.2.840.113549.1.1.1") continue;  // só RSA
                    var ku = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                    if (ku != null && (ku.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) == 0) continue;
                    list.Add(c);
                }
            } finally { store.Close(); }
            return list;
        }

        Dictionary<string, object> SelectCertificate(string origin, string testSubject) {
            var cands = Candidates();
            if (cands.Count == 0)
                return new Dictionary<string, object> { { "error", "no_certificate" }, { "message", "Nenhum certificado de assinatura válido foi encontrado neste computador. Se o seu é em token ou cartão, conecte-o e instale o driver do fabricante." } };

            X509Certificate2 chosen = null;
            if (testMode) {
                // Example: testSubject "teste" matches a subject containing "TESTE", ignoring
                // case; with no match, or with no testSubject, the first candidate is used.
                chosen = cands.FirstOrDefault(c => testSubject != null && c.Subject.IndexOf(testSubject, StringComparison.OrdinalIgnoreCase) >= 0) ?? cands[0];
            } else {
                X509Certificate2 picked = null;
                Log.Write("selectCertificate: abrindo a janela de escolha (" + cands.Count + " certificados)");
                // Invoke blocks this worker until the modal dialog closes on the UI thread, so
                // picked is set before it is read.
                owner.Invoke(new Action(() => {
                    using (var dlg = new ChooseDialog(cands, origin.Replace("https://", ""), null)) {
                        if (dlg.ShowDialog() == DialogResult.OK) picked = dlg.Chosen;
                    }
                }));
                Log.Write("selectCertificate: janela fechada, escolhido=" + (picked != null ? "sim" : "não"));
                if (picked == null)
                    return new Dictionary<string, object> { { "error", "cancelled" }, { "message", "Seleção do certificado cancelada." } };
                chosen = picked;
            }

            // A new selection replaces any earlier grant, resetting thumbprint, deadline and count
            // even for the same certificate.
            lock (grantLock) {
                grantThumb = chosen.Thumbprint;
                grantUntil = DateTime.UtcNow.AddMinutes(GrantMinutes);
                grantLeft = GrantMaxSignatures;
            }
            var chain = new List<string>();
            bool rootLast = false;
            using (var ch = new X509Chain()) {
                // Revocation is not checked and all verification flags are set, so Build still
                // collects elements for untrusted or expired chains; its return value is ignored.
                ch.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                ch.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                ch.Build(chosen);
                foreach (var el in ch.ChainElements) chain.Add(Convert.ToBase64String(el.Certificate.RawData));
                var top = ch.ChainElements.Count > 0 ? ch.ChainElements[ch.ChainElements.Count - 1].Certificate : null;
                rootLast = top != null && top.Subject == top.Issuer;   // cadeia terminou na auto-assinada (raiz)
            }
            // This fallback makes sure the reply always carries at least the chosen certificate.
            if (chain.Count == 0) chain.Add(Convert.ToBase64String(chosen.RawData));
            // The thumbprint returned here is the value the client must send back in sign.
            return new Dictionary<string, object> {
                { "thumbprint", chosen.Thumbprint }, { "subject", chosen.Subject },
                { "name", chosen.GetNameInfo(X509NameType.SimpleName, false) },
                { "certificate", Convert.ToBase64String(chosen.RawData) },
                { "chain", chain }, { "rootLast", rootLast }
            };
        }

        Dictionary<string, object> Sign(Dictionary<string, object> req) {
            string thumb = req.ContainsKey("thumbprint") ? Convert.ToString(req["thumbprint"]) : "";
            string dataB64 = req.ContainsKey("data") ? Convert.ToString(req["data"]) : "";
            // hash defaults to sha256, and only that exact lowercase value is accepted; "SHA256"
            // is rejected.
            string hashName = req.ContainsKey("hash") ? Convert.ToString(req["hash"]) : "sha256";
            if (hashName != "sha256") return new Dictionary<string, object> { { "error", "algoritmo não suportado" } };
            if (string.IsNullOrEmpty(dataB64)) return new Dictionary<string, object> { { "error", "nada para assinar" } };

            lock (grantLock) {
                // The thumbprint comparison ignores case; a passed deadline, a used-up count or a
                // different certificate all require a new selection.
                if (grantThumb == null || !string.Equals(grantThumb, thumb, StringComparison.OrdinalIgnoreCase)
                        || DateTime.UtcNow > grantUntil || grantLeft <= 0)
                    return new Dictionary<string, object> { { "error", "not_authorized" }, { "message", "Escolha o certificado de novo para continuar." } };
                // The count is spent before decoding and signing, so a later failure, such as bad
                // Base64 or a removed token, still uses up one signature.
                grantLeft--;
            }
            byte[] data = Convert.FromBase64String(dataB64);

            X509Certificate2 cert = null;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try {
                // The certificate is looked up again by thumbprint because the store can change
                // between selection and signing; validity is not filtered here.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
                if (found.Count > 0) cert = found[0];
            } finally { store.Close(); }
            if (cert == null) return new Dictionary<string, object> { { "error", "certificado não encontrado (token removido?)" } };

            RSA key = cert.GetRSAPrivateKey();
            if (key == null) return new Dictionary<string, object> { { "error", "a chave deste certificado não pode ser usada para assinar" } };
            byte[] sig;
            // SignData hashes the data itself with SHA-256 and applies PKCS#1 v1.5 padding; the
            // key object is disposed after signing.
            using (key) sig = key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new Dictionary<string, object> { { "signature", Convert.ToBase64String(sig) } };
        }
    }
}
