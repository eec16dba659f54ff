using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace PelroTor.Tests
{
    // O servidor local do site (job 4), em modo de teste como o TrayContext o cria com
    // --auto-select, e um cliente WebSocket de verdade. Pede o certificado de teste no
    // repositório do usuário (tests/run o importa).
    public class ServerTests
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        static async Task<ClientWebSocket> Connect(string origin)
        {
            var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Origin", origin);
            await ws.ConnectAsync(new Uri("ws://127.0.0.1:" + Program.Port + "/"), CancellationToken.None);
            return ws;
        }

        static async Task<Dictionary<string, object>> Ask(ClientWebSocket ws, object request)
        {
            string text = request as string ?? Json.Serialize(request);
            await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
            var buf = new byte[256 * 1024];
            int got = 0;
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, got, buf.Length - got), CancellationToken.None);
                got += r.Count;
            } while (!r.EndOfMessage);
            return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buf, 0, got));
        }

        static async Task WithServer(Func<Task> body)
        {
            var server = new Server(null, true);
            server.Start();
            try { await body(); }
            finally { server.Stop(); }
        }

        [Fact]
        public Task VersionSelectCertificateAndSign()
        {
            return WithServer(async () =>
            {
                using (var ws = await Connect("https://galvenia.com.br"))
                {
                    var version = await Ask(ws, new { command = "version", requestId = 1 });
                    Assert.Equal("1.4.0", version["version"]);
                    Assert.Equal(1, version["requestId"]);

                    var chosen = await Ask(ws, new { command = "selectCertificate", testSubject = "FULANA DE TESTE", requestId = 2 });
                    var cert = new X509Certificate2(Convert.FromBase64String((string)chosen["certificate"]));
                    Assert.Equal(cert.Thumbprint, chosen["thumbprint"]);

                    byte[] data = Encoding.UTF8.GetBytes("resumo do documento");
                    var signed = await Ask(ws, new { command = "sign", thumbprint = chosen["thumbprint"], data = Convert.ToBase64String(data), requestId = 3 });
                    Assert.True(cert.GetRSAPublicKey().VerifyData(data, Convert.FromBase64String((string)signed["signature"]),
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
            });
        }

        [Fact]
        public Task RefusesUnauthorizedInvalidAndForeignRequests()
        {
            return WithServer(async () =>
            {
                using (var ws = await Connect("https://www.galvenia.com.br"))
                {
                    var noGrant = await Ask(ws, new { command = "sign", thumbprint = "00", data = "AAAA", requestId = 1 });
                    Assert.Equal("not_authorized", noGrant["error"]);
                    // Com o certificado de teste escolhido, outra impressão digital segue recusada.
                    await Ask(ws, new { command = "selectCertificate", testSubject = "FULANA DE TESTE", requestId = 3 });
                    var otherThumb = await Ask(ws, new { command = "sign", thumbprint = "00", data = "AAAA", requestId = 4 });
                    Assert.Equal("not_authorized", otherThumb["error"]);
                    Assert.Equal("mensagem inválida", (await Ask(ws, "isto não é JSON"))["error"]);
                    Assert.Equal("comando desconhecido", (await Ask(ws, new { command = "formatar", requestId = 2 }))["error"]);
                }
                await Assert.ThrowsAnyAsync<WebSocketException>(() => Connect("https://outro-site.example"));
            });
        }
    }
}
