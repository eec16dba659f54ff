/*
 * Counts free signatures used on this machine. The count is kept as "n;tag" in two places, a file
 * under local app data and a current-user registry value. Reading takes the larger of the two, and
 * a value whose HMAC tag does not match counts as the full Limit. Add reads, adds and writes the
 * same text back to both places.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PelroTor
{
    static class Quota
    {
        public const int Limit = 5;
        public const string SignupUrl = "https://galvenia.example/login?modo=criar&origem=assinador";
        const string RegPath = @"Software\GALVENIA";
        const string FileName = "uso.dat";
        const string RegName = "Uso";

        static string FilePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GALVENIA", FileName);
        }

        /// <summary>
        /// HMAC-SHA256 over "n=" plus the number, as lowercase hex cut to the first 24 characters
        /// (12 bytes).
        /// </summary>
        static string Mac(int n)
        {
            using (var h = new HMACSHA256(Key))
                return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("n=" + n))).Replace("-", "").ToLowerInvariant().Substring(0, 24);
        }

        static string Pack(int n)
        {
            return n + ";" + Mac(n);
        }

        // Valor válido -> o número. Vazio (nunca gravado) -> -1. Adulterado ou ilegível -> o teto cheio.
        static int Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return -1;
            try
            {
                var parts = s.Trim().Split(';');
                int n;
                // "3;" followed by the matching tag gives 3; "7" alone, a wrong tag or a number of
                // 100000 or more gives Limit, which is 5.
                if (parts.Length == 2 && int.TryParse(parts[0], out n) && n >= 0 && n < 100000 && string.Equals(parts[1], Mac(n), StringComparison.Ordinal))
                    return n;
            }
            catch (Exception) { }
            return Limit;
        }

        static string ReadFile()
        {
            try
            {
                var p = FilePath();
                return File.Exists(p) ? File.ReadAllText(p) : null;
            }
            catch (Exception) { return null; }
        }

        static string ReadReg()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                    return k == null ? null : k.GetValue(RegName) as string;
            }
            catch (Exception) { return null; }
        }

        public static int Used()
        {
            // Both sources missing gives max(-1, -1), floored to 0. File 2 and registry 4 gives 4,
            // so losing or rolling back one copy never lowers the count.
            return Math.Max(0, Math.Max(Parse(ReadFile()), Parse(ReadReg())));
        }

        public static int Remaining()
        {
            // Never negative: a Used of 7 against a Limit of 5 gives 0.
            return Math.Max(0, Limit - Used());
        }

        // Lê o maior dos dois lugares, soma, e grava nos dois (sobe o que ficou defasado).
        public static void Add(int count)
        {
            if (count <= 0) return;
            Set(Used() + count);
        }

        /// <summary>
        /// Both places get the same packed text; each write has its own try, so if one fails the
        /// other is still updated.
        /// </summary>
        static void Set(int n)
        {
            var packed = Pack(n);
            try
            {
                var p = FilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, packed);
            }
            catch (Exception ex) { Log.Write("contador: não gravou o arquivo: " + ex.Message); }
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                    k.SetValue(RegName, packed);
            }
            catch (Exception ex) { Log.Write("contador: não gravou o registro: " + ex.Message); }
        }

        /// <summary>
        /// Every Mac call uses this key, so changing it makes each stored value fail the check and
        /// read as Limit.
        /// </summary>
        static readonly byte[] Key = Encoding.UTF8.GetBytes("QUOTA_HMAC_KEY_PLACEHOLDER");
    }
}
