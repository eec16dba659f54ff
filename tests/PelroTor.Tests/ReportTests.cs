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
            string text = PdfLex.Latin1.GetString(report);
            Assert.Contains("(FULANA DE TESTE)", text);
            Assert.Contains("(confere com o documento", text);
            Assert.DoesNotContain("NÃO CONFERE", text);
            Assert.Null(SignatureReport.Build(pdf, "contrato.pdf", "1.4.0"));

            // Um byte assinado mudado depois: o relatório diz que não confere.
            byte[] changed = (byte[])signed.Clone();
            changed[PdfLex.Latin1.GetString(changed).IndexOf("(Pagina 1)", System.StringComparison.Ordinal) + 7] = (byte)'7';
            string broken = PdfLex.Latin1.GetString(SignatureReport.Build(changed, "contrato_assinado.pdf", "1.4.0"));
            Assert.Contains("(NÃO CONFERE:", broken);
            Assert.DoesNotContain("confere com o documento", broken);
        }
    }
}
