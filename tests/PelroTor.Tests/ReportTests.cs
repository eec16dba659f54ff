using Xunit;

namespace PelroTor.Tests
{
    // Job 7: o relatório de assinaturas de um PDF.
    public class ReportTests
    {
        [Fact]
        public void BuildsAReportOnlyForASignedPdf()
        {
            byte[] pdf = TestPdf.Plain(1);
            byte[] signed = SignPdfTests.Sign(pdf, null, new SheetInfo { Enabled = false });

            byte[] report = SignatureReport.Build(signed, "contrato_assinado.pdf", "1.4.0");

            Assert.Single(Seal.ListPages(new PdfFile(report)));
            Assert.Null(SignatureReport.Build(pdf, "contrato.pdf", "1.4.0"));
        }
    }
}
