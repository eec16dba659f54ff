/*
 * Signs a PDF by appending an incremental update: the input bytes are copied unchanged, followed
 * by new and rewritten objects, a cross-reference section of the same kind as the source (table or
 * stream), and a trailer. Sign wraps SignCore, retries once with forced structure recovery, and
 * turns low-level parse failures into a user-facing message. SignCore hands out object numbers
 * upward from pdf.Size. It then builds the signature dictionary with zero-filled /ByteRange and
 * /Contents placeholders, plus the optional visible seal, reserved slots for later signers, and an
 * appended signature sheet with page footers. After writing, it patches /ByteRange in place,
 * hashes the two covered ranges, fills /Contents with the CMS, and re-parses the result as a
 * check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PelroTor
{
    // Assinatura incremental PAdES (ETSI.CAdES.detached). Duas formas: /V vai para o campo
    // reservado existente ou, sem campo, cria o widget no AcroForm junto com este update.
    // Todo objeto alterado é reescrito inteiro num update novo, com o trailer anterior em /Prev;
    // no modo recuperado a xref nova cobre também os objetos do documento original.
    internal static class PdfSigner
    {
        /// <summary>
        /// Room in bytes for the CMS blob. /Contents holds twice this many hex digits (24576
        /// zeros), and any CMS longer than 12288 bytes is rejected after hashing.
        /// </summary>
        private const int ContentsBytes = 12288;
        /// <summary>
        /// Message that Sign puts in place of parser failures. Its opening words are in Sign's
        /// pass-through list, so a second pass never wraps it again.
        /// </summary>
        private const string DamagedMsg = "Não consegui ler a estrutura deste PDF (arquivo danificado ou de formato incomum). Abra-o em um leitor, salve de novo (por exemplo, com “Imprimir em PDF”) e tente outra vez.";

        /// <summary>
        /// Prepares text for a PDF literal string. Each (, ) and backslash gets a backslash before
        /// it, and any char above 255 becomes '?', so the result fits Latin-1. Example: Ana (RH)
        /// becomes Ana \(RH\).
        /// </summary>
        static string Esc(string s)
        {
            var sb = new StringBuilder();
            foreach (var ch in s) { if (ch == '(' || ch == ')' || ch == '\\') sb.Append('\\'); sb.Append(ch > 255 ? '?' : ch); }
            return sb.ToString();
        }

        // Refaz o dicionário com o valor já transformado para a chave pedida (ou a chave é
        // acrescentada no fim)
        static string PatchDict(string dict, string key, Func<string, string> fn)
        {
            // Re-emits every parsed entry in its original order with normalized spacing. The
            // output can therefore differ from the input even when no value changes, which is why
            // callers compare against an identity patch. fn gets the raw value text, or null when
            // the key is absent, and in that case its result is appended. Example: patching B with
            // v => "2" on <</A 1>> gives << /A 1 /B 2 >>.
            var buf = PdfLex.Latin1.GetBytes(dict);
            int p = PdfLex.SkipWs(buf, 0);
            var entries = PdfLex.ParseDict(buf, p);
            var sb = new StringBuilder("<<");
            bool done = false;
            foreach (var e in entries)
            {
                string v = PdfLex.Latin1.GetString(buf, e.ValueStart, e.ValueEnd - e.ValueStart);
                if (e.Key == key) { v = fn(v); done = true; }
                sb.Append(" /" + e.Key + " " + v);
            }
            if (!done) sb.Append(" /" + key + " " + fn(null));
            sb.Append(" >>");
            return sb.ToString();
        }

        // Acrescenta um item no fim de um array: tira o "]" final e recoloca, com espaço antes
        static string AppendToArray(string arr, string item)
        {
            // Needs a closing bracket. Without one, LastIndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException, which Sign turns into the damaged-file message.
            // Example: [1 0 R] plus 5 0 R gives [1 0 R 5 0 R ].
            int last = arr.LastIndexOf(']');
            return arr.Substring(0, last).TrimEnd() + " " + item + " ]";
        }

        // Primeira página pela árvore (desce sempre pelo primeiro item de /Kids)
        static int FirstPage(PdfFile pdf)
        {
            // Used only when there is no seal page, to give the widget a /P target. Each round
            // reads one node, and a node without /Kids is taken as the leaf page.
            string rootText = pdf.GetObjText(pdf.RootNum);
            int pagesRef = PagesRef(rootText);
            // Capped at 32 levels, so a cyclic or very deep tree ends in an exception instead of
            // looping.
            for (int depth = 0; depth < 32; depth++)
            {
                string t = pdf.GetObjText(pagesRef);
                byte[] buf = PdfLex.Latin1.GetBytes(t);
                int p = PdfLex.SkipWs(buf, 0);
                var entries = PdfLex.ParseDict(buf, p);
                if (!PdfLex.Find(entries, "Kids", out DictEntry kids)) return pagesRef; // já é página-folha
                string kText = PdfLex.Latin1.GetString(buf, kids.ValueStart, kids.ValueEnd - kids.ValueStart);
                // /Kids is either an indirect reference to an array object, which is loaded and
                // parsed, or an inline array parsed from the value text itself.
                if (PdfLex.RefNumber(kText, out int kidRef, out _))
                {
                    string kArr = pdf.GetObjText(kidRef);
                    byte[] kBuf = PdfLex.Latin1.GetBytes(kArr);
                    kText = kArr; buf = kBuf;
                    var first = PdfLex.ParseArray(buf, PdfLex.SkipWs(buf, 0));
                    if (first.Count == 0) throw new PdfException("PDF sem páginas.");
                    if (!PdfLex.RefNumber(PdfLex.Latin1.GetString(buf, first[0][0], first[0][1] - first[0][0]), out int pg, out _))
                        throw new PdfException("Página inválida.");
                    pagesRef = pg;
                }
                else
                {
                    byte[] aBuf = PdfLex.Latin1.GetBytes(kText);
                    var first = PdfLex.ParseArray(aBuf, 0);
                    if (first.Count == 0) throw new PdfException("PDF sem páginas.");
                    if (!PdfLex.RefNumber(PdfLex.Latin1.GetString(aBuf, first[0][0], first[0][1] - first[0][0]), out int pg, out _))
                        throw new PdfException("Página inválida.");
                    pagesRef = pg;
                }
            }
            throw new PdfException("Árvore de páginas muito profunda.");
        }

        /// <summary>
        /// Reads the /Pages reference from the catalog text and throws when it is missing or not a
        /// reference. FirstPage uses it, and so does the sheet code, which rewrites this object.
        /// </summary>
        static int PagesRef(string rootText)
        {
            byte[] buf = PdfLex.Latin1.GetBytes(rootText);
            var entries = PdfLex.ParseDict(buf, PdfLex.SkipWs(buf, 0));
            if (!PdfLex.Find(entries, "Pages", out DictEntry pgs)
                || !PdfLex.RefNumber(PdfLex.Latin1.GetString(buf, pgs.ValueStart, pgs.ValueEnd - pgs.ValueStart), out int pagesRef, out _))
                throw new PdfException("PDF sem árvore de páginas.");
            return pagesRef;
        }

        /// <summary>
        /// Two-decimal number for rectangles, always printed with a dot. Example: 3.14159 becomes
        /// 314.159, rounds to 314, and prints as 3.14.
        /// </summary>
        static string R2(double v) { double r = Math.Round(v * 100) / 100; return r.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// PDF date in UTC with a fixed +00'00' offset: D: followed by the year, month, day, hour,
        /// minute and second digits.
        /// </summary>
        static string PdfDate(DateTime t) { return "D:" + t.ToUniversalTime().ToString("yyyyMMddHHmmss") + "+00'00'"; }

        /// <summary>
        /// These overloads only fill the trailing arguments with null: no seal, no sheet, no
        /// reserved slots and no existing field to fill.
        /// </summary>
        public static byte[] Sign(byte[] input, X509Certificate2 cert, List<byte[]> chainDer, string holderName)
            => Sign(input, cert, chainDer, holderName, null);

        public static byte[] Sign(byte[] input, X509Certificate2 cert, List<byte[]> chainDer, string holderName, SealPlace seal)
            => Sign(input, cert, chainDer, holderName, seal, null);

        public static byte[] Sign(byte[] input, X509Certificate2 cert, List<byte[]> chainDer, string holderName, SealPlace seal, SheetInfo sheet)
            => Sign(input, cert, chainDer, holderName, seal, sheet, null, null);

        /// <summary>
        /// Two layers of handling. The inner try reruns SignCore with forced recovery only when the
        /// message contains the mismatch phrase. The outer catches errors from either attempt.
        /// </summary>
        public static byte[] Sign(byte[] input, X509Certificate2 cert, List<byte[]> chainDer, string holderName, SealPlace seal, SheetInfo sheet, List<SealPlace> pending, PendingField into)
        {
            // Um PDF com formato fora do que o lexer espera vira uma mensagem com o que fazer.
            // Se o erro for de âncora de texto (não confere), roda de novo deixando o
            // recuperador montar a estrutura do zero
            try { try { return SignCore(input, cert, chainDer, holderName, seal, sheet, pending, into, false); }
                  catch (PdfException e) when (e.Message.IndexOf("não confere", StringComparison.Ordinal) >= 0)
                  { return SignCore(input, cert, chainDer, holderName, seal, sheet, pending, into, true); } }
            catch (PdfException e)
            {
                // Messages with these prefixes already tell the user what happened, so they pass
                // through. Any other PdfException, and the listed runtime exceptions from parsing,
                // become DamagedMsg.
                if (e.Message.StartsWith("Este PDF") || e.Message.StartsWith("A chave") || e.Message.StartsWith("A área")
                    || e.Message.StartsWith("A assinatura") || e.Message.StartsWith("Não consegui")
                    || e.Message.StartsWith("A reserva") || e.Message.StartsWith("Não achei a página")) throw;
                throw new PdfException(DamagedMsg);
            }
            catch (IndexOutOfRangeException) { throw new PdfException(DamagedMsg); }
            catch (ArgumentException) { throw new PdfException(DamagedMsg); }
            catch (FormatException) { throw new PdfException(DamagedMsg); }
            catch (OverflowException) { throw new PdfException(DamagedMsg); }
            catch (InvalidDataException) { throw new PdfException(DamagedMsg); }
            catch (NullReferenceException) { throw new PdfException(DamagedMsg); }
        }

        // Plano de um slot de assinatura reservado: geometria, números dos objetos e, quando a
        // caixa é alta o bastante, o layout de duas faixas
        sealed class PendingPlan
        {
            /// <summary>
            /// X1..Y2 and the drawn size DW, DH come from Seal.RectFor. Num and ApNum are the
            /// widget and its appearance, K is this slot's order and N the total signer count. The
            /// strip fields are set only when HasStrip is true.
            /// </summary>
            public PageGeo Geo; public double X1, Y1, X2, Y2, DW, DH; public int Num, ApNum, K, N;
            public bool HasStrip; public int StripNum, StripApNum, LinkNum; public double Split;
        }

        static byte[] SignCore(byte[] input, X509Certificate2 cert, List<byte[]> chainDer, string holderName, SealPlace seal, SheetInfo sheet, List<SealPlace> pendingSeals, PendingField into, bool forceRecover)
        {
            // forceRecover makes PdfFile rebuild the structure itself. Recovered later decides
            // whether the new xref covers old objects and whether /Prev is written.
            var pdf = new PdfFile(input, forceRecover);
            DateTime now = DateTime.UtcNow;
            // Object numbers are handed out by post-increment from the current size. Example: Size
            // 40 gives signature 40 and widget 41, then seal objects 42 to 49 in the order below.
            int n = pdf.Size;
            int sigNum = n++;
            // When filling a reserved field, its existing object number is reused and rewritten
            // instead of allocating a new widget.
            int widgetNum = into != null ? into.Num : n++;
            string widgetRef = widgetNum + " 0 R";
            PageGeo pg = null;
            double minX = 0, minY = 0, maxX = 0, maxY = 0, wRect = 0, hRect = 0;
            // Chooses how the verification link is attached: ap, btn, or any other value (stamp by
            // default). Each produces a different set of annotations below.
            string linkMode = Environment.GetEnvironmentVariable("S4U_LINKMODE") ?? "stamp";
            // Selo: fontes, logo, máscara, AP da assinatura, link, anotação da faixa e AP da faixa
            int fontNum = 0, fontBoldNum = 0, logoNum = 0, logoMaskNum = 0, apNum = 0, linkNum = 0, stripNum = 0, stripApNum = 0;
            // Reserved field: the page and box come from the field. On pages rotated 90 or 270 the
            // drawn width and height swap. Eight seal objects are then reserved.
            if (into != null)
            {
                var pgs0 = Seal.ListPages(pdf);
                pg = pgs0.FirstOrDefault(p => p.Num == into.PageNum)
                     ?? throw new PdfException("Não achei a página do campo de assinatura reservado.");
                minX = into.X1; minY = into.Y1; maxX = into.X2; maxY = into.Y2;
                bool rot0 = pg.Rot == 90 || pg.Rot == 270;
                wRect = rot0 ? maxY - minY : maxX - minX; hRect = rot0 ? maxX - minX : maxY - minY;
                fontNum = n++; fontBoldNum = n++; logoNum = n++; logoMaskNum = n++; apNum = n++;
                linkNum = n++; stripNum = n++; stripApNum = n++;
            }
            else if (seal != null)
            {
                var pgs0 = Seal.ListPages(pdf);
                // The requested page is clamped into 1..page count. Example: with 5 pages, 0 maps
                // to page 1 and 99 to page 5.
                pg = pgs0[Math.Min(Math.Max(seal.Page, 1), pgs0.Count) - 1];
                Seal.RectFor(pg, seal, out minX, out minY, out maxX, out maxY, out wRect, out hRect);
                // Boxes smaller than 20 by 8 points are rejected before the seal objects are
                // reserved.
                if (wRect < 20 || hRect < 8) throw new PdfException("A área escolhida para o selo é pequena demais.");
                fontNum = n++; fontBoldNum = n++; logoNum = n++; logoMaskNum = n++; apNum = n++;
                linkNum = n++; stripNum = n++; stripApNum = n++;
            }
            // splitV divides the box. topRect spans heights splitV to hRect and holds the
            // signature widget; botRect spans 0 to splitV and holds the link strip. Without a
            // page, both stay empty rectangles.
            double splitV = 0; string topRect = "[0 0 0 0]", botRect = "[0 0 0 0]";
            if (pg != null)
            {
                splitV = Seal.SplitV(wRect, hRect);
                topRect = Seal.MapBox(pg, minX, minY, wRect, hRect, 0, splitV, wRect, hRect);
                botRect = Seal.MapBox(pg, minX, minY, wRect, hRect, 0, 0, wRect, splitV);
            }
            // Selos reservados de outras assinaturas, numerados a partir de 2
            var plans = new List<PendingPlan>();
            // Reserved slots are built only for a new signature, not when filling a reserved
            // field, and they require this signature's own seal.
            if (pendingSeals != null && pendingSeals.Count > 0 && into == null)
            {
                if (pg == null) throw new PdfException("A reserva de lugares para outras assinaturas precisa do selo desta assinatura.");
                var pgsP = Seal.ListPages(pdf);
                // Order starts at 2 because this signer is number 1. Example: two slots get K 2
                // and 3, each with N 3.
                int order = 2;
                foreach (SealPlace sp in pendingSeals)
                {
                    var pp = new PendingPlan();
                    pp.Geo = pgsP[Math.Min(Math.Max(sp.Page, 1), pgsP.Count) - 1];
                    Seal.RectFor(pp.Geo, sp, out pp.X1, out pp.Y1, out pp.X2, out pp.Y2, out pp.DW, out pp.DH);
                    if (pp.DW < 20 || pp.DH < 8) throw new PdfException("A área escolhida para uma das assinaturas reservadas é pequena demais.");
                    pp.Num = n++; pp.ApNum = n++; pp.K = order++; pp.N = pendingSeals.Count + 1;
                    // Only boxes at least 135 wide and 44 high get the two-part layout, which
                    // costs three more object numbers.
                    if (pp.DW >= 135 && pp.DH >= 44) { pp.HasStrip = true; pp.StripNum = n++; pp.StripApNum = n++; pp.LinkNum = n++; pp.Split = Seal.SplitV(pp.DW, pp.DH); }
                    plans.Add(pp);
                }
            }
            // Campos novos do AcroForm: o widget da assinatura, o botão (modo btn) e as reservas
            string fieldsAdd = ((into == null ? widgetRef + " " : "")
                + (linkMode == "btn" && into == null && stripNum > 0 ? stripNum + " 0 R " : "")
                + string.Join(" ", plans.Select(pp => pp.Num + " 0 R"))).Trim();

            // === Folha de assinatura: a página acrescentada ao fim do documento ===
            bool sheetOn = sheet != null && sheet.Enabled;
            // Added and SkippedReason are reset so the caller reads only this run's outcome.
            if (sheet != null) { sheet.Added = false; sheet.SkippedReason = null; }
            int sheetPageNum = 0, sheetContentNum = 0, sheetFontNum = 0, sheetFontBoldNum = 0, sheetLogoNum = 0, sheetLogoMaskNum = 0; int pagesNum = 0; int pageCount = 0;
            List<PageGeo> footPages = null;
            var footNums = new List<int>(); var footApNums = new List<int>(); // rodapé: annot/AP por página
            // The sheet is skipped when the input already has one. It is also skipped when the
            // input contains a /ByteRange and the caller has not allowed adding a page anyway.
            if (sheetOn && SignatureSheet.HasSheet(input)) { sheetOn = false; sheet.SkippedReason = "o documento já tem a folha de assinatura do GALVENIA"; }
            // Acrescentar uma página a um documento já assinado invalidaria a assinatura anterior
            else if (sheetOn && !sheet.AllowOnSigned && IndexOf(input, "/ByteRange", 0) >= 0)
            { sheetOn = false; sheet.SkippedReason = "o documento já tem assinatura, e acrescentar uma página invalidaria a anterior"; }
            if (sheetOn)
            {
                // Reserves numbers for the sheet's six objects. Any failure while reading the page
                // structure just disables the sheet and records why.
                try
                {
                    pagesNum = PagesRef(pdf.GetObjText(pdf.RootNum));
                    pageCount = Seal.ListPages(pdf).Count;
                    sheetPageNum = n++; sheetContentNum = n++; sheetFontNum = n++; sheetFontBoldNum = n++; sheetLogoNum = n++; sheetLogoMaskNum = n++;
                    // Footers get one annotation and one appearance per existing page. They need
                    // the seal fonts and logo, which exist only when pg is set, and are skipped if
                    // the input already has a footer annotation name or the verification-code
                    // marker.
                    if (pg != null && into == null && IndexOf(input, "/NM (S4UFooter)", 0) < 0 && IndexOf(input, "/verificar?c=S4U-", 0) < 0)
                    {
                        footPages = Seal.ListPages(pdf);
                        foreach (PageGeo fpg in footPages) { footNums.Add(n++); footApNums.Add(n++); }
                    }
                }
                catch (Exception) { sheetOn = false; sheet.SkippedReason = "não consegui ler a estrutura de páginas deste PDF"; }
            }

            // Rewritten versions of existing objects collect here and are written after the new
            // ones. Write order does not matter because offsets are recorded per number; a number
            // put twice ends up pointing at its last body.
            var objs = new List<KeyValuePair<int, string>>();
            Action<int, string> put = (num, body) => objs.Add(new KeyValuePair<int, string>(num, body));

            if (sheetOn)
            {
                try
                {
                    string sheetRef = sheetPageNum + " 0 R";
                    // If /Kids is indirect, the array object is rewritten separately and the pages
                    // dictionary keeps its reference. These entries wait in this list until both
                    // patches succeed, so a failure leaves objs untouched.
                    var pending = new List<KeyValuePair<int, string>>(); // /Kids indireto: reescrito à parte
                    string enc = PatchDict(pdf.GetObjText(pagesNum).Trim(), "Kids", v =>
                    {
                        if (v == null) throw new PdfException("sem Kids");
                        if (PdfLex.RefNumber(v, out int kidsRef, out _)) { pending.Add(new KeyValuePair<int, string>(kidsRef, AppendToArray(pdf.GetObjText(kidsRef).Trim(), sheetRef))); return v; }
                        return AppendToArray(v.Trim(), sheetRef);
                    });
                    // Count grows by one for the sheet page. A missing or non-integer Count
                    // throws, and the sheet is dropped.
                    enc = PatchDict(enc, "Count", v =>
                    {
                        if (v == null) throw new PdfException("sem Count");
                        return (int.Parse(v.Trim(), System.Globalization.CultureInfo.InvariantCulture) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    });
                    put(pagesNum, enc);
                    foreach (var kv in pending) put(kv.Key, kv.Value);
                    sheet.Added = true;
                }
                catch (Exception) { sheetOn = false; sheet.SkippedReason = "a estrutura de páginas deste PDF não permite acrescentar a folha"; }
            }

            // Raiz e AcroForm
            string rootText = pdf.GetObjText(pdf.RootNum);
            byte[] rBuf = PdfLex.Latin1.GetBytes(rootText);
            var rEntries = PdfLex.ParseDict(rBuf, PdfLex.SkipWs(rBuf, 0));
            // Appends the new field references to /Fields. An indirect array is rewritten as its
            // own object, an inline one is patched in place, and an absent one is created.
            Func<string, string> patchFields = v =>
            {
                if (v == null) return "[ " + fieldsAdd + " ]";
                if (PdfLex.RefNumber(v, out int fRef, out _)) { string fArr = pdf.GetObjText(fRef); put(fRef, AppendToArray(fArr.Trim(), fieldsAdd)); return v; }
                return AppendToArray(v.Trim(), fieldsAdd);
            };
            // SigFlags is forced to 3, which sets both the SignaturesExist and AppendOnly bits.
            Func<string, string> patchAcro = dict => PatchDict(PatchDict(dict, "SigFlags", v => "3"), "Fields", patchFields);

            string newRootText = null;
            // Only a new widget has to join /Fields, because a reserved field is already listed.
            // The catalog is rewritten when the AcroForm is inline or absent; otherwise only the
            // AcroForm object is rewritten.
            if (into == null)
            {
                if (!PdfLex.Find(rEntries, "AcroForm", out DictEntry acroE))
                    newRootText = PatchDict(rootText, "AcroForm", v => "<< /Fields [ " + fieldsAdd + " ] /SigFlags 3 >>");
                else
                {
                    string acroTxt = PdfLex.Latin1.GetString(rBuf, acroE.ValueStart, acroE.ValueEnd - acroE.ValueStart);
                    if (PdfLex.RefNumber(acroTxt, out int acroRef, out _))
                        put(acroRef, patchAcro(pdf.GetObjText(acroRef).Trim()));
                    else
                        newRootText = PatchDict(rootText, "AcroForm", v => patchAcro(v.Trim()));
                }
            }
            if (newRootText != null) put(pdf.RootNum, newRootText);

            // Without a seal, the invisible widget points at the page found by FirstPage.
            int pageNum = pg != null ? pg.Num : FirstPage(pdf);
            if (into == null)
            {
                // Anotações por página: selo na alvo, widgets pendentes e rodapés nas suas páginas
                var annotOn = new Dictionary<int, string>();
                // What goes on the seal page depends on the link mode: ap adds only the link, btn
                // only the button strip, and stamp both the strip and the link. linkNum is 0
                // without a seal, which leaves just the widget.
                annotOn[pageNum] = widgetRef
                    + (linkNum > 0 ? (linkMode == "ap" ? " " + linkNum + " 0 R"
                                 : linkMode == "btn" ? " " + stripNum + " 0 R"
                                 : " " + stripNum + " 0 R " + linkNum + " 0 R") : "");
                // Several items can land on one page, so their references are joined with spaces
                // under that page number.
                foreach (var pp in plans) annotOn[pp.Geo.Num] = (annotOn.ContainsKey(pp.Geo.Num) ? annotOn[pp.Geo.Num] + " " : "") + pp.Num + " 0 R" + (pp.HasStrip ? " " + pp.StripNum + " 0 R " + pp.LinkNum + " 0 R" : "");
                var grownBoxes = new Dictionary<int, string>();
                if (sheetOn && footPages != null)
                {
                    // Each footer page also gets its MediaBox and CropBox replaced with the box
                    // from PageFooter.Grow, formatted with R2.
                    for (int i = 0; i < footPages.Count; i++)
                    {
                        PageGeo fpg = footPages[i];
                        annotOn[fpg.Num] = (annotOn.ContainsKey(fpg.Num) ? annotOn[fpg.Num] + " " : "") + footNums[i] + " 0 R";
                        double g1, g2, g3, g4; PageFooter.Grow(fpg, out g1, out g2, out g3, out g4);
                        grownBoxes[fpg.Num] = "[" + R2(g1) + " " + R2(g2) + " " + R2(g3) + " " + R2(g4) + "]";
                    }
                }
                foreach (var k in annotOn)
                {
                    // A page without a grown box is rewritten only when its normalized dictionary
                    // changed. With an indirect Annots, the lambda returns the same reference, so
                    // only the array object is written.
                    string bText = pdf.GetObjText(k.Key);
                    string nDict = PatchDict(bText, "Annots", v =>
                    {
                        if (v == null) return "[ " + k.Value + " ]";
                        if (PdfLex.RefNumber(v, out int kidsRef, out _)) { string kids = pdf.GetObjText(kidsRef); put(kidsRef, AppendToArray(kids.Trim(), k.Value)); return v; }
                        return AppendToArray(v.Trim(), k.Value);
                    });
                    // Rodapé: caixa da página estendida para caber a faixa
                    if (grownBoxes.TryGetValue(k.Key, out string gbox))
                    {
                        nDict = PatchDict(nDict, "MediaBox", v => gbox); nDict = PatchDict(nDict, "CropBox", v => gbox);
                        put(k.Key, nDict);
                    }
                    else if (nDict != PatchDict(bText, "Annots", v => v)) put(k.Key, nDict);
                }
            }
            // Reserved field: the widget is already on its page, so only the link annotations for
            // the current mode are added there.
            if (into != null && linkNum > 0)
            {
                // Campo reservado: as anotações do endereço vão para Annots da página do selo
                string linkAdd = linkMode == "ap" ? linkNum + " 0 R" : linkMode == "btn" ? stripNum + " 0 R" : stripNum + " 0 R " + linkNum + " 0 R";
                string pgTextL = pdf.GetObjText(pageNum);
                string nDictL = PatchDict(pgTextL, "Annots", v =>
                {
                    if (v == null) return "[ " + linkAdd + " ]";
                    if (PdfLex.RefNumber(v, out int kidsRef, out _)) { string kids = pdf.GetObjText(kidsRef); put(kidsRef, AppendToArray(kids.Trim(), linkAdd)); return v; }
                    return AppendToArray(v.Trim(), linkAdd);
                });
                // Comparing against the identity patch avoids rewriting the page when Annots was
                // an indirect array.
                if (nDictL != PatchDict(pgTextL, "Annots", v => v)) put(pageNum, nDictL);
            }

            // Dicionário da assinatura, com /ByteRange e /Contents reservados
            string holder = holderName.Length > 64 ? holderName.Substring(0, 64) : holderName;
            // The holder name was cut to 64 characters. Both placeholders already have their final
            // width, ten-digit zero fields for /ByteRange and 24576 hex zeros for /Contents, so
            // the later in-place overwrite keeps every recorded offset valid.
            string sigDict = "<<\n/Type /Sig\n/Filter /Adobe.PPKLite\n/SubFilter /ETSI.CAdES.detached\n"
                + "/ByteRange [0 0000000000 0000000000 0000000000]\n/Contents <" + new string('0', ContentsBytes * 2) + ">\n"
                + "/M (" + PdfDate(now) + ")\n/Name (" + Esc(holder) + ")\n/Reason (Assinatura digital ICP-Brasil)\n/Location (Assinador GALVENIA)\n>>";

            // Field name built from the UTC time of day plus a random number from 100 to 998,
            // since Next excludes its upper bound.
            string sigName = "Assinatura" + now.ToString("HHmmss") + new Random().Next(100, 999);
            string rect = pg != null ? topRect : "[0 0 0 0]";
            // /F 132 sets the Print and Locked flags. Without a seal the widget has an empty
            // rectangle and no /AP, so it shows nothing.
            string widget = "<< /Type /Annot /Subtype /Widget /FT /Sig /T (" + sigName + ") /F 132 /Rect " + rect
                + " /P " + pageNum + " " + pdf.GenOf(pageNum) + " R /V " + sigNum + " 0 R"
                + (pg != null ? " /AP << /N " + apNum + " 0 R >>" : "") + " >>";
            // Filling a reserved field rewrites its existing dictionary, replacing /V, /AP and
            // /Rect and keeping its other entries.
            if (into != null)
                widget = PatchDict(PatchDict(PatchDict(pdf.GetObjText(widgetNum).Trim(), "V", v => sigNum + " 0 R"),
                                             "AP", v => "<< /N " + apNum + " 0 R >>"),
                                   "Rect", v => topRect);

            // The signature dictionary is appended first. This matters because the marker searches
            // after writing take the first /Contents and /ByteRange found past the original bytes.
            var append = new List<KeyValuePair<int, string>>();
            append.Add(new KeyValuePair<int, string>(sigNum, sigDict));
            append.Add(new KeyValuePair<int, string>(widgetNum, widget));

            if (pg != null)
            {
                string docId;
                // The seal shows the first 8 lowercase hex digits of the input's SHA-256 as a
                // document id.
                using (var sh = SHA256.Create()) docId = BitConverter.ToString(sh.ComputeHash(input)).Replace("-", "").ToLowerInvariant().Substring(0, 8);
                Seal.LogoObjects(logoMaskNum, out string logoImage, out string logoMask);
                // One content stream feeds both appearances. The widget's has height hRect minus
                // splitV with the content shifted by splitV; the strip's has height splitV with
                // the content unchanged.
                string content = Seal.Content(wRect, hRect, holderName, Program.HolderDoc(cert), Seal.WhenText(now), docId);
                // AP da assinatura: parte de cima (conteúdo deslocado splitV); AP da faixa: parte de baixo
                append.Add(new KeyValuePair<int, string>(apNum, Seal.Appearance(wRect, hRect - splitV, pg.Rot, Seal.Shifted(content, splitV), fontNum, fontBoldNum, logoNum)));
                append.Add(new KeyValuePair<int, string>(stripApNum, Seal.Appearance(wRect, splitV, pg.Rot, content, fontNum, fontBoldNum, logoNum)));
                string linkA = "/A << /S /URI /URI (https://galvenia.com.br/verificar) >>";
                string pParent = "/P " + pageNum + " " + pdf.GenOf(pageNum) + " R";
                string sealLinkRect = botRect;
                // Both the strip and link numbers were reserved, so a mode that does not use one
                // of them writes a null object there to keep that number defined.
                if (linkMode == "ap")
                {
                    append.Add(new KeyValuePair<int, string>(stripNum, "null"));
                    append.Add(new KeyValuePair<int, string>(linkNum, "<< /Type /Annot /Subtype /Link /Rect " + botRect + " /Border [0 0 0] /F 4 " + pParent + " /AP << /N " + stripApNum + " 0 R >> " + linkA + " >>"));
                }
                else if (linkMode == "btn")
                {
                    append.Add(new KeyValuePair<int, string>(linkNum, "null"));
                    // Ff 65536 is the push-button flag, making this a button field that carries
                    // the strip appearance and the URI action. In this mode it was also added to
                    // /Fields.
                    append.Add(new KeyValuePair<int, string>(stripNum, "<< /Type /Annot /Subtype /Widget /FT /Btn /Ff 65536 /T (S4U_Endereco) /F 4 /Rect " + botRect + " " + pParent + " /MK << >> /AP << /N " + stripApNum + " 0 R >> " + linkA + " >>"));
                }
                else
                {
                    // /F 196 combines Print, ReadOnly and Locked. The stamp draws the strip, while
                    // a separate link over the same box carries the action.
                    append.Add(new KeyValuePair<int, string>(stripNum, "<< /Type /Annot /Subtype /Stamp /NM (S4USealUrl) /F 196 /Rect " + botRect + " " + pParent + " /AP << /N " + stripApNum + " 0 R >> >>"));
                    append.Add(new KeyValuePair<int, string>(linkNum, "<< /Type /Annot /Subtype /Link /Rect " + sealLinkRect + " /Border [0 0 0] /F 4 " + pParent + " " + linkA + " >>"));
                }
                // The seal fonts are standard Type1 Helvetica faces, and the reserved slots and
                // footers reuse these object numbers.
                append.Add(new KeyValuePair<int, string>(fontNum, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
                append.Add(new KeyValuePair<int, string>(fontBoldNum, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
                append.Add(new KeyValuePair<int, string>(logoNum, logoImage));
                append.Add(new KeyValuePair<int, string>(logoMaskNum, logoMask));
            }

            // Selos reservados: campo com posição mas sem assinatura, com o número da ordem
            // desenhado no AP, em duas faixas quando a caixa é alta
            foreach (var pp in plans)
            {
                // rectStr is the full box. With a strip, the widget covers only the top part, and
                // the full box is kept under /S4UCaixa with the strip references in /S4UFaixa.
                string rectStr = "[" + R2(pp.X1) + " " + R2(pp.Y1) + " " + R2(pp.X2) + " " + R2(pp.Y2) + "]";
                if (!pp.HasStrip)
                {
                    // Single-part slot: a signature field with no /V, a tooltip from PendingFields
                    // and a placeholder appearance numbered K of N.
                    append.Add(new KeyValuePair<int, string>(pp.Num, "<< /Type /Annot /Subtype /Widget /FT /Sig /T (S4U_Pendente_" + pp.K + ") /TU (" + PendingFields.Tooltip(pp.K, pp.N) + ") /F 4 /Rect " + rectStr + " /P " + pp.Geo.Num + " " + pdf.GenOf(pp.Geo.Num) + " R /AP << /N " + pp.ApNum + " 0 R >> >>"));
                    append.Add(new KeyValuePair<int, string>(pp.ApNum, Seal.Appearance(pp.DW, pp.DH, pp.Geo.Rot, PendingFields.PlaceholderContent(pp.DW, pp.DH, pp.K, pp.N, 0), fontNum, fontBoldNum, logoNum)));
                }
                else
                {
                    string rectTop = Seal.MapBox(pp.Geo, pp.X1, pp.Y1, pp.DW, pp.DH, 0, pp.Split, pp.DW, pp.DH);
                    string rectBottom = Seal.MapBox(pp.Geo, pp.X1, pp.Y1, pp.DW, pp.DH, 0, 0, pp.DW, pp.Split);
                    string contentP = PendingFields.PlaceholderContent(pp.DW, pp.DH, pp.K, pp.N, pp.Split);
                    string parentP = "/P " + pp.Geo.Num + " " + pdf.GenOf(pp.Geo.Num) + " R";
                    append.Add(new KeyValuePair<int, string>(pp.Num, "<< /Type /Annot /Subtype /Widget /FT /Sig /T (S4U_Pendente_" + pp.K + ") /TU (" + PendingFields.Tooltip(pp.K, pp.N) + ") /F 4 /Rect " + rectTop + " " + parentP + " /AP << /N " + pp.ApNum + " 0 R >> /S4UFaixa [ " + pp.StripNum + " 0 R " + pp.LinkNum + " 0 R ] /S4UCaixa " + rectStr + " >>"));
                    append.Add(new KeyValuePair<int, string>(pp.ApNum, Seal.Appearance(pp.DW, pp.DH - pp.Split, pp.Geo.Rot, Seal.Shifted(contentP, pp.Split), fontNum, fontBoldNum, logoNum)));
                    append.Add(new KeyValuePair<int, string>(pp.StripApNum, Seal.Appearance(pp.DW, pp.Split, pp.Geo.Rot, contentP, fontNum, fontBoldNum, logoNum)));
                    append.Add(new KeyValuePair<int, string>(pp.StripNum, "<< /Type /Annot /Subtype /Stamp /NM (S4UPendFaixa) /F 196 /Rect " + rectBottom + " " + parentP + " /AP << /N " + pp.StripApNum + " 0 R >> >>"));
                    append.Add(new KeyValuePair<int, string>(pp.LinkNum, "<< /Type /Annot /Subtype /Link /Rect " + rectBottom + " /Border [0 0 0] /F 4 " + parentP + " /A << /S /URI /URI (https://galvenia.com.br/assinador?abrir=1) >> >>"));
                }
            }

            // Folha e rodapé: objetos novos, com o SHA-256 do arquivo de entrada como número de série
            if (sheetOn)
            {
                // The full SHA-256 of the input serves as the serial, and its first 8 digits are
                // passed as the short form.
                string serialHex;
                using (var sh = SHA256.Create()) serialHex = BitConverter.ToString(sh.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                Seal.LogoObjects(sheetLogoMaskNum, out string sheetLogoImage, out string sheetLogoMask);
                // origin is the seal's page clamped to the page count, or 0 when there is no seal.
                int origin = seal != null ? Math.Min(Math.Max(seal.Page, 1), pageCount) : 0;
                string sheetContent = SignatureSheet.Content(sheet, cert, holderName, now, serialHex, serialHex.Substring(0, 8), pageCount, origin);
                // The sheet page names the pages node as its parent, matching its new place at the
                // end of /Kids.
                append.Add(new KeyValuePair<int, string>(sheetPageNum, SignatureSheet.PageObject(pagesNum, pdf.GenOf(pagesNum), sheetFontNum, sheetFontBoldNum, sheetLogoNum, sheetContentNum)));
                append.Add(new KeyValuePair<int, string>(sheetContentNum, SignatureSheet.StreamObject(sheetContent)));
                append.Add(new KeyValuePair<int, string>(sheetFontNum, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
                append.Add(new KeyValuePair<int, string>(sheetFontBoldNum, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
                append.Add(new KeyValuePair<int, string>(sheetLogoNum, sheetLogoImage));
                append.Add(new KeyValuePair<int, string>(sheetLogoMaskNum, sheetLogoMask));
                if (footPages != null) // rodapé: mesmo número de série em cada página
                {
                    for (int i2 = 0; i2 < footPages.Count; i2++)
                    {
                        var pF = footPages[i2];
                        double r1, r2, r3, r4; PageFooter.Rect(pF, out r1, out r2, out r3, out r4);
                        // Footer numbering counts the sheet page too: page i2+1 of pageCount+1.
                        string fc = PageFooter.Content(PageFooter.BoxWidth(pF), PageFooter.BoxHeight, serialHex,
                                                      i2 + 1, pageCount + 1, sheet.Version, "Im2");
                        // The footer appearance uses the seal fonts and logo, which exist because
                        // footers are only planned when a seal page exists.
                        append.Add(new KeyValuePair<int, string>(footApNums[i2], Seal.Appearance(PageFooter.BoxWidth(pF), PageFooter.BoxHeight, pF.Rot, fc, fontNum, fontBoldNum, logoNum)));
                        append.Add(new KeyValuePair<int, string>(footNums[i2], "<< /Type /Annot /Subtype /Stamp /NM (S4UFooter) /F 196 /Rect [" + R2(r1) + " " + R2(r2) + " " + R2(r3) + " " + R2(r4) + "] /P " + pF.Num + " " + pdf.GenOf(pF.Num) + " R /Contents (Rodape GALVENIA) /AP << /N " + footApNums[i2] + " 0 R >> >>"));
                    }
                    sheet.FooterAdded = true;
                }
            }

            // Rewritten existing objects are written after all the new ones.
            append.AddRange(objs);

            var outMs = new MemoryStream();
            // The original bytes are copied untouched, and a newline separates them from the
            // update.
            outMs.Write(input, 0, input.Length);
            byte[] nl = { 0x0A }; outMs.Write(nl, 0, 1);
            var offsets = new Dictionary<int, long>();
            // Each offset is the position of that object's "N G obj" line, which is the value the
            // xref must carry. The generation number comes from pdf.GenOf.
            foreach (var o in append) { offsets[o.Key] = outMs.Position; byte[] body = PdfLex.Latin1.GetBytes(o.Key + " " + pdf.GenOf(o.Key) + " obj\n"), mid = PdfLex.Latin1.GetBytes(o.Value), tail = PdfLex.Latin1.GetBytes("\nendobj\n"); outMs.Write(body, 0, body.Length); outMs.Write(mid, 0, mid.Length); outMs.Write(tail, 0, tail.Length); }

            long xrefPos = outMs.Position;
            // No recuperado, os objetos do documento original também ganham entrada na xref nova
            var packed = new Dictionary<int, int[]>();
            // A recovered file has no chain for /Prev to point at, so every old object also gets
            // an entry: plain ones by offset, packed ones by their PackedObjects pair. Objects
            // rewritten in this update keep their new offsets.
            if (pdf.Recovered)
            {
                foreach (int k0 in pdf.ObjectNumbers())
                    if (!offsets.ContainsKey(k0)) offsets[k0] = pdf.OffsetOf(k0);
                foreach (var kv in pdf.PackedObjects())
                    if (!offsets.ContainsKey(kv.Key)) packed[kv.Key] = kv.Value;
            }
            var allNums = offsets.Keys.Concat(packed.Keys).OrderBy(k => k).ToList();
            // newSize is one past the highest number allocated, because n was post-incremented.
            int newSize = n;

            // Entradas do trailer de origem que seguem para a cadeia: /Root, /Info, /ID e /Prev
            var trBuf = new StringBuilder();
            trBuf.Append("/Root " + pdf.RootNum + " 0 R\n");
            if (pdf.InfoRef != null) trBuf.Append("/Info " + pdf.InfoRef + "\n");
            if (pdf.IdText != null) trBuf.Append("/ID " + pdf.IdText + "\n");
            // /Prev links to the previous xref only when the file was parsed normally.
            if (!pdf.Recovered) trBuf.Append("/Prev " + pdf.LastStartXref + "\n");

            // The classic table writes one single-entry subsection per object, with a 10-digit
            // offset and a 5-digit generation. A recovered file also gets the free head entry for
            // object 0.
            if (!pdf.LastIsXrefStream)
            {
                var xr = new StringBuilder("xref\n");
                if (pdf.Recovered) xr.Append("0 1\n0000000000 65535 f \n");
                foreach (int k in allNums) xr.Append(k + " 1\n" + offsets[k].ToString("0000000000") + " " + pdf.GenOf(k).ToString("00000") + " n \n");
                xr.Append("trailer\n<<\n/Size " + newSize + "\n" + trBuf + ">>\nstartxref\n" + xrefPos + "\n%%EOF\n");
                byte[] xb = PdfLex.Latin1.GetBytes(xr.ToString());
                outMs.Write(xb, 0, xb.Length);
            }
            else
            {
                // A origem usa xref-stream: a seção nova também é um objeto /XRef com /W [1 4 2]
                int xrefNum = n++; newSize = n;
                // The xref stream object takes the next number, which raises /Size by one, and it
                // lists itself at xrefPos.
                allNums.Add(xrefNum); offsets[xrefNum] = xrefPos;
                var xrData = new MemoryStream();
                var index = new StringBuilder();
                foreach (int k in allNums)
                {
                    index.Append(k).Append(" 1 ");
                    bool isPacked = packed.TryGetValue(k, out int[] pk);
                    long off = isPacked ? pk[0] : offsets[k];
                    int gen = isPacked ? pk[1] : k == xrefNum ? 0 : pdf.GenOf(k);
                    // Each row is 7 bytes, matching /W [1 4 2]: type, a 4-byte big-endian offset,
                    // then a 2-byte generation. Example: offset 70000 is 0x00011170, giving bytes
                    // 00 01 11 70. Packed rows use type 2 and carry the two PackedObjects values
                    // in these fields.
                    byte[] row = { (byte)(isPacked ? 2 : 1), (byte)(off >> 24), (byte)(off >> 16), (byte)(off >> 8), (byte)off, (byte)(gen >> 8), (byte)gen };
                    xrData.Write(row, 0, row.Length);
                }
                byte[] xrBytes = xrData.ToArray();
                // The stream is written uncompressed, so /Length is the row count times 7, and the
                // trailer entries go inside the stream dictionary.
                string head = xrefNum + " 0 obj\n<< /Type /XRef /Size " + newSize + " /W [1 4 2] /Index [" + index.ToString().Trim() + "]\n"
                    + trBuf + "/Length " + xrBytes.Length + " >>\nstream\n";
                byte[] headB = PdfLex.Latin1.GetBytes(head);
                byte[] tailB = PdfLex.Latin1.GetBytes("\nendstream\nendobj\nstartxref\n" + xrefPos + "\n%%EOF\n");
                outMs.Write(headB, 0, headB.Length);
                outMs.Write(xrBytes, 0, xrBytes.Length);
                outMs.Write(tailB, 0, tailB.Length);
            }

            byte[] outPdf = outMs.ToArray();
            int from = input.Length;
            // Searches start past the original bytes so markers from earlier signatures are not
            // matched. The first hit is the new signature dictionary.
            int cz = IndexOf(outPdf, "/Contents <", from);
            if (cz < 0) throw new PdfException("Marcador /Contents não encontrado.");
            // beginC is the '<' of the hex string and endC is just past its '>'. Example:
            // '/Contents <' at 1000 gives beginC 1010 and endC 1010+1+24576+1 = 25588.
            int beginC = cz + "/Contents ".Length; int endC = beginC + 1 + ContentsBytes * 2 + 1;
            int brAt = IndexOf(outPdf, "/ByteRange [0 0000000000", from);
            if (brAt < 0) throw new PdfException("Marcador /ByteRange não encontrado.");
            // The three lengths use 10 digits like the placeholder, so the overwrite has the same
            // length. The ranges are [0, beginC) and [endC, end of file).
            string br = "/ByteRange [0 " + beginC.ToString("0000000000") + " " + endC.ToString("0000000000") + " " + (outPdf.Length - endC).ToString("0000000000") + "]";
            byte[] brB = PdfLex.Latin1.GetBytes(br); Buffer.BlockCopy(brB, 0, outPdf, brAt, brB.Length);

            byte[] digest;
            using (var hsh = SHA256.Create())
            {
                // Only these two ranges are hashed, which covers everything except the hex string
                // and its brackets. After this point, no step may change those bytes.
                hsh.TransformBlock(outPdf, 0, beginC, null, 0);
                hsh.TransformFinalBlock(outPdf, endC, outPdf.Length - endC);
                digest = hsh.Hash;
            }

            // Only RSA keys are supported. A certificate without an RSA private key is refused.
            RSA rsaKey = cert.GetRSAPrivateKey();
            if (rsaKey == null) throw new PdfException("A chave deste certificado não pode ser usada para assinar.");
            byte[] cms;
            using (rsaKey) cms = Cades.Build(digest, cert, chainDer, rsaKey, now);
            if (cms.Length > ContentsBytes) throw new PdfException("A assinatura ficou maior que o espaço reservado no PDF.");
            byte[] hex = Encoding.ASCII.GetBytes(BitConverter.ToString(cms).Replace("-", ""));
            // The hex is uppercase and written right after the '<'. Any unused room stays as
            // zeros.
            Buffer.BlockCopy(hex, 0, outPdf, beginC + 1, hex.Length);

            // Re-parses the signed output and checks that it resolves to the same catalog number.
            var check = new PdfFile(outPdf); if (check.RootNum != pdf.RootNum) throw new PdfException("A assinatura não ficou válida dentro do PDF.");
            return outPdf;
        }

        /// <summary>
        /// Scans byte by byte for an ASCII marker from a start index and returns -1 when it is
        /// absent.
        /// </summary>
        static int IndexOf(byte[] b, string w, int from)
        {
            for (int i = from; i + w.Length <= b.Length; i++) if (PdfLex.StartsWith(b, i, w)) return i;
            return -1;
        }
    }
}
