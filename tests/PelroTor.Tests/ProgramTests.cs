using System;
using System.IO;
using Xunit;

namespace PelroTor.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void OutputAndReportNamesAreNumberedWhenTaken()
        {
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            foreach (string f in Directory.GetFiles(downloads)) File.Delete(f);

            string signed = Program.OutputPath("/outra/pasta/contrato.pdf");
            Assert.Equal(Path.Combine(downloads, "contrato_assinado.pdf"), signed);
            File.WriteAllText(signed, "");
            Assert.Equal(Path.Combine(downloads, "contrato_assinado (2).pdf"), Program.OutputPath("/outra/pasta/contrato.pdf"));

            string report = Program.ReportPath(signed);
            Assert.Equal(Path.Combine(downloads, "contrato_assinado_relatorio-de-assinaturas.pdf"), report);
            File.WriteAllText(report, "");
            Assert.Equal(Path.Combine(downloads, "contrato_assinado_relatorio-de-assinaturas (2).pdf"), Program.ReportPath(signed));
        }

        [Fact]
        public void HolderNameAndDocumentComeFromTheIcpBrasilName()
        {
            var person = TestPdf.CertNamed("FULANA DE TESTE:12345678909");
            Assert.Equal("FULANA DE TESTE", Program.HolderName(person));
            Assert.Equal("CPF 123.456.789-09", Program.HolderDoc(person));

            var company = TestPdf.CertNamed("EMPRESA TEST:12345678000195");
            Assert.Equal("EMPRESA TEST", Program.HolderName(company));
            Assert.Equal("CNPJ 12.345.678/0001-95", Program.HolderDoc(company));

            var plain = TestPdf.CertNamed("FULANA DE TESTE SEM DOCUMEN");
            Assert.Equal("FULANA DE TESTE SEM DOCUMEN", Program.HolderName(plain));
            Assert.Null(Program.HolderDoc(plain));
        }
    }
}
