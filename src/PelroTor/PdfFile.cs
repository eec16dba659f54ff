/*
 * Builds an index of a PDF's objects from its raw bytes and returns the text of any object by its
 * number. The constructor first follows the cross-reference chain from the last startxref back
 * through the Prev links into one table, where the first entry seen for a number (the newest)
 * wins. If that fails, it rescans the whole file for object headers, object streams and trailers
 * instead. An entry points either at a byte offset in Data or at a slot in an object stream, which
 * GetObjStm decodes once and caches. Trailer data sets RootNum, InfoRef, IdText and Size, and an
 * /Encrypt entry raises an error that never falls back to recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelroTor {
    /// <summary>
    /// Load or Recover fills the public fields during construction; xref and stms are the shared
    /// state that TryGetObj reads afterwards.
    /// </summary>
    internal sealed class PdfFile {
        /// <summary>
        /// Raw file bytes; the offsets in Type 1 entries and the DictEntry positions taken from
        /// trailers all point into this array.
        /// </summary>
        public readonly byte[] Data;
        public int RootNum;
        public string InfoRef;
        public string IdText;
        public int Size;
        /// <summary>
        /// Byte offset read after the last "startxref"; only Load sets it, and Recover neither sets
        /// nor clears it.
        /// </summary>
        public long LastStartXref;
        /// <summary>
        /// True when the newest section is a cross-reference stream; Recover sets it as soon as it
        /// indexes any compressed object.
        /// </summary>
        public bool LastIsXrefStream;
        /// <summary>
        /// Set by Recover, so callers can tell the table was rebuilt by scanning rather than read
        /// from the file's cross-reference data.
        /// </summary>
        public bool Recovered;
        /// <summary>
        /// Keyed by object number; once a number is present, the cross-reference parsers skip
        /// later, older entries for it.
        /// </summary>
        private readonly Dictionary<int, XrefEntry> xref = new Dictionary<int, XrefEntry>();
        /// <summary>
        /// Decoded object streams keyed by their own object number, filled lazily by GetObjStm.
        /// </summary>
        private readonly Dictionary<int, ObjStm> stms = new Dictionary<int, ObjStm>();

        /// <summary>
        /// For Type 1, A is the byte offset of the "N G obj" header and B is the generation; for
        /// Type 2, A is the object-stream number and B the index inside it; Type 0 carries no data.
        /// </summary>
        private sealed class XrefEntry { public int Type; public long A; public int B; } // 0 livre 1 normal 2 comprimido
        /// <summary>
        /// Nums and Offs are parallel arrays read from the stream header; each Offs value is
        /// relative to First, where the object bodies start in Data.
        /// </summary>
        private sealed class ObjStm { public byte[] Data; public int[] Nums; public int[] Offs; public int First; }

        public PdfFile(byte[] data) : this(data, false) { }
        /// <summary>
        /// With forceRecover the cross-reference data is never read. Otherwise only the caught
        /// exception types fall back to Recover; any other exception propagates, and the encryption
        /// error is rethrown because its message starts with the prefix ReadTrailer and Recover
        /// use.
        /// </summary>
        public PdfFile(byte[] data, bool forceRecover) {
            Data = data;
            if (forceRecover) { Recover(); return; }
            try {
                Load();
            } catch (PdfException pe) {
                if (pe.Message.StartsWith("Este PDF")) throw; // encriptado: não adianta recuperar
                Recover();
            } catch (IndexOutOfRangeException) {
                Recover();
            } catch (ArgumentException) {
                Recover();
            } catch (FormatException) {
                Recover();
            } catch (OverflowException) {
                Recover();
            } catch (System.IO.InvalidDataException) {
                Recover();
            }
        }

        /// <summary>
        /// Only in-use uncompressed objects, sorted ascending and copied into a list so later
        /// changes to the table do not affect the result.
        /// </summary>
        public IEnumerable<int> ObjectNumbers() {
            return xref.Where(kv => kv.Value.Type == 1).Select(kv => kv.Key).OrderBy(k => k).ToList();
        }
        // Objetos comprimidos: número -> { fluxo de objetos, posição dentro dele }.
        public Dictionary<int, int[]> PackedObjects() {
            // Example: object 7 with entry Type 2, A 40, B 3 becomes 7 -> {40, 3}.
            return xref.Where(kv => kv.Value.Type == 2).ToDictionary(kv => kv.Key, kv => new[] { (int)kv.Value.A, kv.Value.B });
        }
        /// <summary>
        /// Returns -1 for free, compressed or unknown numbers.
        /// </summary>
        public long OffsetOf(int num) {
            XrefEntry e;
            return xref.TryGetValue(num, out e) && e.Type == 1 ? e.A : -1;
        }

        // Varredura de reconstrução: localiza o próximo "N G obj" a partir de p.
        private int NextObj(int p, out int num, out int gen, out int valueStart) {
            num = 0; gen = 0; valueStart = 0;
            // A match needs a number after whitespace, a delimiter or the start of the file, with
            // at most 9 digits so int.Parse cannot overflow, then a generation of at most 5
            // digits, then "obj" not running into a regular character, so "10 0 objx" is rejected.
            // Returns the header position and sets valueStart past "obj".
            for (int i = p; i < Data.Length - 6; i++) {
                if (Data[i] < '0' || Data[i] > '9') continue;
                // Requiring a boundary before the digits stops the '5' inside "15 0 obj" from
                // matching as object 5.
                if (i > 0 && !(PdfLex.IsWs(Data[i - 1]) || PdfLex.IsDelim(Data[i - 1]))) continue;
                int q = i;
                int ns = q;
                while (q < Data.Length && Data[q] >= '0' && Data[q] <= '9') q++;
                if (q - ns > 9 || q >= Data.Length || !PdfLex.IsWs(Data[q])) continue;
                int n = int.Parse(PdfLex.Latin1.GetString(Data, ns, q - ns));
                q = PdfLex.SkipWs(Data, q);
                int gs = q;
                while (q < Data.Length && Data[q] >= '0' && Data[q] <= '9') q++;
                if (q == gs || q - gs > 5 || q >= Data.Length || !PdfLex.IsWs(Data[q])) continue;
                int g = int.Parse(PdfLex.Latin1.GetString(Data, gs, q - gs));
                q = PdfLex.SkipWs(Data, q);
                if (!PdfLex.StartsWith(Data, q, "obj")) continue;
                if (q + 3 < Data.Length && !PdfLex.IsWs(Data[q + 3]) && !PdfLex.IsDelim(Data[q + 3])) continue;
                num = n; gen = g;
                valueStart = PdfLex.SkipWs(Data, q + 3);
                return i;
            }
            return -1;
        }
        private void Recover() {
            // State is reset first because a failed Load may have left partial entries and a Root
            // behind.
            xref.Clear(); stms.Clear();
            RootNum = 0; InfoRef = null; IdText = null; Size = 0; LastIsXrefStream = false;
            Recovered = true;
            int p = 0, num = 0, gen = 0, valueStart = 0;
            int maxNum = 0;
            while (true) {
                int h = NextObj(p, out num, out gen, out valueStart);
                if (h < 0) break;
                // A later header for the same number overwrites an earlier one, so the last
                // definition in file order wins.
                xref[num] = new XrefEntry { Type = 1, A = h, B = gen };
                if (num > maxNum) maxNum = num;
                int vend;
                // If the value cannot be skipped, scanning resumes right after the header; the
                // next line guarantees progress of at least one byte.
                try { vend = PdfLex.SkipValue(Data, valueStart); } catch (PdfException) { vend = valueStart; }
                p = vend > h ? vend : h + 1;
                // objeto de fluxo: pular o conteúdo para não misturar "obj" de dentro do binário
                int q = PdfLex.SkipWs(Data, vend);
                if (PdfLex.StartsWith(Data, q, "stream")) {
                    int streamEnd = -1;
                    // The first "endstream" is searched for instead of trusting /Length, since the
                    // stream dictionary may itself be damaged.
                    for (int k = q; k + 9 <= Data.Length; k++) if (PdfLex.StartsWith(Data, k, "endstream")) { streamEnd = k; break; }
                    p = streamEnd < 0 ? Data.Length : streamEnd + 9;
                }
            }
            if (xref.Count == 0) throw new PdfException("Não consegui ler a estrutura deste PDF (nenhum objeto encontrado).");
            // fluxos de objetos e de referências, na ordem do arquivo: indexa os objetos comprimidos e lê o Root do /XRef
            foreach (int onum in xref.Where(kv => kv.Value.Type == 1).OrderBy(kv => kv.Value.A).Select(kv => kv.Key).ToList()) {
                // Any failure on one object is swallowed so that a single bad stream does not stop
                // the rebuild.
                try {
                    byte[] bf; int bs, be;
                    if (!TryGetObj(onum, out bf, out bs, out be) || bf[bs] != '<') continue;
                    List<DictEntry> dict = PdfLex.ParseDict(bf, bs);
                    DictEntry e;
                    if (!PdfLex.Find(dict, "Type", out e)) continue;
                    string type = PdfLex.Latin1.GetString(bf, e.ValueStart, e.ValueEnd - e.ValueStart);
                    if (type == "/ObjStm") {
                        ObjStm os = GetObjStm(onum);
                        for (int i = 0; i < os.Nums.Length; i++) {
                            XrefEntry old;
                            // An uncompressed definition found by the header scan takes precedence
                            // over the copy inside an object stream.
                            if (xref.TryGetValue(os.Nums[i], out old) && old.Type == 1) continue;
                            xref[os.Nums[i]] = new XrefEntry { Type = 2, A = onum, B = i };
                            LastIsXrefStream = true; // só a xref em fluxo aponta objeto comprimido
                            if (os.Nums[i] > maxNum) maxNum = os.Nums[i];
                        }
                    } else if (type == "/XRef" && PdfLex.Find(dict, "Root", out e)) {
                        // Takes Root, Info, ID and Size from an /XRef stream dictionary; a classic
                        // trailer found by the scan below can still overwrite these values.
                        ReadTrailer(dict);
                    }
                } catch (Exception) {
                }
            }
            // Example: if the highest number found, plain or packed, is 57, Size becomes 58.
            Size = maxNum + 1;
            // 1) procurar o Root nos trailers encontrados no arquivo
            int tpos = 0;
            // Every "trailer" keyword is visited in file order, and each one with a usable Root
            // overwrites RootNum, InfoRef and IdText, so the last such trailer wins; InfoRef or
            // IdText become null if that trailer lacks them.
            while (true) {
                int t = -1;
                for (int i = tpos; i + 7 <= Data.Length; i++) if (PdfLex.StartsWith(Data, i, "trailer")) { t = i; break; }
                if (t < 0) break;
                tpos = t + 7;
                try {
                    List<DictEntry> dict = PdfLex.ParseDict(Data, PdfLex.SkipWs(Data, tpos));
                    DictEntry e;
                    // Unlike other parse errors, this one is rethrown by the catch below.
                    if (PdfLex.Find(dict, "Encrypt", out e)) throw new PdfException("Este PDF é protegido por senha/criptografia e não pode ser assinado aqui.");
                    int rn, rg;
                    if (PdfLex.Find(dict, "Root", out e) && PdfLex.RefNumber(PdfLex.Latin1.GetString(Data, e.ValueStart, e.ValueEnd - e.ValueStart), out rn, out rg)) {
                        RootNum = rn;
                        InfoRef = PdfLex.Find(dict, "Info", out e) ? PdfLex.Latin1.GetString(Data, e.ValueStart, e.ValueEnd - e.ValueStart) : null;
                        IdText = PdfLex.Find(dict, "ID", out e) ? PdfLex.Latin1.GetString(Data, e.ValueStart, e.ValueEnd - e.ValueStart) : null;
                    }
                } catch (IndexOutOfRangeException) {
                } catch (ArgumentException) {
                } catch (PdfException pe) { if (pe.Message.StartsWith("Este PDF")) throw; }
            }
            // Falls back when no trailer supplied a Root, or when the Root number has no entry in
            // the table.
            if (RootNum <= 0 || !xref.ContainsKey(RootNum)) {
                // 2) o trailer não foi encontrado: procura o catálogo pelo tipo dele
                byte[] bf; int bs, be;
                // Highest object numbers are tried first, and the first dictionary with /Type
                // /Catalog wins.
                foreach (int onum in xref.Keys.OrderByDescending(k => k)) {
                    try {
                        if (!TryGetObj(onum, out bf, out bs, out be)) continue;
                        // Only dictionaries can be catalogs, so other values are skipped before a
                        // full parse.
                        if (bf[bs] != '<' || bf[bs + 1] != '<') continue;
                        List<DictEntry> dict = PdfLex.ParseDict(bf, bs);
                        DictEntry e;
                        if (PdfLex.Find(dict, "Type", out e) && PdfLex.Latin1.GetString(bf, e.ValueStart, e.ValueEnd - e.ValueStart) == "/Catalog") {
                            RootNum = onum;
                            break;
                        }
                    } catch (PdfException) {
                    }
                }
            }
            if (RootNum <= 0) throw new PdfException("Não consegui ler a estrutura deste PDF (catálogo não encontrado).");
        }

        private void Load() {
            int x = PdfLex.LastIndexOf(Data, "startxref");
            // The startxref keyword must lie within the last 2048 bytes of the file.
            if (x < 0 || x < Data.Length - 2048) throw new PdfException("Não achei o final do PDF (startxref).");
            int p = x + 9;
            LastStartXref = PdfLex.ReadLong(Data, ref p);
            HashSet<long> seen = new HashSet<long>();
            long next = LastStartXref;
            bool first = true;
            // The seen set ends cyclic Prev chains; the loop also stops when a section has no Prev
            // and ParseSection returns -1.
            while (next >= 0 && seen.Add(next)) {
                next = ParseSection(next, first);
                first = false;
            }
            if (RootNum <= 0) throw new PdfException("PDF sem catálogo (Root).");
        }
        /// <summary>
        /// Returns the section's /Prev offset, or -1. Only the newest section decides
        /// LastIsXrefStream and reads the trailer values.
        /// </summary>
        private long ParseSection(long off, bool newest) {
            if (off < 0 || off >= Data.Length) throw new PdfException("Referência cruzada fora do arquivo.");
            int p = PdfLex.SkipWs(Data, (int)off);
            List<DictEntry> dict;
            if (PdfLex.StartsWith(Data, p, "xref")) {
                p += 4;
                // Each subsection is a "first count" header followed by count entries of "offset
                // generation keyword"; example: header "3 2" with two entries defines objects 3
                // and 4. The loop ends at the "trailer" keyword.
                while (true) {
                    p = PdfLex.SkipWs(Data, p);
                    if (PdfLex.StartsWith(Data, p, "trailer")) { p += 7; break; }
                    long first = PdfLex.ReadLong(Data, ref p);
                    long count = PdfLex.ReadLong(Data, ref p);
                    for (long i = 0; i < count; i++) {
                        long eo = PdfLex.ReadLong(Data, ref p);
                        long en = PdfLex.ReadLong(Data, ref p);
                        p = PdfLex.SkipWs(Data, p);
                        byte f = Data[p]; p++;
                        int objNum = (int)(first + i);
                        if (xref.ContainsKey(objNum)) continue; // seção mais nova prevalece
                        // Keyword 'n' marks an in-use object; any other byte, normally 'f',
                        // records a free entry.
                        xref[objNum] = f == 'n' ? new XrefEntry { Type = 1, A = eo, B = (int)en } : new XrefEntry { Type = 0 };
                    }
                }
                p = PdfLex.SkipWs(Data, p);
                dict = PdfLex.ParseDict(Data, p);
                DictEntry e;
                // In a hybrid file, /XRefStm points to a cross-reference stream whose entries are
                // merged with this table.
                if (PdfLex.Find(dict, "XRefStm", out e)) {
                    int xp = e.ValueStart;
                    long xo = PdfLex.ReadLong(Data, ref xp);
                    ParseXrefStream(xo); // junto, mas nunca sobrepõe as entradas mais novas
                }
                if (newest) LastIsXrefStream = false;
            } else {
                dict = ParseXrefStream(off);
                if (newest) LastIsXrefStream = true;
            }
            if (newest) ReadTrailer(dict);
            DictEntry prev;
            if (PdfLex.Find(dict, "Prev", out prev)) {
                int pp = prev.ValueStart;
                return PdfLex.ReadLong(Data, ref pp);
            }
            return -1;
        }
        private List<DictEntry> ParseXrefStream(long off) {
            // Skips the "N G obj" header without checking its numbers, then reads the stream
            // dictionary and the decoded stream content.
            int p = PdfLex.SkipWs(Data, (int)off);
            PdfLex.ReadLong(Data, ref p);
            PdfLex.ReadLong(Data, ref p);
            p = PdfLex.SkipWs(Data, p);
            if (!PdfLex.StartsWith(Data, p, "obj")) throw new PdfException("Fluxo de referências inválido.");
            p = PdfLex.SkipWs(Data, p + 3);
            List<DictEntry> dict = PdfLex.ParseDict(Data, p);
            int dictEnd = PdfLex.SkipValue(Data, p);
            byte[] buf = ReadStream(Data, dict, dictEnd);
            DictEntry w;
            if (!PdfLex.Find(dict, "W", out w)) throw new PdfException("Fluxo de referências sem /W.");
            List<int[]> wa = PdfLex.ParseArray(Data, w.ValueStart);
            int[] W = new int[3];
            // W gives the byte widths of the three fields in each record.
            for (int i = 0; i < 3; i++) { int q = wa[i][0]; W[i] = (int)PdfLex.ReadLong(Data, ref q); }
            DictEntry sizeE;
            int size = 0;
            if (PdfLex.Find(dict, "Size", out sizeE)) { int q = sizeE.ValueStart; size = (int)PdfLex.ReadLong(Data, ref q); }
            List<long> index = new List<long>();
            DictEntry ie;
            if (PdfLex.Find(dict, "Index", out ie)) {
                foreach (int[] r in PdfLex.ParseArray(Data, ie.ValueStart)) { int q = r[0]; index.Add(PdfLex.ReadLong(Data, ref q)); }
            } else { index.Add(0); index.Add(size); }
            int recLen = W[0] + W[1] + W[2];
            int pos = 0;
            // Index holds pairs of (first object number, count).
            for (int s = 0; s + 1 < index.Count; s += 2) {
                for (long i = 0; i < index[s + 1]; i++) {
                    // A record that would run past the decoded data ends the current range early.
                    if (pos + recLen > buf.Length) break;
                    // Example: W [1 2 1] with record 01 00 0F 00 gives type 1, offset 15,
                    // generation 0; a zero first width makes the type default to 1.
                    long t = W[0] == 0 ? 1 : Num(buf, pos, W[0]);
                    long f2 = Num(buf, pos + W[0], W[1]);
                    long g = Num(buf, pos + W[0] + W[1], W[2]);
                    pos += recLen;
                    int objNum = (int)(index[s] + i);
                    if (xref.ContainsKey(objNum)) continue; // seção mais nova prevalece
                    if (t == 1) xref[objNum] = new XrefEntry { Type = 1, A = f2, B = (int)g };
                    else if (t == 2) xref[objNum] = new XrefEntry { Type = 2, A = f2, B = (int)g };
                    else xref[objNum] = new XrefEntry { Type = 0 };
                }
            }
            return dict;
        }
        /// <summary>
        /// Reads n bytes as a big-endian unsigned number; n = 0 yields 0. Example: bytes 01 02 give
        /// 258.
        /// </summary>
        private static long Num(byte[] d, int p, int n) {
            long r = 0;
            for (int i = 0; i < n; i++) r = (r << 8) | d[p + i];
            return r;
        }
        /// <summary>
        /// Throws on /Encrypt or on a missing or malformed Root; RootNum is written directly
        /// through the out parameter.
        /// </summary>
        private void ReadTrailer(List<DictEntry> t) {
            DictEntry e;
            if (PdfLex.Find(t, "Encrypt", out e)) throw new PdfException("Este PDF é protegido por senha/criptografia e não pode ser assinado aqui.");
            if (!PdfLex.Find(t, "Root", out e)) throw new PdfException("PDF sem catálogo (Root).");
            int g;
            if (!PdfLex.RefNumber(PdfLex.Latin1.GetString(Data, e.ValueStart, e.ValueEnd - e.ValueStart), out RootNum, out g)) throw new PdfException("Root inválido.");
            if (PdfLex.Find(t, "Info", out e)) InfoRef = PdfLex.Latin1.GetString(Data, e.ValueStart, e.ValueEnd - e.ValueStart);
            if (PdfLex.Find(t, "ID", out e)) IdText = PdfLex.Latin1.GetString(Data, e.ValueStart, e.ValueEnd - e.ValueStart);
            if (PdfLex.Find(t, "Size", out e)) { int q = e.ValueStart; Size = (int)PdfLex.ReadLong(Data, ref q); }
            // Size is raised above every number in the table; example: /Size 10 with object 12
            // present gives 13.
            foreach (int k in xref.Keys) if (k + 1 > Size) Size = k + 1;
        }
        private byte[] ReadStream(byte[] buf, List<DictEntry> dict, int dictEnd) {
            // Returns the decoded stream body; the data starts after "stream" plus an optional CR
            // and LF.
            int p = PdfLex.SkipWs(buf, dictEnd);
            if (!PdfLex.StartsWith(buf, p, "stream")) throw new PdfException("Fluxo PDF sem 'stream'.");
            p += 6;
            if (p < buf.Length && buf[p] == 13) p++;
            if (p < buf.Length && buf[p] == 10) p++;
            int len = -1;
            DictEntry l;
            if (PdfLex.Find(dict, "Length", out l)) {
                string v = PdfLex.Latin1.GetString(buf, l.ValueStart, l.ValueEnd - l.ValueStart);
                int lonum, lgen;
                if (PdfLex.RefNumber(v, out lonum, out lgen)) {
                    byte[] bf; int bs, be;
                    // An indirect /Length is resolved through TryGetObj, which may decode an
                    // object stream; if the object is missing, len stays -1 and the scan below is
                    // used.
                    if (TryGetObj(lonum, out bf, out bs, out be)) { int q = bs; len = (int)PdfLex.ReadLong(bf, ref q); }
                } else { int q = l.ValueStart; len = (int)PdfLex.ReadLong(buf, ref q); }
            }
            // The declared length is used only if "endstream" follows it after whitespace;
            // otherwise the first "endstream" is searched for.
            if (len < 0 || p + len > buf.Length || !PdfLex.StartsWith(buf, PdfLex.SkipWs(buf, p + len), "endstream")) {
                int end = -1;
                for (int i = p; i + 9 <= buf.Length; i++) if (PdfLex.StartsWith(buf, i, "endstream")) { end = i; break; }
                if (end < 0) throw new PdfException("Fluxo PDF sem 'endstream'.");
                len = end - p;
                // Strips the end-of-line before "endstream", LF first and then CR, because it is
                // not part of the data.
                if (len > 0 && buf[p + len - 1] == 10) len--;
                if (len > 0 && buf[p + len - 1] == 13) len--;
            }
            DictEntry f;
            if (!PdfLex.Find(dict, "Filter", out f)) {
                byte[] copia = new byte[len]; Array.Copy(buf, p, copia, 0, len); return copia;
            }
            string filtro = PdfLex.Latin1.GetString(buf, f.ValueStart, f.ValueEnd - f.ValueStart);
            // aceita "/FlateDecode" e "[ /FlateDecode ]"
            if (filtro.IndexOf("FlateDecode", StringComparison.Ordinal) < 0 || filtro.Replace("/FlateDecode", "").Replace("[", "").Replace("]", "").Trim().Length > 0)
                throw new PdfException("Este PDF usa uma compressão que o Assinador ainda não lê.");
            byte[] raw = PdfLex.Inflate(buf, p, len);
            DictEntry de;
            // DecodeParms is read only when it is a dictionary; Predictor and Columns default to
            // 1, which leaves the data unchanged.
            if (PdfLex.Find(dict, "DecodeParms", out de) && buf[de.ValueStart] == '<') {
                List<DictEntry> parms = PdfLex.ParseDict(buf, de.ValueStart);
                DictEntry pred, cols;
                int predictor = 1, columns = 1;
                if (PdfLex.Find(parms, "Predictor", out pred)) { int q = pred.ValueStart; predictor = (int)PdfLex.ReadLong(buf, ref q); }
                if (PdfLex.Find(parms, "Columns", out cols)) { int q = cols.ValueStart; columns = (int)PdfLex.ReadLong(buf, ref q); }
                raw = PdfLex.Unpredict(raw, columns, predictor);
            }
            return raw;
        }
        private ObjStm GetObjStm(int num) {
            // Decodes on first use and caches the result; the object stream itself must be an
            // uncompressed (Type 1) object.
            ObjStm cached;
            if (stms.TryGetValue(num, out cached)) return cached;
            XrefEntry e;
            if (!xref.TryGetValue(num, out e) || e.Type != 1) throw new PdfException("Fluxo de objetos não encontrado.");
            int p = PdfLex.SkipWs(Data, (int)e.A);
            PdfLex.ReadLong(Data, ref p);
            PdfLex.ReadLong(Data, ref p);
            p = PdfLex.SkipWs(Data, p);
            if (!PdfLex.StartsWith(Data, p, "obj")) throw new PdfException("Fluxo de objetos inválido.");
            p = PdfLex.SkipWs(Data, p + 3);
            List<DictEntry> dict = PdfLex.ParseDict(Data, p);
            int dictEnd = PdfLex.SkipValue(Data, p);
            byte[] data = ReadStream(Data, dict, dictEnd);
            DictEntry n, first;
            if (!PdfLex.Find(dict, "N", out n) || !PdfLex.Find(dict, "First", out first)) throw new PdfException("Fluxo de objetos incompleto.");
            int q = n.ValueStart;
            int count = (int)PdfLex.ReadLong(Data, ref q);
            q = first.ValueStart;
            int firstOff = (int)PdfLex.ReadLong(Data, ref q);
            ObjStm os = new ObjStm { Data = data, First = firstOff, Nums = new int[count], Offs = new int[count] };
            int qq = 0;
            // The header at the start of the decoded data is count pairs of "object number,
            // offset".
            for (int i = 0; i < count; i++) {
                os.Nums[i] = (int)PdfLex.ReadLong(data, ref qq);
                os.Offs[i] = (int)PdfLex.ReadLong(data, ref qq);
            }
            stms[num] = os;
            return os;
        }
        /// <summary>
        /// For uncompressed objects, buf is Data and [s, e) spans the value after "obj", and a
        /// header number other than num throws. For compressed objects, buf is the decoded stream
        /// data.
        /// </summary>
        public bool TryGetObj(int num, out byte[] buf, out int s, out int e) {
            buf = null; s = 0; e = 0;
            XrefEntry x;
            if (!xref.TryGetValue(num, out x) || x.Type == 0) return false;
            if (x.Type == 1) {
                int q = PdfLex.SkipWs(Data, (int)x.A);
                long got = PdfLex.ReadLong(Data, ref q);
                if (got != num) throw new PdfException("Tabela de referências do PDF não confere com o conteúdo.");
                PdfLex.ReadLong(Data, ref q);
                q = PdfLex.SkipWs(Data, q);
                if (!PdfLex.StartsWith(Data, q, "obj")) throw new PdfException("Objeto PDF inválido.");
                s = PdfLex.SkipWs(Data, q + 3);
                e = PdfLex.SkipValue(Data, s);
                buf = Data;
                return true;
            } else {
                ObjStm os = GetObjStm((int)x.A);
                int i = x.B;
                // The stored index is checked against Nums; if it does not match, the number is
                // searched for, and false is returned if it is absent.
                if (i < 0 || i >= os.Nums.Length || os.Nums[i] != num) {
                    i = Array.IndexOf(os.Nums, num);
                    if (i < 0) return false;
                }
                s = os.First + os.Offs[i];
                // A packed object ends where the next one starts, or at the end of the data, and
                // trailing whitespace is trimmed.
                e = i + 1 < os.Nums.Length ? os.First + os.Offs[i + 1] : os.Data.Length;
                buf = os.Data;
                while (e > s && PdfLex.IsWs(buf[e - 1])) e--;
                return true;
            }
        }
        public string GetObjText(int num) {
            byte[] buf; int s, e;
            if (!TryGetObj(num, out buf, out s, out e)) throw new PdfException("Objeto " + num + " não encontrado no PDF.");
            // Latin-1 maps each byte to one char, so string positions match byte positions.
            return PdfLex.Latin1.GetString(buf, s, e - s);
        }
        // Objetos compactados em fluxo de objetos têm sempre geração 0.
        public int GenOf(int num) {
            XrefEntry x;
            return xref.TryGetValue(num, out x) && x.Type == 1 ? x.B : 0;
        }
    }
}
