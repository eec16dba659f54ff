/*
 * Works out page geometry in a PDF and builds the appearance of a visible signature seal.
 * ListPages walks the page tree and gives each page its box and rotation. RectFor turns a
 * user-drawn fraction of the displayed page into unrotated page coordinates plus the on-screen
 * size, which MapBox and LinkRect then use to place areas inside the seal. Content lays out the
 * seal's text and logo on a fixed 200 × 54 reference box. Appearance, LogoObjects and Zlib wrap
 * the content and the logo into PDF object text whose resource names must match the ones Content
 * draws with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelroTor
{
    // Where the user placed the seal — fractions of the chosen page,
    // with y measured from the TOP of the page, like on screen.
    internal sealed class SealPlace
    {
        /// <summary>
        /// Zero-based or one-based is decided by the caller; here it is only carried along with the
        /// four fractions.
        /// </summary>
        public int Page;
        /// <summary>
        /// Each fraction is expected in 0..1; RectFor clamps values outside that range and accepts
        /// the two corners in either order.
        /// </summary>
        public double U0, V0, U1, V1;
    }

    internal sealed class PageGeo
    {
        /// <summary>
        /// Object number of the page dictionary.
        /// </summary>
        public int Num;
        public double X0, Y0, X1, Y1;                      // CropBox, else MediaBox
        public int Rot;                                    // Rotate flag, 0/90/180/270

        public double W { get { return X1 - X0; } }
        public double H { get { return Y1 - Y0; } }

        // Size as the page is SHOWN on screen (swapped when Rotate is 90/270).
        public double DispW { get { return (Rot == 90 || Rot == 270) ? H : W; } }
        public double DispH { get { return (Rot == 90 || Rot == 270) ? W : H; } }
    }

    // The seal drawn on the page. Its fields are laid out on a fixed
    // DefaultW × DefaultH reference box, which is scaled to fit the
    // rectangle the seal is placed in and turned with the page's rotation.
    internal static class Seal
    {
        /// <summary>
        /// The seal reference box in its own units; every layout number in Content, such as the
        /// right edge at 194, is measured inside it.
        /// </summary>
        public const double DefaultW = 200, DefaultH = 54;

        private const int RW = 200, RH = 54;

        private static string Num(double n)
        {
            // Rounds to two decimals and prints with a dot, so 12.3456 becomes "12.35" whatever
            // the machine culture is.
            return (Math.Round(n * 100) / 100).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A value written as an indirect reference is replaced by the text of the object it points
        /// to; anything else is just trimmed. Null passes through as null.
        /// </summary>
        private static string Resolve(PdfFile pdf, string v)
        {
            if (v == null) return null;
            int n, g;
            if (PdfLex.RefNumber(v, out n, out g)) return pdf.GetObjText(n).Trim();
            return v.Trim();
        }

        /// <summary>
        /// Drops brackets and splits on whitespace, so "[0 0 612 792]" gives four doubles. One
        /// token that does not parse makes the whole result null.
        /// </summary>
        private static double[] Nums(string arr)
        {
            if (arr == null) return null;
            string[] parts = arr.Replace("[", " ").Replace("]", " ")
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            double[] o = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // Parses the value into o[i] directly through the out argument.
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out o[i])) return null;
            }
            return o;
        }

        private static string Get(byte[] b, List<DictEntry> d, string key)
        {
            DictEntry e;
            if (!PdfLex.Find(d, key, out e)) return null;
            // Returns the raw value bytes as text, which may still be an indirect reference for
            // Resolve to follow.
            return PdfLex.Latin1.GetString(b, e.ValueStart, e.ValueEnd - e.ValueStart);
        }

        // Page tree — MediaBox, CropBox and Rotate are inherited down the tree.
        private static void Walk(PdfFile pdf, int num, string mb, string cb, string rot,
            List<PageGeo> list, int depth, HashSet<int> seen)
        {
            // Stops past depth 40 or at an object already visited, so a cyclic or very deep Kids
            // chain cannot loop forever.
            if (depth > 40 || !seen.Add(num)) return;
            string body = pdf.GetObjText(num);
            byte[] b = PdfLex.Latin1.GetBytes(body);
            int i = PdfLex.SkipWs(b, 0);
            List<DictEntry> d = PdfLex.ParseDict(b, i);

            // A node's own entry wins; otherwise the value inherited from its parent is passed
            // down, which is how inheritance is kept.
            string mbox = Get(b, d, "MediaBox") ?? mb;
            string cbox = Get(b, d, "CropBox") ?? cb;
            string ro = Get(b, d, "Rotate") ?? rot;
            string kids = Get(b, d, "Kids");

            if (kids == null)
            {
                // CropBox is preferred, then MediaBox, then 612 × 792 when neither gives four
                // numbers.
                double[] box = Nums(Resolve(pdf, cbox ?? mbox));
                double[] mediabox = Nums(Resolve(pdf, mbox));
                if (box == null || box.Length < 4) box = mediabox;
                if (box == null || box.Length < 4) box = new[] { 0.0, 0.0, 612.0, 792.0 };
                var g = new PageGeo
                {
                    Num = num,
                    X0 = Math.Min(box[0], box[2]), Y0 = Math.Min(box[1], box[3]),
                    X1 = Math.Max(box[0], box[2]), Y1 = Math.Max(box[1], box[3])
                };
                double[] rr = Nums(Resolve(pdf, ro));
                int r = rr != null && rr.Length > 0 ? (int)rr[0] : 0;
                // Normalises negative angles: -90 gives ((-90 % 360) + 360) % 360 = 270. An angle
                // that is not a multiple of 90 is treated as 0.
                r = ((r % 360) + 360) % 360;
                g.Rot = (r % 90 == 0) ? r : 0;
                list.Add(g);
                return;
            }

            string arr = Resolve(pdf, kids);
            byte[] ab = PdfLex.Latin1.GetBytes(arr);
            // Each array element is a start/end span in ab; tokens that are not references are
            // skipped.
            foreach (int[] s in PdfLex.ParseArray(ab, PdfLex.SkipWs(ab, 0)))
            {
                int kn, gg;
                string tok = PdfLex.Latin1.GetString(ab, s[0], s[1] - s[0]);
                if (PdfLex.RefNumber(tok, out kn, out gg))
                    Walk(pdf, kn, mbox, cbox, ro, list, depth + 1, seen);
            }
        }

        public static List<PageGeo> ListPages(PdfFile pdf)
        {
            string rootBody = pdf.GetObjText(pdf.RootNum);
            byte[] rb = PdfLex.Latin1.GetBytes(rootBody);
            List<DictEntry> rd = PdfLex.ParseDict(rb, PdfLex.SkipWs(rb, 0));
            string pagesRef = Get(rb, rd, "Pages");
            int n, g;
            if (pagesRef == null || !PdfLex.RefNumber(pagesRef, out n, out g))
                throw new PdfException("PDF sem árvore de páginas.");
            List<PageGeo> list = new List<PageGeo>();
            // Pages are added in depth-first Kids order, which is the order the list is returned
            // in.
            Walk(pdf, n, null, null, null, list, 0, new HashSet<int>());
            if (list.Count == 0) throw new PdfException("PDF sem páginas.");
            return list;
        }

        // Where a seal placed over a FRACTION of the rendered page lands in
        // the page's unrotated coordinate system. The fraction is relative to
        // DispW × DispH — the page as shown on screen.
        public static void RectFor(PageGeo g, SealPlace s,
            out double x1, out double y1, out double x2, out double y2,
            out double dispW, out double dispH)
        {
            // Sorts each corner pair and clamps it to 0..1, so a drag in any direction or past the
            // page edge gives a valid rectangle.
            double u0 = Math.Min(s.U0, s.U1), u1 = Math.Max(s.U0, s.U1);
            double v0 = Math.Min(s.V0, s.V1), v1 = Math.Max(s.V0, s.V1);
            u0 = Math.Max(0, u0); v0 = Math.Max(0, v0);
            u1 = Math.Min(1, u1); v1 = Math.Min(1, v1);

            double pw = g.W, ph = g.H;      // unrotated page space
            double[] cx = new double[2], cy = new double[2];
            double[][] pts = new[] { new[] { u0, v0 }, new[] { u1, v1 } };
            for (int i = 0; i < 2; i++)
            {
                double a = pts[i][0], b = pts[i][1];   // displayed fraction, y from top
                double x, yy;
                // Maps a displayed point, y from the top, to unrotated page space, y from the
                // bottom. With W 612 and H 792, point (0.25, 0.5) gives (153, 396) at Rot 0 and
                // (306, 198) at Rot 90.
                switch (g.Rot)
                {
                    case 90: x = b * pw; yy = a * ph; break;
                    case 180: x = (1 - a) * pw; yy = b * ph; break;
                    case 270: x = (1 - b) * pw; yy = (1 - a) * ph; break;
                    default: x = a * pw; yy = (1 - b) * ph; break;
                }
                cx[i] = x; cy[i] = yy;
            }
            x1 = g.X0 + Math.Min(cx[0], cx[1]);
            x2 = g.X0 + Math.Max(cx[0], cx[1]);
            y1 = g.Y0 + Math.Min(cy[0], cy[1]);
            y2 = g.Y0 + Math.Max(cy[0], cy[1]);
            // Width and height of the selection as seen on screen, in page units; these are what
            // the seal is laid out in.
            dispW = (u1 - u0) * g.DispW;
            dispH = (v1 - v0) * g.DispH;
        }

        // Maps a rectangle given in seal space to page space, as [x0 y0 x1 y1].
        public static string MapBox(PageGeo geo, double rx1, double ry1,
            double dispW, double dispH, double u0, double v0, double u1, double v1)
        {
            // The four corners of the rectangle in the displayed seal space, with origin at the
            // seal's lower left.
            double[][] c = new[] { new[] { u0, v0 }, new[] { u1, v0 }, new[] { u1, v1 }, new[] { u0, v1 } };
            double minX = double.MaxValue, minY = double.MaxValue,
                   maxX = double.MinValue, maxY = double.MinValue;
            foreach (double[] p in c)
            {
                double x, y;
                // Each corner is turned with the page rotation and offset from rx1, ry1; the
                // bounding box of the four turned corners is returned. At Rot 0 the result is
                // simply rx1 + u0, ry1 + v0, rx1 + u1, ry1 + v1.
                switch (geo.Rot)
                {
                    case 90: x = rx1 + dispH - p[1]; y = ry1 + p[0]; break;
                    case 180: x = rx1 + dispW - p[0]; y = ry1 + dispH - p[1]; break;
                    case 270: x = rx1 + p[1]; y = ry1 + dispW - p[0]; break;
                    default: x = rx1 + p[0]; y = ry1 + p[1]; break;
                }
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            return "[" + Num(minX) + " " + Num(minY) + " " + Num(maxX) + " " + Num(maxY) + "]";
        }

        // Link area in page space: the verification address.
        public static string LinkRect(PageGeo geo, double rx1, double ry1,
            double rx2, double ry2, double dispW, double dispH)
        {
            // Same fit-and-centre as Content, so the link matches the drawn text. For dispW 400
            // and dispH 54, s = 1, ox = 100 and oy = 0, giving the area 104..190 by 2..11 before
            // mapping.
            double s = Math.Min(dispW / DefaultW, dispH / DefaultH);
            double ox = (dispW - DefaultW * s) / 2, oy = (dispH - DefaultH * s) / 2;
            return MapBox(geo, rx1, ry1, dispW, dispH,
                ox + 4 * s, oy + 2 * s, ox + 90 * s, oy + 11 * s);
        }

        // Appearance stream matching the rotation of the page it sits on.
        public static string MatrixFor(int rot)
        {
            // Turns the form XObject with the page so the seal reads upright on screen. Rot 0
            // returns an empty string, leaving the default identity matrix; the trailing space
            // separates it from /Resources.
            switch (rot)
            {
                case 90: return "/Matrix [0 1 -1 0 0 0] ";
                case 180: return "/Matrix [-1 0 0 -1 0 0] ";
                case 270: return "/Matrix [0 -1 1 0 0 0] ";
                default: return "";
            }
        }

        public sealed class NameLayout
        {
            /// <summary>
            /// Font size for the holder's name, between NameMin and NameMax.
            /// </summary>
            public double NameSize;
            public bool DocBesideName;
            public bool DocOnTop;
            /// <summary>
            /// DocX and DocY are in the reference box's units and only count when one of the two
            /// flags is set.
            /// </summary>
            public double DocX;
            public double DocY;
            public double DocWidth;
        }

        /// <summary>
        /// Glyph widths in thousandths of the font size for characters from space up to 'z',
        /// indexed by code minus 32.
        /// </summary>
        private static readonly int[] BoldW = {
             278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
             556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
             975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
             667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
             333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
             611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500 };

        private static string Esc(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c0 in s)
            {
                // Characters above 255 become '?'; parentheses and backslashes get a backslash so
                // the text stays a valid PDF literal string.
                char c = (c0 > 255) ? '?' : c0;        // WinAnsiEncoding only
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        // Cuts s to the characters that fit in room at an average width of em.
        private static string Fit(string s, double size, double room, double em)
        {
            // Allows room / (size × em) characters; Fit(stamp, 6, 188, 0.5) keeps at most
            // floor(188 / 3) = 62.
            int max = Math.Max(0, (int)Math.Floor(room / (size * em)));
            return s.Length <= max ? s : s.Substring(0, max);
        }
        private static string StripAccents(string s)
        {
            // Decomposes accented letters and drops the combining marks, so an accented capital is
            // measured as its base letter.
            string f = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (char c in f)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            return sb.ToString();
        }
        private static double RegularWidth(string text)
        {
            double w = 0;
            // Approximate widths in thousandths of the font size for the characters a document
            // number is expected to hold; anything else counts as 600.
            foreach (char c in text)
                if (c >= '0' && c <= '9') w += 556;
                else if (c == '.' || c == '/' || c == ' ') w += 278;
                else if (c == '-') w += 333;
                else if (c == 'C' || c == 'N') w += 722;
                else if (c == 'P') w += 667;
                else if (c == 'F') w += 611;
                else if (c == 'J') w += 500;
                else w += 600;
            return w;
        }
        public static double BoldWidth(string text)
        {
            double w = 0;
            string t = StripAccents(text);
            foreach (char ch in t)
            {
                // Characters outside the table, after accents are stripped, count as 600.
                w += (ch >= 32 && ch < 32 + BoldW.Length) ? BoldW[ch - 32] : 600;
            }
            return w;
        }
        public static NameLayout LayoutName(string holder, string doc)
        {
            var l = new NameLayout();
            // Same cleanup and upper-casing that Content applies before drawing, so the measured
            // text and the drawn text agree.
            string name = holder.Replace("  ", " ").Trim().ToUpper(
                new CultureInfo("pt-BR"));
            // 200 - 6 - 6 = 188 units.
            const double area = DefaultW - TextLeft - TextLeft;              // text area inside the seal
            // Width of the name per unit of font size; Max(1, …) keeps an empty name from dividing
            // by zero and then gives the largest size.
            double em = Math.Max(1, BoldWidth(name)) / 1000.0;
            // The size that makes the name fill the area, clamped to 6..9.5: a name of width 10000
            // gives 188 / 10 = 18.8, used as 9.5.
            double fi = Math.Max(NameMin, Math.Min(NameMax, area / em));
            l.NameSize = fi;
            if (string.IsNullOrEmpty(doc)) return l;

            double docW = RegularWidth(doc) / 1000.0 * DocSize;
            l.DocWidth = docW;
            double room = area - docW - DocGap;
            // The name shrinks to leave room for the number beside it; only if it can stay at
            // least 6 does the number share its line.
            double fim = Math.Min(NameMax, room / em);
            if (fim >= NameMin)
            {
                l.NameSize = fim;
                l.DocBesideName = true;
                l.DocX = TextLeft + em * fim + DocGap;
                // 30 is the baseline of the name line in Content.
                l.DocY = 30;
            }
            else
            {
                // Width of the top status line at size 6; the number goes to its right, ending at
                // x = 194, only if both fit in the area. When this also fails, neither flag is set
                // and the number is not drawn.
                double statusW = BoldWidth("ASSINADO DIGITALMENTE - ICP-BRASIL") / 1000.0 * 6;
                if (statusW + DocGap + docW <= area)
                {
                    l.DocOnTop = true;
                    l.DocX = 194 - docW;
                    l.DocY = 43;
                }
            }
            return l;
        }

        public static double SplitV(double dispW, double dispH)
        {
            // Offset of the bottom of the centred reference box plus the scaled StripH. For dispW
            // 200 and dispH 108, s = 1 and the result is 27 + 16 = 43.
            double s = Math.Min(dispW / DefaultW, dispH / DefaultH);
            return (dispH - DefaultH * s) / 2 + StripH * s;
        }
        public const double StripH = 16;
        public const double NameMax = 9.5, NameMin = 6;
        public const double DocSize = 6, DocGap = 6;

        public static string Shifted(string content, double dy)
        {
            // Wraps the content in q/Q and moves it down by dy, leaving the graphics state outside
            // unchanged.
            return "q 1 0 0 1 0 " + Num(-dy) + " cm\n" + content + "Q\n";
        }
        public const double TextLeft = 6;

        public const string VerifyUrl = "https://galvenia.example/verificar";

        // Content stream for a w × h seal: a frame plus the seal itself.
        // The seal is always DefaultW × DefaultH, scaled to fit.
        public static string Content(double w, double h, string holder, string doc,
            string whenText, string docId)
        {
            // One scale for both axes keeps the seal's proportions; the box is then centred in the
            // leftover space.
            double s = Math.Min(w / DefaultW, h / DefaultH);     // seal scale
            double pad = TextLeft;                              // 6
            // The logo keeps a 3.75 : 1 shape, 40 × about 10.67 units.
            double logoW = 40, logoH = logoW / 3.75;

            // The document number goes beside the name when both fit,
            // otherwise at the top right when there is room for it.
            NameLayout lay = LayoutName(holder, doc);
            double textW = 194 - pad;
            double fs = lay.NameSize;
            string stamp = "Assinador GALVENIA - " + whenText;
            string claim1 = "A conformidade com a assinatura pode ser verificada em:";
            string claim2 = VerifyUrl;
            // Each entry is text, font resource, size, baseline y and fill colour. All lines start
            // at x = pad.
            string[][] lines = new[]
            {
                new[] { Fit("ASSINADO DIGITALMENTE - ICP-BRASIL", 6, 194 - pad, 0.62),
                        "F2", "6", Num(43), "0.1 0.3 0.7" },
                new[] { FitBold(holder.Replace("  ", " ").Trim().ToUpper(new CultureInfo("pt-BR")), fs, textW),
                        "F2", Num(fs), Num(30), "0.02 0.05 0.15" },
                new[] { Fit(stamp, 6, 194 - pad, 0.5), "F1", "6", Num(19.5), "0.3 0.3 0.4" },
                new[] { Fit(claim1, 5, DefaultW - pad - 6 - logoW - 4, 0.5), "F1", "5", Num(11.5), "0.45 0.45 0.55" },
                new[] { Fit(claim2, 5, DefaultW - pad - 6 - logoW - 4, 0.5), "F1", "5", Num(4.5), "0.1 0.3 0.7" },
            };
            var sb = new System.Text.StringBuilder();
            // Frame in the unscaled w × h space, inset by half a unit so the 1-unit stroke stays
            // inside the BBox.
            sb.Append("q 1 1 1 rg 0.1 0.3 0.7 RG 1 w 0.5 0.5 " + Num(w - 1) + " " + Num(h - 1) + " re B Q\n");
            // Everything after this point is drawn in reference-box units; the Q at the end closes
            // this q.
            sb.Append("q " + Num(s) + " 0 0 " + Num(s) + " " + Num((w - DefaultW * s)/2) + " " + Num((h - DefaultH*s)/2) + " cm\n");
            sb.Append("q " + Num(logoW) + " 0 0 " + Num(logoH) + " " + Num(194 - logoW) + " 5 cm /Im2 Do Q\n");
            foreach (string[] ln in lines)
                sb.Append("BT " + ln[4] + " rg /" + ln[1] + " " + ln[2] + " Tf " + Num(pad) + " " + ln[3] + " Td (" + Esc(ln[0]) + ") Tj ET\n");
            // The document number is drawn only where LayoutName found room for it.
            if (lay.DocBesideName || lay.DocOnTop)
                if (!string.IsNullOrEmpty(doc))
                    sb.Append("BT 0.3 0.3 0.4 rg /F1 " + Num(DocSize) + " Tf " + Num(lay.DocX) + " " + Num(lay.DocY) + " Td (" + Esc(doc) + ") Tj ET\n");
            sb.Append("Q\n");
            return sb.ToString();
        }

        // Cuts s until it fits room at the given bold font size.
        private static string FitBold(string s, double size, double room)
        {
            // Drops characters from the end until the measured width fits, always keeping at least
            // one.
            while (s.Length > 1 && BoldWidth(s) / 1000.0 * size > room)
                s = s.Substring(0, s.Length - 1);
            return s;
        }

        private static byte[] Zlib(byte[] raw)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                // RFC 1950 header: deflate, 32K window — what every PDF reader expects.
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                // leaveOpen is true so ms survives disposing df; the dispose flushes the last
                // compressed block before the checksum is appended.
                using (var df = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                    df.Write(raw, 0, raw.Length);
                // Adler-32 is kept modulo 65521; for empty input c = 1 and d = 0, giving
                // 0x00000001, written big-endian below.
                uint c = 1, d = 0;                              // Adler-32 of the RAW data
                foreach (byte x in raw) { c = (c + x) % 65521; d = (d + c) % 65521; }
                uint adler = (d << 16) | c;
                ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16));
                ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Latin-1 maps each byte to one char, so binary stream data survives being held in a
        /// string.
        /// </summary>
        private static string Latin(byte[] b) { return PdfLex.Latin1.GetString(b); }

        // Image dictionaries for the logo and its alpha mask. The verification
        // URL is real PDF text, so it can be selected and copied.
        public static void LogoObjects(int maskNum,
            out string image, out string mask)
        {
            byte[] rgb, alp;
            int lw, lh;
            using (System.IO.Stream str = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PelroTor.stamp-logo.png"))
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(str))
            {
                lw = bmp.Width; lh = bmp.Height;
                rgb = new byte[lw * lh * 3]; alp = new byte[lw * lh];
                // Pixels are read row by row from the top, which is the sample order the image
                // dictionaries declare; colour and alpha are split into separate planes.
                for (int y = 0; y < lh; y++)
                    for (int x = 0; x < lw; x++)
                    {
                        System.Drawing.Color p = bmp.GetPixel(x, y);
                        int o = (y * lw + x);
                        rgb[o * 3] = p.R; rgb[o * 3 + 1] = p.G; rgb[o * 3 + 2] = p.B;
                        alp[o] = p.A;
                    }
            }
            byte[] z = Zlib(rgb), za = Zlib(alp);
            // The image points to the mask through /SMask, so the caller must write the mask under
            // maskNum.
            image = "<< /Type /XObject /Subtype /Image /Width " + lw + " /Height " + lh +
                " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode " +
                "/SMask " + maskNum + " 0 R /Length " + z.Length + " >>\nstream\n" + Latin(z) + "\nendstream";
            mask = "<< /Type /XObject /Subtype /Image /Width " + lw + " /Height " + lh +
                " /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode " +
                "/Length " + za.Length + " >>\nstream\n" + Latin(za) + "\nendstream";
        }

        public static string Appearance(double w, double h, int rot, string content,
            int fontNum, int fontBoldNum, int logoNum)
        {
            // /F1, /F2 and /Im2 must match the names used in Content. /Length counts Latin-1
            // bytes, the same encoding used to hold the data.
            return "<< /Type /XObject /Subtype /Form /BBox [0 0 " + Num(w) + " " + Num(h) + "] " +
                MatrixFor(rot) + "/Resources << /Font << /F1 " + fontNum + " 0 R /F2 " + fontBoldNum +
                " 0 R >> /XObject << /Im2 " + logoNum + " 0 R >> >> /Length " + PdfLex.Latin1.GetByteCount(content) +
                " >>\nstream\n" + content + "\nendstream";
        }

        // Date/time in Brasília time, with the zone named.
        public static string WhenText(DateTime utcNow)
        {
            // Applies a fixed -3 hour offset to the given UTC time before formatting it as
            // day/month/year and 24-hour time.
            return utcNow.AddHours(-3).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
                + " (Brasília)";
        }
    }
}
