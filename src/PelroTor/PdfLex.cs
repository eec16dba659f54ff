/*
 * Byte-level lexing helpers for PDF syntax that work with positions in a byte array instead of
 * building object trees. SkipValue finds where any value ends, and ParseDict and ParseArray rely
 * on it to return key names with value ranges or element ranges. Callers then read the actual
 * values with ReadLong, RefNumber or Latin1 text. Inflate and Unpredict decode FlateDecode stream
 * data and PNG-predicted rows.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;

namespace PelroTor {
    internal static class PdfLex {
        /// <summary>
        /// Code page 28591 is ISO-8859-1, a one-to-one byte-to-char mapping used for all token
        /// text.
        /// </summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>
        /// The six PDF whitespace bytes: NUL, tab, LF, form feed, CR and space.
        /// </summary>
        public static bool IsWs(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
        public static bool IsDelim(byte c) {
            return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
        }
        /// <summary>
        /// A comment from '%' to the end of the line also counts as whitespace.
        /// </summary>
        public static int SkipWs(byte[] b, int p) {
            while (p < b.Length) {
                if (IsWs(b[p])) { p++; continue; }
                if (b[p] == '%') { while (p < b.Length && b[p] != 10 && b[p] != 13) p++; continue; }
                break;
            }
            return p;
        }
        private static int TokenEnd(byte[] b, int p) {
            while (p < b.Length && !IsWs(b[p]) && !IsDelim(b[p])) p++;
            return p;
        }
        private static bool IsDigits(byte[] b, int s, int e) {
            if (e <= s) return false;
            for (int i = s; i < e; i++) if (b[i] < '0' || b[i] > '9') return false;
            return true;
        }
        // Pula um valor PDF inteiro e retorna a posição logo após ele.
        public static int SkipValue(byte[] b, int p) {
            if (p >= b.Length) throw new PdfException("PDF truncado.");
            byte c = b[p];
            // A dictionary is skipped value by value, recursively, until ">>"; a single '<' starts
            // a hex string that ends at the next '>'.
            if (c == '<') {
                if (p + 1 < b.Length && b[p + 1] == '<') {
                    p += 2;
                    while (true) {
                        p = SkipWs(b, p);
                        if (p + 1 >= b.Length) throw new PdfException("Dicionário PDF sem fim.");
                        if (b[p] == '>' && b[p + 1] == '>') return p + 2;
                        p = SkipValue(b, p);
                    }
                }
                int e = p + 1;
                while (e < b.Length && b[e] != '>') e++;
                return e + 1;
            }
            if (c == '[') {
                p++;
                while (true) {
                    p = SkipWs(b, p);
                    if (p >= b.Length) throw new PdfException("Vetor PDF sem fim.");
                    if (b[p] == ']') return p + 1;
                    p = SkipValue(b, p);
                }
            }
            if (c == '(') {
                // depth counts nested parentheses, and the opening '(' brings it to 1; a backslash
                // skips the escaped byte, so "\)" does not close the string.
                int depth = 0;
                while (p < b.Length) {
                    if (b[p] == '\\') { p += 2; continue; }
                    if (b[p] == '(') depth++;
                    else if (b[p] == ')') { depth--; if (depth == 0) return p + 1; }
                    p++;
                }
                throw new PdfException("Texto PDF sem fim.");
            }
            if (c == '/') return TokenEnd(b, p + 1);
            int te = TokenEnd(b, p);
            // A lone delimiter such as ')' or '>' advances one byte so callers still make
            // progress.
            if (te == p) return p + 1;
            // Looks ahead for an indirect reference: "12 0 R" is skipped as one value, while "12 0
            // obj" or "12 5" returns right after "12".
            if (IsDigits(b, p, te)) {
                int q = SkipWs(b, te);
                int q2 = TokenEnd(b, q);
                if (IsDigits(b, q, q2)) {
                    int r = SkipWs(b, q2);
                    if (r < b.Length && b[r] == 'R' && (r + 1 >= b.Length || IsWs(b[r + 1]) || IsDelim(b[r + 1]))) return r + 1;
                }
            }
            return te;
        }
        public static List<DictEntry> ParseDict(byte[] b, int s) {
            // Records each key's text and value byte range without interpreting values; duplicate
            // keys are kept, and Find returns the first.
            if (s + 1 >= b.Length || b[s] != '<' || b[s + 1] != '<') throw new PdfException("Esperava um dicionário PDF.");
            List<DictEntry> list = new List<DictEntry>();
            int p = s + 2;
            while (true) {
                p = SkipWs(b, p);
                if (p + 1 >= b.Length) throw new PdfException("Dicionário PDF sem fim.");
                if (b[p] == '>' && b[p + 1] == '>') break;
                if (b[p] != '/') throw new PdfException("Chave inválida no dicionário PDF.");
                int e = TokenEnd(b, p + 1);
                string key = Latin1.GetString(b, p + 1, e - p - 1);
                int vs = SkipWs(b, e);
                int ve = SkipValue(b, vs);
                list.Add(new DictEntry { Key = key, ValueStart = vs, ValueEnd = ve });
                p = ve;
            }
            return list;
        }
        public static List<int[]> ParseArray(byte[] b, int s) {
            List<int[]> list = new List<int[]>();
            // s must point at '['; each element is returned as {start, end}.
            int p = s + 1;
            while (true) {
                p = SkipWs(b, p);
                if (p >= b.Length) throw new PdfException("Vetor PDF sem fim.");
                if (b[p] == ']') break;
                int e = SkipValue(b, p);
                list.Add(new[] { p, e });
                p = e;
            }
            return list;
        }
        public static bool Find(List<DictEntry> d, string key, out DictEntry found) {
            foreach (DictEntry e in d) if (e.Key == key) { found = e; return true; }
            found = default(DictEntry); return false;
        }
        public static long ReadLong(byte[] b, ref int p) {
            // Accepts only unsigned digit runs: a leading sign throws, a decimal stops at the
            // point, and p is left just past the digits.
            p = SkipWs(b, p);
            int s = p;
            while (p < b.Length && b[p] >= '0' && b[p] <= '9') p++;
            if (p == s) throw new PdfException("Número esperado no PDF.");
            return long.Parse(Latin1.GetString(b, s, p - s));
        }
        public static bool StartsWith(byte[] b, int p, string w) {
            if (p + w.Length > b.Length) return false;
            for (int i = 0; i < w.Length; i++) if (b[p + i] != (byte)w[i]) return false;
            return true;
        }
        public static int LastIndexOf(byte[] b, string w) {
            // Searches backwards, so the last occurrence is returned.
            for (int p = b.Length - w.Length; p >= 0; p--) if (StartsWith(b, p, w)) return p;
            return -1;
        }
        public static bool RefNumber(string v, out int num, out int gen) {
            // Example: "5 0 R" gives 5 and 0, while "5 0 obj" and "[5 0 R]" return false.
            num = 0; gen = 0;
            string[] parts = v.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || parts[2] != "R") return false;
            return int.TryParse(parts[0], out num) && int.TryParse(parts[1], out gen);
        }
        public static byte[] Inflate(byte[] data, int start, int len) {
            // FlateDecode: zlib
            using (System.IO.MemoryStream src = new System.IO.MemoryStream(data, start + 2, len - 2))
            using (DeflateStream ds = new DeflateStream(src, CompressionMode.Decompress)) {
                using (System.IO.MemoryStream dst = new System.IO.MemoryStream()) { ds.CopyTo(dst); return dst.ToArray(); }
            }
        }
        public static byte[] Unpredict(byte[] d, int columns, int predictor) {
            if (predictor < 10) return d;
            // Each row is one filter-type byte plus columns bytes; the previous row starts as
            // zeros, and a trailing partial row is dropped.
            int rowLen = columns + 1;
            int rows = d.Length / rowLen;
            byte[] output = new byte[rows * columns];
            byte[] prev = new byte[columns];
            byte[] cur = new byte[columns];
            for (int r = 0; r < rows; r++) {
                int ft = d[r * rowLen];
                for (int c = 0; c < columns; c++) {
                    int x = d[r * rowLen + 1 + c];
                    // Left is the preceding byte in the same row.
                    int left = c > 0 ? cur[c - 1] : 0;
                    int up = prev[c];
                    int ul = c > 0 ? prev[c - 1] : 0;
                    int val;
                    // Types 0 to 4 are the PNG filters None, Sub, Up, Average and Paeth. Example
                    // with Up: previous row 00 05 and row 02 00 01 decode to 00 06.
                    switch (ft) {
                        case 0: val = x; break;
                        case 1: val = x + left; break;
                        case 2: val = x + up; break;
                        case 3: val = x + ((left + up) / 2); break;
                        case 4: {
                            int a = System.Math.Abs(up - ul), bb = System.Math.Abs(left - ul), cc = System.Math.Abs(left + up - 2 * ul);
                            // Paeth picks the neighbour closest to left + up - upper-left,
                            // preferring left and then up on ties.
                            int pr = a <= bb && a <= cc ? left : (bb <= cc ? up : ul);
                            val = x + pr;
                            break;
                        }
                        default: throw new PdfException("Filtro de predição desconhecido no PDF.");
                    }
                    // The mask keeps each sum modulo 256.
                    cur[c] = (byte)(val & 0xff);
                }
                System.Array.Copy(cur, 0, output, r * columns, columns);
                // Swapping the buffers makes the finished row the previous one without allocating.
                byte[] t = prev; prev = cur; cur = t;
            }
            return output;
        }
    }
}
