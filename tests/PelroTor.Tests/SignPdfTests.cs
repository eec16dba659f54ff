using System.Collections.Generic;
using Xunit;

namespace PelroTor.Tests
{
    public class SignPdfTests
    {
        // Job 5: como MainWindow.SignFiles chama o PdfSigner, com selo e folha.
        [Fact]
        public void SignsWithSealSheetAndFooter()
        {
            var cert = TestPdf.Cert();
            var chainDer = Program.ChainDer(cert);
            string holder = Program.HolderName(cert);
            var seal = new SealPlace { Page = 1, U0 = 0.5, V0 = 0.8, U1 = 0.5 + 200.0 / 595, V1 = 0.8 + 54.0 / 842 };
            var sheet = new SheetInfo { Enabled = true, AllowOnSigned = false, PriorSignatures = 0, Expected = 1, FileName = "contrato.pdf", Version = "1.4.0" };

            byte[] output = PdfSigner.Sign(TestPdf.Plain(2), cert, chainDer, holder, seal, sheet, null, null);

            List<SigInfo> sigs = SignatureReader.Read(output);
            Assert.Single(sigs);
            Assert.True(sigs[0].Intact, sigs[0].Problem);
            Assert.True(sigs[0].CoversWholeFile);
            Assert.Equal("FULANA DE TESTE", sigs[0].Name);
            Assert.Equal(3, Seal.ListPages(new PdfFile(output)).Count);
            Assert.True(sheet.Added);
            Assert.True(sheet.FooterAdded);
        }
    }
}
