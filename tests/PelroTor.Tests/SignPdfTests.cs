using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace PelroTor.Tests
{
    // Assinar PDFs (jobs 5 e 6) e as regras do PdfSigner e do PdfFile em que eles se apoiam.
    public class SignPdfTests
    {
        static readonly System.Security.Cryptography.X509Certificates.X509Certificate2 Cert = TestPdf.Cert();

        // Como MainWindow.SignFiles chama o PdfSigner.
        internal static byte[] Sign(byte[] pdf, SealPlace seal, SheetInfo sheet, List<SealPlace> pending = null, PendingField into = null)
        {
            return PdfSigner.Sign(pdf, Cert, Program.ChainDer(Cert), Program.HolderName(Cert), seal, sheet, pending, into);
        }

        static SealPlace Place(int page, double u0, double v0, double w, double h)
        {
            return new SealPlace { Page = page, U0 = u0, V0 = v0, U1 = u0 + w / 595, V1 = v0 + h / 842 };
        }

        static SheetInfo Sheet(bool enabled, int expected = 1, bool allowOnSigned = false)
        {
            return new SheetInfo { Enabled = enabled, AllowOnSigned = allowOnSigned, Expected = expected, FileName = "contrato.pdf", Version = "1.4.0" };
        }

        static void AssertValid(byte[] signed, int signatures)
        {
            List<SigInfo> sigs = SignatureReader.Read(signed);
            Assert.Equal(signatures, sigs.Count);
            Assert.All(sigs, s => Assert.True(s.Intact, s.Problem));
            Assert.True(sigs.Last().CoversWholeFile);
        }

        // Job 5
        [Fact]
        public void SignsWithSealSheetAndFooter()
        {
            var sheet = Sheet(true);
            byte[] output = Sign(TestPdf.Plain(2), Place(1, 0.5, 0.8, 200, 54), sheet);

            AssertValid(output, 1);
            Assert.Equal("FULANA DE TESTE", SignatureReader.Read(output)[0].Name);
            Assert.Equal(3, Seal.ListPages(new PdfFile(output)).Count);
            Assert.True(sheet.Added);
            Assert.True(sheet.FooterAdded);
        }

        // Job 6: reserva lugares para os próximos e depois assina no primeiro deles.
        [Fact]
        public void SignsIntoAReservedPlace()
        {
            byte[] pdf = TestPdf.Plain(2);
            var others = new List<SealPlace> { Place(1, 0.1, 0.5, 120, 40), Place(2, 0.5, 0.6, 200, 54) };
            byte[] first = Sign(pdf, Place(1, 0.5, 0.8, 200, 54), Sheet(true, others.Count + 1), others);

            List<PendingField> free = PendingFields.Find(new PdfFile(first));
            Assert.Equal(new[] { 2, 3 }, free.Select(f => f.Index));
            Assert.Equal(new[] { 1, 2 }, free.Select(f => f.Page));
            // Com mais de um lugar livre o diálogo propõe "outras pessoas", mas "só eu" ainda vale.
            using (var modeDlg = new SignModeDialog(1, 1, free.Count))
            {
                Assert.Equal(SignMode.OthersAfter, modeDlg.Mode);
                modeDlg.Show();
                modeDlg.Controls.OfType<System.Windows.Forms.RadioButton>().First(b => b.Text.StartsWith("Só eu")).PerformClick();
                Assert.Equal(SignMode.Alone, modeDlg.Mode);
            }
            List<PageGeo> geos = Seal.ListPages(new PdfFile(pdf));
            for (int i = 0; i < 2; i++)
            {
                double x1, y1, x2, y2, w, h;
                Seal.RectFor(geos[i], others[i], out x1, out y1, out x2, out y2, out w, out h);
                Assert.Equal(new[] { x1, y1, x2, y2 }.Select(v => Math.Round(v, 2)), new[] { free[i].X1, free[i].Y1, free[i].X2, free[i].Y2 });
            }

            byte[] second = Sign(first, null, Sheet(false), null, free[0]);

            AssertValid(second, 2);
            Assert.Equal(new[] { 3 }, PendingFields.Find(new PdfFile(second)).Select(f => f.Index));
        }

        [Fact]
        public void PdfSignerRules()
        {
            byte[] pdf = TestPdf.Plain(1);
            var tooSmall = Assert.Throws<PdfException>(() => Sign(pdf, Place(1, 0.5, 0.5, 10, 5), Sheet(false)));
            Assert.Equal("A área escolhida para o selo é pequena demais.", tooSmall.Message);
            var noSeal = Assert.Throws<PdfException>(() => Sign(pdf, null, Sheet(false), new List<SealPlace> { Place(1, 0.1, 0.5, 120, 40) }));
            Assert.StartsWith("A reserva de lugares", noSeal.Message);

            // Folha sobre um PDF já assinado: só com AllowOnSigned; e nunca uma segunda folha.
            byte[] signed = Sign(pdf, Place(1, 0.5, 0.8, 200, 54), Sheet(false));
            var refused = Sheet(true);
            Sign(signed, Place(1, 0.1, 0.8, 200, 54), refused);
            Assert.False(refused.Added);
            Assert.Contains("já tem assinatura", refused.SkippedReason);
            var allowed = Sheet(true, 2, true);
            allowed.PriorSignatures = 1;
            byte[] withSheet = Sign(signed, Place(1, 0.1, 0.8, 200, 54), allowed);
            Assert.True(allowed.Added);
            Assert.Contains("3 no total. Esta é a 2ª;", PdfLex.Latin1.GetString(withSheet));
            var again = Sheet(true, 3, true);
            Sign(withSheet, Place(1, 0.1, 0.6, 200, 54), again);
            Assert.False(again.Added);
            Assert.Equal("o documento já tem a folha de assinatura do GALVENIA", again.SkippedReason);

            // Folha ao assinar num lugar reservado: o rodapé só conta como posto se estiver nas páginas.
            byte[] reserved = Sign(pdf, Place(1, 0.5, 0.8, 200, 54), Sheet(false), new List<SealPlace> { Place(1, 0.1, 0.5, 120, 40) });
            var intoSheet = Sheet(true, 2, true);
            byte[] filled = Sign(reserved, null, intoSheet, null, PendingFields.Find(new PdfFile(reserved))[0]);
            Assert.True(intoSheet.Added);
            Assert.Equal(intoSheet.FooterAdded, Seal.ListPages(new PdfFile(filled))[0].Y0 < 0);

            // Um byte assinado mudado depois: a assinatura não confere mais.
            byte[] changed = (byte[])withSheet.Clone();
            int at = PdfLex.Latin1.GetString(changed).IndexOf("(Pagina 1)", StringComparison.Ordinal);
            changed[at + 7] = (byte)'7';
            List<SigInfo> broken = SignatureReader.Read(changed);
            Assert.Equal(2, broken.Count);
            Assert.All(broken, s => Assert.False(s.Intact));
        }

        [Fact]
        public void PdfFileRules()
        {
            // Offsets trocados na xref (cada um aponta outro objeto): o recuperador remonta a estrutura.
            string plain = PdfLex.Latin1.GetString(TestPdf.Plain(2));
            var offsets = Regex.Matches(plain, @"(\d{10}) 00000 n").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            int k = 0;
            string swapped = Regex.Replace(plain, @"(\d{10}) 00000 n", m => offsets[offsets.Count - 1 - k++] + " 00000 n");
            byte[] recovered = Sign(PdfLex.Latin1.GetBytes(swapped), Place(1, 0.5, 0.8, 200, 54), Sheet(false));
            AssertValid(recovered, 1);

            // Xref em fluxo e objetos comprimidos: a seção nova também é um fluxo.
            byte[] fromStream = Sign(TestPdf.XrefStream(), Place(1, 0.5, 0.8, 200, 54), Sheet(true));
            AssertValid(fromStream, 1);
            var reread = new PdfFile(fromStream);
            Assert.True(reread.LastIsXrefStream);
            Assert.Equal(2, Seal.ListPages(reread).Count);
            // O mesmo com o startxref errado: o recuperador acha o Root no /XRef e o catálogo comprimido.
            string xrefStream = PdfLex.Latin1.GetString(TestPdf.XrefStream());
            string wrongStart = Regex.Replace(xrefStream, @"startxref\n\d+", "startxref\n9");
            byte[] fromDamaged = Sign(PdfLex.Latin1.GetBytes(wrongStart), Place(1, 0.5, 0.8, 200, 54), Sheet(true));
            AssertValid(fromDamaged, 1);
            Assert.Contains("/Helvetica", new PdfFile(fromDamaged).GetObjText(3));

            string encrypted = PdfLex.Latin1.GetString(TestPdf.Plain(1)).Replace("/Root 1 0 R >>", "/Root 1 0 R /Encrypt 9 0 R >>");
            var locked = Assert.Throws<PdfException>(() => Sign(PdfLex.Latin1.GetBytes(encrypted), null, Sheet(false)));
            Assert.StartsWith("Este PDF é protegido", locked.Message);

            var notPdf = Assert.Throws<PdfException>(() => Sign(Encoding.ASCII.GetBytes("isto não é um PDF"), null, Sheet(false)));
            Assert.StartsWith("Não consegui ler a estrutura deste PDF", notPdf.Message);
            byte[] noPages = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n");
            var damaged = Assert.Throws<PdfException>(() => Sign(noPages, null, Sheet(false)));
            Assert.Contains("salve de novo", damaged.Message);
        }
    }
}
