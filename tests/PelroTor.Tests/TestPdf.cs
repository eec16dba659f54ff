using System.Collections.Generic;
using System.IO;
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
    }
}
