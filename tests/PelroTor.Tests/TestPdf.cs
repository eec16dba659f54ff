using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PelroTor.Tests
{
    // PDFs e certificado de teste.
    internal static class TestPdf
    {
        public const string CertPassword = "galvenia";

        // O certificado de teste de stubs/, com a chave.
        public static X509Certificate2 Cert()
        {
            string dir = System.AppDomain.CurrentDomain.BaseDirectory;
            return new X509Certificate2(Path.Combine(dir, "test-cert.pfx"), CertPassword, X509KeyStorageFlags.Exportable);
        }

        // O certificado de teste com outro CN, do mesmo tamanho (só para ler o nome).
        public static X509Certificate2 CertNamed(string cn)
        {
            byte[] der = Cert().RawData;
            string text = PdfLex.Latin1.GetString(der).Replace("FULANA DE TESTE:12345678909", cn);
            return new X509Certificate2(PdfLex.Latin1.GetBytes(text));
        }

        // Um PDF simples, com xref clássica, de N páginas A4.
        public static byte[] Plain(int pages)
        {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new StringBuilder();
            for (int i = 1; i <= pages; i++)
            {
                string content = "BT /F1 24 Tf 72 700 Td (Pagina " + i + ") Tj ET";
                kids.Append(objs.Count + 1).Append(" 0 R ");
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objs.Count + 2) + " 0 R >>");
                objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }
            objs[1] = "<< /Type /Pages /Kids [ " + kids + "] /Count " + pages + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("0000000000")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    

        // Um PDF de uma página com xref em fluxo (/Type /XRef) e o catálogo, as páginas, a
        // fonte e a página comprimidos (FlateDecode) num fluxo de objetos.
        public static byte[] XrefStream()
        {
            string[] packed =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [ 4 0 R ] /Count 1 >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents 5 0 R >>"
            };
            var head = new StringBuilder();
            var body = new StringBuilder();
            for (int i = 0; i < packed.Length; i++)
            {
                head.Append(i + 1).Append(' ').Append(body.Length).Append(' ');
                body.Append(packed[i]).Append('\n');
            }
            byte[] objStm = Zlib(Encoding.ASCII.GetBytes(head.ToString() + body));

            var pdf = new MemoryStream();
            var offsets = new long[8];
            Write(pdf, "%PDF-1.5\n");
            string content = "BT /F1 24 Tf 72 700 Td (Pagina 1) Tj ET";
            offsets[5] = pdf.Position;
            Write(pdf, "5 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream\nendobj\n");
            offsets[6] = pdf.Position;
            Write(pdf, "6 0 obj\n<< /Type /ObjStm /N 4 /First " + head.Length + " /Filter /FlateDecode /Length " + objStm.Length + " >>\nstream\n");
            pdf.Write(objStm, 0, objStm.Length);
            Write(pdf, "\nendstream\nendobj\n");
            offsets[7] = pdf.Position;
            var rows = new MemoryStream();
            for (int n = 0; n < 8; n++)
            {
                bool inStm = n >= 1 && n <= 4;
                long field2 = n == 0 ? 0 : inStm ? 6 : offsets[n];
                int field3 = n == 0 ? 65535 : inStm ? n - 1 : 0;
                byte[] row = { (byte)(n == 0 ? 0 : inStm ? 2 : 1), (byte)(field2 >> 24), (byte)(field2 >> 16), (byte)(field2 >> 8), (byte)field2, (byte)(field3 >> 8), (byte)field3 };
                rows.Write(row, 0, row.Length);
            }
            Write(pdf, "7 0 obj\n<< /Type /XRef /Size 8 /W [1 4 2] /Root 1 0 R /Length " + rows.Length + " >>\nstream\n");
            rows.WriteTo(pdf);
            Write(pdf, "\nendstream\nendobj\nstartxref\n" + offsets[7] + "\n%%EOF\n");
            return pdf.ToArray();
        }

        static void Write(Stream s, string text)
        {
            byte[] b = PdfLex.Latin1.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        // zlib: cabeçalho, deflate e Adler-32.
        static byte[] Zlib(byte[] data)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78);
            ms.WriteByte(0x9C);
            using (var z = new DeflateStream(ms, CompressionMode.Compress, true)) z.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            ms.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            return ms.ToArray();
        }
    }
}
