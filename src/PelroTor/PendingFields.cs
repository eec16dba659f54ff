/*
 * Scans every PDF object for empty signature widgets whose name carries the pending prefix and
 * turns each into a PendingField with its page and box. It also builds the tooltip text and the
 * placeholder drawing for such boxes. Find relies on Seal.ListPages to turn a page object number
 * into a 1-based page position, and returns an empty list if listing pages throws.
 * PlaceholderContent picks one of three layouts: a footer box when split is positive, a roomy box
 * when at least 44 high and 135 wide, otherwise a small box. Text goes through SignatureSheet.Esc
 * and numbers through SignatureSheet.Num.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Lacunas de assinatura que o lado web grava no PDF antes de assinar uma
// segunda (ou terceira...) vez. Cada lacuna eh um campo de assinatura VAZIO
// (sem /V) chamado S4U_Pendente_N.

namespace PelroTor {
    // Lacunas de assinatura vazias (S4U_Pendente_N).
    internal static class PendingFields
    {
        /// <summary>
        /// Ordinal substring filter in Find and the text that NameRx matches; the two must stay in
        /// step.
        /// </summary>
        public const string NamePrefix = "S4U_Pendente_";

        // Onde baixar o assinador gratuito.
        // /assinador = pagina de download
        // /assinador?abrir=1 = mesma pagina, com o parametro abrir=1
        public const string DownloadUrl = "https://assinador.example/assinador";
        public const string OpenLinkUrl = "https://assinador.example/assinador?abrir=1";

        /// <summary>
        /// Invariant culture makes "12.5" parse the same on a pt-BR system, where the comma is the
        /// decimal separator.
        /// </summary>
        static double ParseNum(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        // Acha as pendencias: widgets S4U_Pendente_N sem /V.
        static readonly Regex RectRx = new Regex(@"/Rect\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s*\]", RegexOptions.Compiled);
        /// <summary>
        /// Captures only the object number of the /P page reference; the generation is ignored when
        /// matching against PageGeo.Num.
        /// </summary>
        static readonly Regex PageRx = new Regex(@"/P\s+(\d+)\s+\d+\s+R", RegexOptions.Compiled);
        static readonly Regex NameRx = new Regex(@"/T\s*\(S4U_Pendente_(\d+)\)", RegexOptions.Compiled);
        /// <summary>
        /// Captures the object numbers of the two references, in the order they appear.
        /// </summary>
        static readonly Regex StripRx = new Regex(@"/S4UFaixa\s*\[\s*(\d+)\s+\d+\s+R\s+(\d+)\s+\d+\s+R\s*\]", RegexOptions.Compiled);
        static readonly Regex BoxRx = new Regex(@"/S4UCaixa\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s*\]", RegexOptions.Compiled);
        /// <summary>
        /// A /V pointing to an object marks the field as already signed, so Find skips it.
        /// </summary>
        static readonly Regex ValueRx = new Regex(@"/V\s+\d+\s+\d+\s+R", RegexOptions.Compiled);

        public static List<PendingField> Find(PdfFile pdf)
        {
            var found = new List<PendingField>();

            List<PageGeo> pages;
            // A document whose page tree can't be listed yields no pending fields rather than an
            // error.
            try { pages = Seal.ListPages(pdf); }
            catch (Exception) { return found; }

            foreach (var num in pdf.ObjectNumbers())
            {
                string txt;
                // Objects that fail to read are skipped so one bad object doesn't stop the scan.
                try { txt = pdf.GetObjText(num); } catch (Exception) { continue; }
                // Cheap ordinal checks run before the regexes; both the name prefix and the
                // signature field type must appear.
                if (txt == null || txt.IndexOf(NamePrefix, StringComparison.Ordinal) < 0 ||
                    txt.IndexOf("/FT /Sig", StringComparison.Ordinal) < 0) continue;
                if (ValueRx.IsMatch(txt)) continue;

                var mn = NameRx.Match(txt);
                var mr = RectRx.Match(txt);
                var mp = PageRx.Match(txt);
                // Name, rectangle and page reference are all required; a widget missing any of
                // them is ignored.
                if (!(mn.Success && mr.Success && mp.Success)) continue;
                var pageNum = int.Parse(mp.Groups[1].Value, CultureInfo.InvariantCulture);
                // FindIndex gives the 0-based position in page order. For example, /P 12 0 R where
                // object 12 is the third listed page gives PageNum 12 and Page 3.
                var pageIdx = pages.FindIndex(p => p.Num == pageNum);
                if (pageIdx < 0) continue;

                // Corners may come in any order, so min/max normalize them: /Rect [300 80 100 40]
                // becomes X1 100, Y1 40, X2 300, Y2 80.
                double xa = ParseNum(mr.Groups[1].Value), ya = ParseNum(mr.Groups[2].Value),
                       xb = ParseNum(mr.Groups[3].Value), yb = ParseNum(mr.Groups[4].Value);
                var f = new PendingField
                {
                    Num = num,
                    PageNum = pageNum,
                    Page = pageIdx + 1,
                    Index = int.Parse(mn.Groups[1].Value, CultureInfo.InvariantCulture),
                    X1 = Math.Min(xa, xb), Y1 = Math.Min(ya, yb),
                    X2 = Math.Max(xa, xb), Y2 = Math.Max(ya, yb)
                };

                // /S4UCaixa, quando existe, da a caixa de assinatura no lugar do
                // /Rect; /S4UFaixa [n 0 R m 0 R] lista os dois objetos da faixa.
                var mb = BoxRx.Match(txt);
                // The box from /S4UCaixa replaces the /Rect values entirely.
                if (mb.Success)
                {
                    double bxa = ParseNum(mb.Groups[1].Value), bya = ParseNum(mb.Groups[2].Value),
                           bxb = ParseNum(mb.Groups[3].Value), byb = ParseNum(mb.Groups[4].Value);
                    f.X1 = Math.Min(bxa, bxb); f.Y1 = Math.Min(bya, byb);
                    f.X2 = Math.Max(bxa, bxb); f.Y2 = Math.Max(bya, byb);
                }
                var ms = StripRx.Match(txt);
                // StripNums stays empty when the field has no /S4UFaixa entry.
                if (ms.Success)
                {
                    f.StripNums.Add(int.Parse(ms.Groups[1].Value, CultureInfo.InvariantCulture));
                    f.StripNums.Add(int.Parse(ms.Groups[2].Value, CultureInfo.InvariantCulture));
                }

                found.Add(f);
            }

            // OrderBy is stable, so fields with the same Index keep the order of ObjectNumbers.
            return found.OrderBy(f => f.Index).ToList();
        }

        // Tooltip do widget: diz o que fazer (Adobe Reader) e indica onde
        // baixar o assinador gratuito. Escapado para string PDF.
        public static string Tooltip(int k, int n)
        {
            // k is this signer's position and n the total, both written with invariant digits.
            var txt = "Assinatura " + k.ToString(CultureInfo.InvariantCulture)
                + " de " + n.ToString(CultureInfo.InvariantCulture)
                + ". Para assinar no Adobe Reader: clique aqui e escolha o seu "
                + "certificado digital. Ou use o Assinador GALVENIA (gratuito): "
                + DownloadUrl;
            return SignatureSheet.Esc(txt);
        }

        // Miolo VISUAL da caixa de assinatura: orienta o assinante a usar o
        // proprio Adobe Reader. Coords locais 0..w/h.
        // Em caixa de rodape (split>0): titulo, pessoa e instrucao no topo;
        // convite e link para o assinador na base. Caixa normal: titulo +
        // pessoa (+ instrucao e link quando couber).
        public static string PlaceholderContent(double w, double h, int k, int n, double split)
        {
            // Footer layout: the top three lines hang from h, and the bottom two sit relative to
            // split. With h 40, the title baseline is 27.5, the person line is 19.5 and the
            // instruction is 10.5.
            if (split > 0)
            {
                string head = "ASSINATURA PENDENTE";
                string who = "Pessoa " + k.ToString(CultureInfo.InvariantCulture) + " de " + n.ToString(CultureInfo.InvariantCulture);
                string hint = "Clique aqui para assinar (Adobe Reader)";
                string hint2 = "Ainda não tem o Assinador? Baixe grátis:";
                string link = "assinador.example/assinador";
                double hs = 7.5, ss = 6.5, cs = 5.0, ls = 5.0;  // titulo / pessoa / instr. / link
                double line1 = h - 5 - hs;          // titulo rente ao topo
                double line2 = line1 - ss - 1.5;    // pessoa
                double line3 = line2 - 9.0;         // instrucao
                double line4 = split - 6.5;         // "Ainda nao tem..." na base
                double line5 = split - 6.5 - ls - 1.0; // link do assinador
                var cs2 = new StringBuilder();
                // The rectangle is inset 0.5 so the 1pt dashed stroke stays inside the w by h box.
                cs2.Append("q 0.97 0.98 1 rg 0.45 0.5 0.62 RG [3 2] 0 d 1 w ")
                 .Append("0.5 0.5 " + SignatureSheet.Num(w - 1) + " " + SignatureSheet.Num(h - 1))
                 .Append(" re B Q\n");
                // Centering estimates the text width as characters times size times a factor. For
                // example, 19 characters at 7.5 with factor 0.6 gives 85.5, so w 200 puts the text
                // at x 57.25; the result is clamped to at least 2.
                cs2.Append("BT 0.35 0.4 0.55 rg /F2 " + SignatureSheet.Num(hs) + " Tf ")
                 .Append(SignatureSheet.Num(Math.Max(2, (w - head.Length * hs * 0.6) / 2)) + " " + SignatureSheet.Num(line1))
                 .Append(" Td (" + SignatureSheet.Esc(head) + ") Tj ET\n");
                cs2.Append("BT 0.45 0.5 0.62 rg /F1 " + SignatureSheet.Num(ss) + " Tf ")
                 .Append(SignatureSheet.Num(Math.Max(2, (w - who.Length * ss * 0.5) / 2)) + " " + SignatureSheet.Num(line2))
                 .Append(" Td (" + SignatureSheet.Esc(who) + ") Tj ET\n");
                cs2.Append("BT 0.3 0.35 0.5 rg /F1 " + SignatureSheet.Num(cs) + " Tf ")
                 .Append(SignatureSheet.Num(Math.Max(2, (w - hint.Length * cs * 0.5) / 2)) + " " + SignatureSheet.Num(line3))
                 .Append(" Td (" + SignatureSheet.Esc(hint) + ") Tj ET\n");
                cs2.Append("BT 0.3 0.35 0.5 rg /F1 " + SignatureSheet.Num(ls) + " Tf ")
                 .Append(SignatureSheet.Num(Math.Max(2, (w - hint2.Length * ls * 0.5) / 2)) + " " + SignatureSheet.Num(line4))
                 .Append(" Td (" + SignatureSheet.Esc(hint2) + ") Tj ET\n");
                // The link uses the F2 font with a wider factor of 0.55 for its width estimate.
                cs2.Append("BT 0.1 0.3 0.7 rg /F2 " + SignatureSheet.Num(ls) + " Tf ")
                 .Append(SignatureSheet.Num(Math.Max(2, (w - link.Length * ls * 0.55) / 2)) + " " + SignatureSheet.Num(line5))
                 .Append(" Td (" + SignatureSheet.Esc(link) + ") Tj ET\n");
                return cs2.ToString();
            }
            string head2 = "ASSINATURA PENDENTE";
            string who2 = "Pessoa " + k.ToString(CultureInfo.InvariantCulture) + " de " + n.ToString(CultureInfo.InvariantCulture);

            // Caixa grande o bastante para as duas linhas: instrucao + link.
            if (h >= 44 && w >= 135)
            {
                // Reached only when the box is at least 44 high and 135 wide, enough for title,
                // person, instruction and link.
                string instr = "Clique aqui para assinar (Adobe Reader)";
                string link = "ou use o Assinador gratis: assinador.example/assinador";
                double hs = 7.5, ss = 6.5, cs = 5.0;
                // The lines step down from the top. With h 50 the baselines are 36.5, 28.5, 18.5
                // and 11.5.
                double line1 = h - 6 - hs;
                double line2 = line1 - ss - 1.5;
                double line3 = line2 - 10;
                double line4 = line3 - 7;
                var sb = new StringBuilder();
                sb.Append("q 0.97 0.98 1 rg 0.45 0.5 0.62 RG [3 2] 0 d 1 w ")
                  .Append("0.5 0.5 " + SignatureSheet.Num(w - 1) + " " + SignatureSheet.Num(h - 1))
                  .Append(" re B Q\n");
                sb.Append("BT 0.35 0.4 0.55 rg /F2 " + SignatureSheet.Num(hs) + " Tf ")
                  .Append(SignatureSheet.Num(Math.Max(2, (w - head2.Length * hs * 0.6) / 2)) + " " + SignatureSheet.Num(line1))
                  .Append(" Td (" + SignatureSheet.Esc(head2) + ") Tj ET\n");
                sb.Append("BT 0.45 0.5 0.62 rg /F1 " + SignatureSheet.Num(ss) + " Tf ")
                  .Append(SignatureSheet.Num(Math.Max(2, (w - who2.Length * ss * 0.5) / 2)) + " " + SignatureSheet.Num(line2))
                  .Append(" Td (" + SignatureSheet.Esc(who2) + ") Tj ET\n");
                sb.Append("BT 0.3 0.35 0.5 rg /F1 " + SignatureSheet.Num(cs) + " Tf ")
                  .Append(SignatureSheet.Num(Math.Max(2, (w - instr.Length * cs * 0.5) / 2)) + " " + SignatureSheet.Num(line3))
                  .Append(" Td (" + SignatureSheet.Esc(instr) + ") Tj ET\n");
                sb.Append("BT 0.1 0.3 0.7 rg /F1 " + SignatureSheet.Num(cs) + " Tf ")
                  .Append(SignatureSheet.Num(Math.Max(2, (w - link.Length * cs * 0.5) / 2)) + " " + SignatureSheet.Num(line4))
                  .Append(" Td (" + SignatureSheet.Esc(link) + ") Tj ET\n");
                return sb.ToString();
            }

            // Caixa pequena: so o essencial, centralizado: titulo e pessoa.
            double hsz = Math.Max(5, Math.Min(10, Math.Min(h / 4.2, w / (head2.Length * 0.62))));
            // The title size is the smaller of h/4.2 and the width that fits the title, clamped to
            // 5..10, and the person text is one point smaller. With h 30 and w 100: 30/4.2 is 7.14
            // and 100/11.78 is 8.49, so the title is 7.14 and the person text is 6.14.
            double ssz = Math.Max(5, Math.Min(9, hsz - 1));
            var sb2 = new StringBuilder();
            sb2.Append("q 0.97 0.98 1 rg 0.45 0.5 0.62 RG [3 2] 0 d 1 w ")
               .Append("0.5 0.5 " + SignatureSheet.Num(w - 1) + " " + SignatureSheet.Num(h - 1))
               .Append(" re B Q\n");
            // The title sits just above the vertical middle and the person line just below it,
            // offset by its own size plus 2.
            sb2.Append("BT 0.35 0.4 0.55 rg /F2 " + SignatureSheet.Num(hsz) + " Tf ")
               .Append(SignatureSheet.Num(Math.Max(2, (w - head2.Length * hsz * 0.6) / 2)) + " " + SignatureSheet.Num(h / 2 + 1))
               .Append(" Td (" + SignatureSheet.Esc(head2) + ") Tj ET\n");
            sb2.Append("BT 0.45 0.5 0.62 rg /F1 " + SignatureSheet.Num(ssz) + " Tf ")
               .Append(SignatureSheet.Num(Math.Max(2, (w - who2.Length * ssz * 0.5) / 2)) + " " + SignatureSheet.Num(h / 2 - ssz - 2))
               .Append(" Td (" + SignatureSheet.Esc(who2) + ") Tj ET\n");
            return sb2.ToString();
        }
    }
}
