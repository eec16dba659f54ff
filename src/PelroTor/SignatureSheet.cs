/*
 * Builds the extra A4 page added to a signed PDF, listing the document, signer, certificate and
 * signature. Content writes the page's drawing operators as text. It measures and wraps each value
 * with GDI+ in points, moves a running y down the page, and ends with the PageFooter footer.
 * PageObject writes the page dictionary, whose names F1, F2 and Logo must match those Content
 * uses, and flags it with /S4USheet, which HasSheet finds by scanning raw bytes. StreamObject
 * wraps the content with its byte length; object numbers come from the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PelroTor
{
    /// <summary>
    /// Of these fields, Content reads FileName, Version, PriorSignatures and Expected.
    /// </summary>
    sealed class SheetInfo
    {
        public bool Enabled;
        public string FileName;        // nome do arquivo que vai aparecer na folha
        public string Version;         // versão do gerador (mesma que carimba as páginas)
        public bool AllowOnSigned;     // junta a folha sobre o PDF já assinado, sem tocar nas assinaturas antigas
        public int PriorSignatures;    // assinaturas que o PDF já leva antes desta
        public int Expected;           // total de assinaturas previstas (contando esta)
        public bool Added;             // preenchido depois de gerar
        public bool FooterAdded;       // preenchido depois de gerar
        public string SkippedReason;   // preenchido quando não deu para pôr a folha
    }

    static class SignatureSheet
    {
        /// <summary>
        /// A4 in PDF points plus a 50-point margin; PDF y grows upward, so PH is the top edge.
        /// </summary>
        const double PW = 595.28, PH = 841.89, M = 50;

        // Número em texto de PDF com ponto decimal.
        internal static string Num(double n)
        {
            // Rounds to two decimals and prints a dot whatever the machine culture: 17.456 becomes
            // 1745.6, rounds to 1746 and prints as "17.46".
            return (Math.Round(n * 100.0) / 100.0).ToString(CultureInfo.InvariantCulture);
        }

        // Só dentro de parêntese no conteúdo da página.
        internal static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                // Characters above 255 become '?', and parentheses and backslashes get a backslash
                // so they cannot close the string early: "a(b)" becomes "a\(b\)".
                char c = ch > 255 ? '?' : ch;
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the width in g's unit, which Content sets to points, so it matches PDF units;
        /// GenericTypographic drops GDI+ padding.
        /// </summary>
        static double Width(Graphics g, string text, double size, bool bold)
        {
            using (var f = new Font("Arial", (float)size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point))
                return g.MeasureString(text, f, 100000, StringFormat.GenericTypographic).Width;
        }

        // Quebra um parágrafo medindo do jeito que o PDF vai desenhar (Arial embutida). Uma palavra enorme é cortada.
        internal static List<string> Wrap(Graphics g, string text, double size, bool bold, double room)
        {
            var lines = new List<string>();
            string cur = "";
            foreach (var w0 in (text ?? "").Split(' '))
            {
                string w = w0;
                // A word wider than room is split first. cut shrinks until the prefix fits, but
                // never below one character; any pending line is flushed, the prefix gets its own
                // line and the rest loops again. With room for eight characters, a 20-character
                // word gives two lines of 8, and the last 4 become the current line.
                while (Width(g, w, size, bold) > room && w.Length > 1)
                {
                    int cut = w.Length;
                    while (cut > 1 && Width(g, w.Substring(0, cut), size, bold) > room) cut--;
                    if (cur.Length > 0) { lines.Add(cur); cur = ""; }
                    lines.Add(w.Substring(0, cut));
                    w = w.Substring(cut);
                }
                string test = cur.Length == 0 ? w : cur + " " + w;
                if (Width(g, test, size, bold) <= room) cur = test;
                else { if (cur.Length > 0) lines.Add(cur); cur = w; }
            }
            // A null or empty text still yields one empty line, so a row always moves y down.
            if (cur.Length > 0 || lines.Count == 0) lines.Add(cur);
            return lines;
        }

        // O nome exato do certificado, sem corrigir imprecisão de quem o emitiu.
        public static string Content(SheetInfo info, X509Certificate2 cert, string holderName, DateTime utcNow,
            string originalSha256, string docId, int originalPages, int sealPage)
        {
            // A subject name ending in a colon and digits is split: "TITULAR:12345678901" gives
            // the name "TITULAR" and the number "123.456.789-01". A colon at index 0, no colon, or
            // any non-digit in the tail keeps the whole name and gives no number row.
            string certName = cert.GetNameInfo(X509NameType.SimpleName, false) ?? holderName;
            string nome = certName, doc = null;
            int colon = certName.LastIndexOf(':');
            if (colon > 0)
            {
                var tail = certName.Substring(colon + 1).Trim();
                bool digits = tail.Length > 0;
                foreach (char ch in tail) if (ch < '0' || ch > '9') digits = false;
                if (digits)
                {
                    nome = certName.Substring(0, colon).Trim();
                    doc = FormatDoc(tail);
                }
            }
            string issuer = cert.GetNameInfo(X509NameType.SimpleName, true) ?? cert.Issuer;

            // A fixed three-hour shift from UTC whatever the date, so 15:00 UTC prints as
            // 12:00:00.
            DateTime br = utcNow.AddHours(-3);
            string when = br.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " (horário de Brasília)";

            var o = new StringBuilder();
            double y = PH - 50;

            // Appends one text object with fill colour, font F1 or F2 for bold, size, position and
            // the escaped string; each BT starts again from the page origin.
            Action<string, double, double, double, bool, string> text = delegate(string s, double x, double yy, double size, bool bold, string rgb)
            {
                o.Append("BT " + rgb + " rg /" + (bold ? "F2" : "F1") + " " + Num(size) + " Tf " + Num(x) + " " + Num(yy) + " Td (" + Esc(s) + ") Tj ET\n");
            };

            using (var bmp = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bmp))
            {
                // The 1×1 bitmap only supplies a Graphics to measure with; points make Wrap's
                // widths PDF units.
                g.PageUnit = GraphicsUnit.Point;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                o.Append("q 0.1 0.3 0.7 rg 0 " + Num(PH - 8) + " " + Num(PW) + " 8 re f Q\n");
                // The cm matrix scales by 100 and 26.7 and moves to (50, PH − 62) before drawing
                // the Logo XObject.
                o.Append("q 100 0 0 26.7 " + Num(M) + " " + Num(PH - 62) + " cm /Logo Do Q\n");
                text("FOLHA DE ASSINATURA", M, PH - 96, 17, true, "0.02 0.05 0.15");
                text("Documento assinado digitalmente com certificado ICP-Brasil", M, PH - 112, 9.5, false, "0.35 0.37 0.42");
                o.Append("q 0.1 0.3 0.7 RG 1 w " + Num(M) + " " + Num(PH - 122) + " m " + Num(PW - M) + " " + Num(PH - 122) + " l S Q\n");

                y = PH - 144;

                // Each section takes 27 points: 8 above the title, 5 down to the rule and 14 below
                // it.
                Action<string> section = delegate(string title)
                {
                    y -= 8;
                    text(title, M, y, 8, true, "0.1 0.3 0.7");
                    y -= 5;
                    o.Append("q 0.82 0.84 0.88 RG 0.6 w " + Num(M) + " " + Num(y) + " m " + Num(PW - M) + " " + Num(y) + " l S Q\n");
                    y -= 14;
                };

                Action<string, string, double> row = delegate(string label, string value, double size)
                {
                    // Values wrap in a column from x = 178 to the right margin, 367.28 points
                    // wide. Each line drops size + 4.5, which is 14 at size 9.5, and the row ends
                    // 2 points lower.
                    var lines = Wrap(g, value, size, false, PW - M - 178);
                    text(label, M, y, 8.5, true, "0.35 0.37 0.42");
                    foreach (var ln in lines) { text(ln, 178, y, size, false, "0.02 0.05 0.15"); y -= size + 4.5; }
                    y -= 2;
                };

                section("DOCUMENTO");
                row("Arquivo", info.FileName ?? "", 9.5);
                row("Páginas do original", originalPages + " (esta folha é a página " + (originalPages + 1) + ")", 9.5);
                row("ID do documento", docId, 9.5);
                row("SHA-256 do original", originalSha256, 8.5);

                section("ASSINANTE");
                row("Nome", nome, 9.5);
                // doc has already been masked by FormatDoc, so an 11-digit CPF is 14 characters
                // and gets the CPF label; an 18-character CNPJ or any unmasked length gets CNPJ.
                if (doc != null) row(doc.Length == 14 ? "CPF" : "CNPJ", doc, 9.5);

                section("CERTIFICADO DIGITAL");
                row("Emitido por", issuer, 9.5);
                row("Número de série", cert.SerialNumber ?? "", 9.5);
                row("Válido até", cert.NotAfter.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), 9.5);

                section("ASSINATURA");
                row("Data e hora", when, 9.5);
                row("Formato", "PAdES (ETSI.CAdES.detached), resumo SHA-256", 9.5);
                row("Política", "AD-RB v2.4 da ICP-Brasil", 9.5);
                row("Selo visível", sealPage > 0 ? "página " + sealPage + " do documento" : "sem selo visível", 9.5);
                if (info.PriorSignatures > 0)
                    row("Assinaturas anteriores", info.PriorSignatures + " (o documento já tinha assinatura de outras pessoas antes desta)", 9.5);
                // The total is PriorSignatures + Expected and the ordinal is PriorSignatures + 1:
                // with 1 prior and Expected 2 it reads "3 no total. Esta é a 2ª".
                if (info.Expected > 1)
                    row("Assinaturas previstas", (info.PriorSignatures + info.Expected) + " no total. Esta é a " + (info.PriorSignatures > 0 ? (info.PriorSignatures + 1) + "ª" : "primeira") + "; as demais entram nos lugares reservados e constam do relatório de assinaturas. "
                        + "Quem recebe o documento assina no Adobe Reader (clicando no quadro reservado) ou no Assinador GALVENIA gratuito: https://galvenia.example/assinador", 9.5);

                section("COMO CONFERIR");
                foreach (var ln in Wrap(g, "Abra este arquivo no Adobe Reader e clique na assinatura, ou envie-o em validar.iti.gov.br (Validador de Conformidade do ITI). A assinatura digital cobre o documento original e esta folha: se qualquer parte for alterada depois, "
                    + "a validação acusa.", 9.5, false, PW - 2 * M))
                { text(ln, M, y, 9.5, false, "0.02 0.05 0.15"); y -= 14; }
            }

            // Rodapé com o SHA-256 do original, igual ao das demais páginas.
            o.Append("q 1 0 0 1 " + Num(PageFooter.Margin) + " " + Num(PageFooter.BoxBottom) + " cm\n");
            // Drawn within a q/Q pair moved to the footer box, so its coordinates are
            // box-relative; the sheet is the last page, so with 3 original pages it is page 4 of
            // 4.
            o.Append(PageFooter.Content(PW - 2 * PageFooter.Margin, PageFooter.BoxHeight, originalSha256, originalPages + 1, originalPages + 1, info.Version, "Logo"));
            o.Append("Q\n");
            return o.ToString();
        }

        // Página-folha como objeto PDF: MediaBox A4 próprio + recursos Font F1/F2 e XObject Logo próprios.
        public static string PageObject(int parentNum, int parentGen, int fontNum, int fontBoldNum, int logoNum, int contentNum)
        {
            // Parent uses the caller's generation, while the other objects are referenced with
            // generation 0.
            return "<< /Type /Page /S4USheet true /Parent " + parentNum + " " + parentGen + " R"
                + " /MediaBox [0 0 " + Num(PW) + " " + Num(PH) + "]"
                + " /Resources << /Font << /F1 " + fontNum + " 0 R /F2 " + fontBoldNum + " 0 R >> /XObject << /Logo " + logoNum + " 0 R >> >>"
                + " /Contents " + contentNum + " 0 R >>";
        }

        public static bool HasSheet(byte[] pdf)
        {
            var m = Encoding.ASCII.GetBytes("/S4USheet");
            // Byte-by-byte search for the marker anywhere in the file; an empty or shorter array
            // returns false.
            for (int i = 0; i + m.Length <= pdf.Length; i++)
            {
                int j = 0;
                while (j < m.Length && pdf[i + j] == m[j]) j++;
                if (j == m.Length) return true;
            }
            return false;
        }

        public static string StreamObject(string content)
        {
            // /Length counts only the content's bytes; the newline before endstream is the
            // end-of-line marker and is not counted.
            return "<< /Length " + PdfLex.Latin1.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream";
        }

        internal static string FormatDoc(string digits)
        {
            // 11 digits get the CPF mask and 14 the CNPJ mask ("12345678000190" becomes
            // "12.345.678/0001-90"); any other length comes back unchanged.
            if (digits.Length == 11) return digits.Substring(0, 3) + "." + digits.Substring(3, 3) + "." + digits.Substring(6, 3) + "-" + digits.Substring(9, 2);
            if (digits.Length == 14) return digits.Substring(0, 2) + "." + digits.Substring(2, 3) + "." + digits.Substring(5, 3) + "/" + digits.Substring(8, 4) + "-" + digits.Substring(12, 2);
            return digits;
        }
    }
}
