using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PelroTor.Tests
{
    // Job 8: as 5 assinaturas gratuitas, no arquivo e no registro do perfil (HOME novo de tests/run).
    public class QuotaTests
    {
        static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALVENIA", "uso.dat");
        const string RegPath = @"Software\GALVENIA";

        static void Store(string file, string reg)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            if (file == null) File.Delete(FilePath);
            else File.WriteAllText(FilePath, file);
            using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                if (reg == null) k.DeleteValue("Uso", false);
                else k.SetValue("Uso", reg);
            }
        }

        [Fact]
        public void CountsFiveFreeSignatures()
        {
            Store(null, null);
            Assert.Equal(5, Quota.Remaining());
            for (int used = 1; used <= 5; used++)
            {
                Quota.Add(1);
                Assert.Equal(5 - used, Quota.Remaining());
            }
        }

        [Fact]
        public void TamperedOrStaleCountsDoNotGiveSignaturesBack()
        {
            Store(null, null);
            Quota.Add(1);
            string one = File.ReadAllText(FilePath);
            Quota.Add(2);
            string three = File.ReadAllText(FilePath);

            Store("0;" + three.Split(';')[1], null);
            Assert.Equal(0, Quota.Remaining());
            Store(one, three);
            Assert.Equal(2, Quota.Remaining());
            Store(three, one);
            Assert.Equal(2, Quota.Remaining());
        }
    }
}
