/*
 * Reads back every PDF signature in a file and renders a standalone multi-page report about them.
 * SignatureReader finds each /ByteRange entry in the file, read as Latin-1 text, and rebuilds the
 * bytes it covers. It decodes the hex /Contents as a detached CMS and checks it, collecting
 * signer, certificate and time into SigInfo records; an entry that fails still yields a record.
 * SignatureReport.Build turns these records, plus the file hash, page count and empty reserved
 * places, into page content streams through closures that share a vertical cursor. Assemble then
 * wraps the streams into a minimal PDF with its own cross-reference table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PelroTor {
  //Uma assinatura que já está no PDF, lida de volta (para o relatório
  //de assinaturas)
  internal static class SignatureReader {
    /// <summary>
    /// Captures the four integers of a byte range: the start and length of the part before the
    /// signature hex, then the start and length of the part after it.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ByteRange =
      new System.Text.RegularExpressions.Regex(
        @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Counts the same matches that Read walks, so the result equals Read(pdf).Count without
    /// decoding any signature.
    /// </summary>
    public static int Count(byte[] pdf) {
      string text = PdfLex.Latin1.GetString(pdf);
      return ByteRange.Matches(text).Count;
    }

    //Campo /Contents: a assinatura (CMS), em hexadecimal e com zeros de réserva
    static byte[] HexToBytes(string hex) {
      StringBuilder clean = new StringBuilder();
      foreach (char c in hex) if (!Char.IsWhiteSpace(c)) clean.Append(c);
      // An odd digit count gets a trailing zero, the way PDF hex strings treat a missing final
      // digit; for example, "ABC" becomes the bytes AB C0.
      if (clean.Length % 2 == 1) clean.Append('0');
      byte[] b = new byte[clean.Length / 2];
      for (int i = 0; i < b.Length; i++)
        b[i] = Convert.ToByte(clean.ToString(i * 2, 2), 16);
      return b;
    }

    //Os bytes de réserva ao fim do /Contents: tira-os, lendo o tamanho do
    //SEQUENCE do CMS
    static byte[] TrimDer(byte[] b) {
      // Input that is too short, or that does not start with a SEQUENCE tag, is returned
      // untouched, padding included.
      if (b.Length < 4 || b[0] != 0x30) return b; //SEQUENCE
      int len, pos;
      if ((b[1] & 0x80) == 0) {
        len = b[1]; pos = 2;
      } else {
        // Long-form length: the low seven bits give how many length bytes follow. For 30 82 01 F4,
        // n=2, len=0x01F4=500 and pos=4, so 504 bytes are kept. An n of 0 (indefinite length) or
        // above 4 leaves the array as it is.
        int n = b[1] & 0x7F;
        if (n < 1 || n > 4 || 2 + n > b.Length) return b;
        len = 0;
        for (int i = 0; i < n; i++) len = (len << 8) | b[2 + i];
        pos = 2 + n;
      }
      int total = pos + len;
      // A declared length that runs past the buffer also leaves the array unchanged.
      if (total <= 0 || total > b.Length) return b;
      byte[] r = new byte[total];
      Buffer.BlockCopy(b, 0, r, 0, total);
      return r;
    }

    //A data do campo /M do PDF logo após a assinatura, se for legível
    static DateTime? SignedTimeOfField(string text, int from) {
      // The search only looks at the 400 characters after from, so a /M date far from this
      // signature is not picked up.
      int end = Math.Min(400, text.Length - from);
      System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
        text.Substring(from, end),
        @"/M\s*\(D:(\d{14})(?:([+\-])(\d\d)'?(\d\d)?|Z)?");
      if (!m.Success) return null;
      DateTime t;
      // The 14 digits are parsed as if they were UTC; the captured offset is applied next.
      if (!DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMddHHmmss",
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal |
        System.Globalization.DateTimeStyles.AdjustToUniversal, out t))
        return null;
      if (m.Groups[2].Success) {
        int h = int.Parse(m.Groups[3].Value);
        int mi = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0;
        TimeSpan off = new TimeSpan(h, mi, 0);
        // Converts local time to UTC by adding a minus offset back and subtracting a plus offset,
        // so 12:00:00 with -03'00 becomes 15:00:00 UTC.
        t = m.Groups[2].Value == "-" ? t + off : t - off;
      }
      return t;
    }

    /// <summary>
    /// Returns one SigInfo for each /ByteRange match, numbered from 1 in file order, including
    /// entries that fail to parse.
    /// </summary>
    public static List<SigInfo> Read(byte[] pdf) {
      string text = PdfLex.Latin1.GetString(pdf);
      List<SigInfo> result = new List<SigInfo>();
      int number = 0;
      foreach (System.Text.RegularExpressions.Match m in ByteRange.Matches(text)) {
        SigInfo sg = new SigInfo();
        sg.Number = ++number;
        // The record is added before parsing, so a failing entry still appears in the list with
        // its number.
        result.Add(sg);
        try {
          int a1 = int.Parse(m.Groups[1].Value), l1 = int.Parse(m.Groups[2].Value);
          int a2 = int.Parse(m.Groups[3].Value), l2 = int.Parse(m.Groups[4].Value);
          // The first range must start at 0, the second must start after the first ends and stay
          // inside the file, and the gap between them must be exactly the <...> hex string. For
          // example, [0 1000 5002 300] puts '<' at 1000 and '>' at 5001, with 4000 hex digits
          // between them.
          if (a1 != 0 || l1 <= 0 || a2 <= l1 || a2 + l2 > pdf.Length || text[l1] != '<' || text[a2 - 1] != '>')
            throw new FormatException("intervalo de bytes da assinatura inválido");
          // True only when the second range reaches the last byte, so nothing was appended after
          // this signature.
          sg.CoversWholeFile = a2 + l2 == pdf.Length;
          byte[] cms = TrimDer(HexToBytes(text.Substring(l1 + 1, a2 - l1 - 2)));
          // The signed content is the file without the hex gap: the first range followed directly
          // by the second.
          byte[] signed = new byte[l1 + l2];
          Buffer.BlockCopy(pdf, 0, signed, 0, l1);
          Buffer.BlockCopy(pdf, a2, signed, l1, l2);
          System.Security.Cryptography.Pkcs.SignedCms scms =
            new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(signed), true);
          scms.Decode(cms);
          if (scms.SignerInfos.Count == 0) throw new FormatException("assinatura sem assinante");
          System.Security.Cryptography.Pkcs.SignerInfo si = scms.SignerInfos[0];
          X509Certificate2 cert = si.Certificate;
          // Readable is set as soon as decoding succeeds, so a later exception keeps what was
          // already read instead of marking the entry unreadable.
          sg.Readable = true;
          if (cert != null) {
            string cn = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Subject;
            sg.Name = cn;
            // LastIndexOf keeps any colons inside the name. The suffix is split off only when it
            // is all digits and the colon is not the first character.
            int i = cn.LastIndexOf(':');
            if (i > 0) { //forma do ICP-Brasil: "NOME:CPF" ou "AC:CNPJ"
              string f = cn.Substring(i + 1).Trim();
              bool digits = f.Length > 0;
              foreach (char c in f) if (c < '0' || c > '9') digits = false;
              if (digits) {
                sg.Name = cn.Substring(0, i).Trim();
                sg.CpfCnpj = SignatureSheet.FormatDoc(f);
              }
            }
            // Passing true asks for the issuer's simple name; the raw issuer distinguished name is
            // the fallback.
            sg.Issuer = cert.GetNameInfo(X509NameType.SimpleName, true) ?? cert.Issuer;
            sg.Serial = cert.SerialNumber;
            sg.ValidFrom = cert.NotBefore;
            sg.ValidUntil = cert.NotAfter;
          } else sg.Name = "(certificado não encontrado na assinatura)";
          try {
            scms.CheckSignature(true); //soma/CMS de quem assinou (sem a cadeia completa)
            sg.Intact = true;
          } catch (System.Security.Cryptography.CryptographicException e1) {
            sg.Intact = false;
            sg.Problem = e1.Message;
          }
          foreach (System.Security.Cryptography.CryptographicAttributeObject attr in si.SignedAttributes) {
            if (attr.Oid.Value != "1.2.840.113549.1.9.5") continue; //signing-time
            // If the attribute holds several values, the last one processed wins.
            foreach (System.Security.Cryptography.AsnEncodedData v in attr.Values) {
              System.Security.Cryptography.Pkcs.Pkcs9SigningTime st =
                new System.Security.Cryptography.Pkcs.Pkcs9SigningTime(v.RawData);
              DateTime when = st.SigningTime;
              sg.SignedAtUtc = when.Kind == DateTimeKind.Local ? when.ToUniversalTime()
                : DateTime.SpecifyKind(when, DateTimeKind.Utc);
            }
          }
          // Only when the CMS has no signing-time attribute does the code fall back to the /M
          // date, searched from the start of the second byte range.
          if (sg.SignedAtUtc == null) sg.SignedAtUtc = SignedTimeOfField(text, a2);
        } catch (Exception e2) {
          // Errors after decoding are swallowed and the partial data is kept; only entries that
          // never decoded get the unreadable name and message.
          if (!sg.Readable) {
            sg.Intact = false;
            sg.Problem = "não consegui ler esta assinatura (" + e2.Message + ")";
            sg.Name = "(assinatura não lida)";
          }
        }
      }
      return result;
    }
  }

  //O relatório de assinaturas: um PDF com a folha de cada assinatura do
  //documento (um documento pode ter várias). Mostra o que os validadores
  //mostram, em português, para qualquer pessoa conferir.
  internal static class SignatureReport {
    /// <summary>
    /// Page width and height in points, the side margin, and the lowest y the body text may reach
    /// before a new page is needed; the footer sits below that, at y 56 and 42.
    /// </summary>
    const double PW = 595.28, PH = 841.89, M = 50, Bottom = 76;

    /// <summary>
    /// Returns null when the file has no signature, and a complete PDF otherwise.
    /// </summary>
    public static byte[] Build(byte[] signedPdf, string fileName, string version) {
      List<SigInfo> sigs = SignatureReader.Read(signedPdf);
      if (sigs.Count == 0) return null;
      string sha;
      using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
        sha = BitConverter.ToString(sha256.ComputeHash(signedPdf)).Replace("-", "").ToLowerInvariant();
      int pages = 0;
      // The page-count and reserved-place lookups are best effort: a failure leaves 0, which
      // prints as "não informado" or drops the reserved line.
      try { pages = Seal.ListPages(new PdfFile(signedPdf)).Count; } catch (Exception) { }
      int reservados = 0;
      try { reservados = PendingFields.Find(new PdfFile(signedPdf)).Count; } catch (Exception) { }
      // A fixed three-hour shift from UTC is used for the report timestamp, the same shift applied
      // to each signature time below.
      DateTime br = DateTime.UtcNow.AddHours(-3);
      List<string> contents = new List<string>();
      StringBuilder o = null;
      // o and y are shared by the closures below: newPage replaces o and resets y, while field and
      // section write at y and move it down.
      double y = 0;
      using (Bitmap m = new Bitmap(1, 1)) {
        using (Graphics g = Graphics.FromImage(m)) {
          g.PageUnit = GraphicsUnit.Point;
          g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
          Action<bool> newPage = delegate(bool first) {
            // Flushes the page being built, with its footer, before starting a new one; on the
            // first call o is still null, so nothing is flushed.
            if (o != null) { Footer(o, version, br); contents.Add(o.ToString()); }
            o = new StringBuilder();
            o.Append("q 0.1 0.3 0.7 rg 0 " + SignatureSheet.Num(PH - 8) + " " +
              SignatureSheet.Num(PW) + " 8 re f Q\n");
            o.Append("q 100 0 0 26.7 " + SignatureSheet.Num(M) + " " +
              SignatureSheet.Num(PH - 62) + " cm /Logo Do Q\n");
            y = PH - 96;
            if (first) {
              Txt(s => o.Append(s), "RELATÓRIO DE ASSINATURAS", M, y, 17.0, true, "0.02 0.05 0.15");
              Txt(s => o.Append(s), "Resumo de todas as assinaturas digitais deste documento",
                M, y - 16, 9.5, false, "0.35 0.37 0.42");
              y -= 26;
              o.Append("q 0.1 0.3 0.7 RG 1 w " + SignatureSheet.Num(M) + " " +
                SignatureSheet.Num(y) + " m " + SignatureSheet.Num(PW - M) + " " +
                SignatureSheet.Num(y) + " l S Q\n");
              y -= 22;
            } else y = PH - 92;
          };
          Action<string, string, double> field = delegate(string label, string value, double size) {
            // Values wrap into a column that starts 128 points right of the label. Each wrapped
            // line moves y down by the font size plus 4.5, for example 14 points at size 9.5.
            List<string> lines = SignatureSheet.Wrap(g, value, size, false, PW - 2 * M - 128);
            Txt(s => o.Append(s), label, M, y, 8.5, true, "0.35 0.37 0.42");
            foreach (string line in lines) {
              Txt(s => o.Append(s), line, M + 128, y, size, false, "0.02 0.05 0.15");
              y -= size + 4.5;
            }
            y -= 2;
          };
          Action<string> section = delegate(string title) {
            Txt(s => o.Append(s), title, M, y, 8.0, true, "0.1 0.3 0.7");
            y -= 5;
            o.Append("q 0.82 0.84 0.88 RG 0.6 w " + SignatureSheet.Num(M) + " " +
              SignatureSheet.Num(y) + " m " + SignatureSheet.Num(PW - M) + " " +
              SignatureSheet.Num(y) + " l S Q\n");
            y -= 14;
          };
          newPage(true);
          section("DOCUMENTO");
          field("Arquivo", fileName ?? "", 9.5);
          field("Páginas", pages > 0 ? pages.ToString(System.Globalization.CultureInfo.InvariantCulture) : "não informado", 9.5);
          field("SHA-256 do arquivo", sha, 8.5);
          field("Assinaturas encontradas", sigs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), 9.5);
          if (reservados > 0)
            field("Lugares ainda vazios", reservados.ToString(System.Globalization.CultureInfo.InvariantCulture) +
              " (reservados pelo primeiro assinante; ainda aguardam assinatura)", 9.5);
          y -= 8;
          foreach (SigInfo s in sigs) {
            // Starts a new page when fewer than 150 points would remain above Bottom before the
            // signature block begins.
            if (y - 150 < Bottom) newPage(false);
            section("ASSINATURA " + s.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) +
              " DE " + sigs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            field("Assinante", s.Name ?? "", 9.5);
            if (s.CpfCnpj != null)
              field(s.CpfCnpj.Length == 14 ? "CPF" : "CNPJ", s.CpfCnpj, 9.5);
            if (s.Issuer != null) field("Emitido por", s.Issuer, 9.5);
            if (s.Serial != null) field("Número de série", s.Serial, 9.5);
            if (s.Readable && s.ValidUntil != default(DateTime))
              field("Certificado válido", "de " + s.ValidFrom.ToString(
                "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " até " +
                s.ValidUntil.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), 9.5);
            field("Data e hora", s.SignedAtUtc.HasValue
              ? s.SignedAtUtc.Value.AddHours(-3).ToString("dd/MM/yyyy HH:mm:ss",
                  System.Globalization.CultureInfo.InvariantCulture) + " (horário de Brasília)"
              : "não informada na assinatura", 9.5);
            // Unreadable entries show the reader's message. Readable ones distinguish full-file
            // coverage, partial coverage and a failed check.
            string integ = !s.Readable ? s.Problem
              : (s.Intact
                  ? (s.CoversWholeFile ? "confere com o documento (nada foi acrescentado depois desta assinatura)"
                      : "confere com o conteúdo que ela cobre (houve assinaturas ou acréscimos depois)")
                  : "NÃO CONFERE: o conteúdo coberto por esta assinatura foi alterado depois de assinado (" + s.Problem + ")");
            field("Integridade", integ, 9.5);
            y -= 10;
          }
          if (y - 100 < Bottom) newPage(false);
          section("COMO CONFERIR");
          foreach (string l in SignatureSheet.Wrap(g,
            "Este relatório resume as assinaturas encontradas no arquivo e confere se cada uma continua íntegra. A validade jurídica completa (cadeia de certificação da ICP-Brasil e situação de cada certificado) deve ser conferida no Validador de Conformidade do ITI, em validar.iti.gov.br, ou no Adobe Reader, clicando em cada assinatura.", 9.5, false, PW - 2 * M)) {
            Txt(s => o.Append(s), l, M, y, 9.5, false, "0.02 0.05 0.15");
            y -= 14;
          }
          // The last page is flushed here, because newPage only flushes when a further page
          // starts.
          Footer(o, version, br);
          contents.Add(o.ToString());
        }
      }
      return Assemble(contents);
    }

    /// <summary>
    /// Draws a rule at y 56 and a one-line note at y 42, both below Bottom, so body text stays
    /// above them.
    /// </summary>
    static void Footer(StringBuilder o, string version, DateTime brasilia) {
      o.Append("q 0.82 0.84 0.88 RG 0.6 w " + SignatureSheet.Num(M) + " 56 m " +
        SignatureSheet.Num(PW - M) + " 56 l S Q\n");
      o.Append("BT 0.45 0.47 0.52 rg /F1 7.5 Tf " + SignatureSheet.Num(M) + " 42 Td (" +
        SignatureSheet.Esc("Relatório gerado pelo Assinador GALVENIA " + (version ?? "") + " em " +
          brasilia.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) +
          " (Brasília) - assinador.example/assinador") + ") Tj ET\n");
    }

    /// <summary>
    /// Writes one unwrapped text line at absolute coordinates. F2 is chosen for bold text and F1
    /// otherwise, and the string passes through SignatureSheet.Esc.
    /// </summary>
    static void Txt(Action<string> append, string s, double x, double yy, double size, bool bold, string rgb) {
      append("BT " + rgb + " rg /" + (bold ? "F2" : "F1") + " " + SignatureSheet.Num(size) +
        " Tf " + SignatureSheet.Num(x) + " " + SignatureSheet.Num(yy) + " Td (" +
        SignatureSheet.Esc(s) + ") Tj ET\n");
    }

    /// <summary>
    /// Object numbers are fixed: 1 is the catalog, 2 the page tree, 3 and 4 the regular and bold
    /// fonts, and 5 and 6 the logo objects. Each page then takes a pair: page object 7+2i and
    /// content stream 8+2i. With two pages, Kids is "7 0 R 9 0 R".
    /// </summary>
    static byte[] Assemble(List<string> contents) {
      string logoA, logoB;
      Seal.LogoObjects(6, out logoA, out logoB);
      List<string> objs = new List<string> { null }; //objeto 0 não existe
      StringBuilder kids = new StringBuilder();
      for (int i = 0; i < contents.Count; i++) kids.Append((7 + i * 2) + " 0 R ");
      objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
      objs.Add("<< /Type /Pages /Kids [ " + kids.ToString().Trim() + " ] /Count " + contents.Count + " >>");
      objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
      objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
      objs.Add(logoA);
      objs.Add(logoB);
      for (int i = 0; i < contents.Count; i++) {
        objs.Add(SignatureSheet.PageObject(2, 0, 3, 4, 5, 8 + i * 2));
        objs.Add(SignatureSheet.StreamObject(contents[i]));
      }
      System.IO.MemoryStream outp = new System.IO.MemoryStream();
      // The second header line holds high-byte characters so tools treat the file as binary.
      // Latin-1 keeps every character at one byte, which the recorded offsets rely on.
      byte[] head = PdfLex.Latin1.GetBytes("%PDF-1.7\n%âãÏÓ\n");
      outp.Write(head, 0, head.Length);
      long[] offsets = new long[objs.Count];
      for (int i = 1; i < objs.Count; i++) {
        // Each object's start offset is recorded before it is written, for use in the
        // cross-reference table.
        offsets[i] = outp.Position;
        byte[] header = PdfLex.Latin1.GetBytes(i + " 0 obj\n" + objs[i] + "\nendobj\n");
        outp.Write(header, 0, header.Length);
      }
      long xref = outp.Position;
      // Every xref entry is a fixed 20-byte line. Entry 0 is the free head of the list, and /Size
      // counts it too.
      StringBuilder xr = new StringBuilder("xref\n0 " + objs.Count + "\n0000000000 65535 f \n");
      for (int i = 1; i < objs.Count; i++)
        xr.Append(offsets[i].ToString("0000000000") + " 00000 n \n");
      xr.Append("trailer\n<< /Size " + objs.Count + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
      byte[] t = PdfLex.Latin1.GetBytes(xr.ToString());
      outp.Write(t, 0, t.Length);
      return outp.ToArray();
    }
  }

}
