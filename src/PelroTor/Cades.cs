using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PelroTor
{
    internal static class Cades
    {
        const string OidSha256 = "2.16.840.1.101.3.4.2.1";
        const string OidSha256Rsa = "1.2.840.113549.1.1.11";
        const string OidData = "1.2.840.113549.1.7.1";
        const string OidSignedData = "1.2.840.113549.1.7.2";
        const string PolicyOid = "2.16.76.1.7.1.1.2.4";
        const string PolicyHashHex = "1f3c904c44c392feef447e21faa7a04e85d9c0153346320f557b7042af5dcf13";
        const string PolicyUri = "http://politicas.icpbrasil.gov.br/PA_AD_RB_v2_4.der";

        static byte[] Attr(string oid, byte[] value) { return Der.Seq(Der.Oid(oid), Der.Set(value)); }

        static byte[] Hex(string h)
        {
            var b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }

        static int Compare(byte[] x, byte[] y)
        {
            int n = Math.Min(x.Length, y.Length);
            for (int i = 0; i < n; i++) if (x[i] != y[i]) return x[i] - y[i];
            return x.Length - y.Length;
        }

        // Extract issuer Name (SEQ content) and serial INTEGER content from an X.509 DER Certificate
        static void IssuerAndSerial(byte[] cert, out byte[] issuer, out byte[] serial)
        {
            int t, cstart, clen;
            // Certificate -> tbsCertificate
            Der.Read(cert, 0, out t, out cstart, out clen);
            int p = cstart;
            // tbsCertificate
            Der.Read(cert, p, out t, out cstart, out clen);
            p = cstart;
            // version [0] optional
            int next = Der.Read(cert, p, out t, out cstart, out clen);
            if (t == 0xA0) { p = next; next = Der.Read(cert, p, out t, out cstart, out clen); }
            // serialNumber INTEGER
            serial = Der.Slice(cert, p, next);
            p = next;
            // signature AlgorithmIdentifier
            p = Der.Read(cert, p, out t, out cstart, out clen);
            // issuer Name
            next = Der.Read(cert, p, out t, out cstart, out clen);
            issuer = Der.Slice(cert, p, next);
        }

        public static byte[] Build(byte[] contentDigest, X509Certificate2 signer, List<byte[]> chainDer,
                                   RSA rsa, DateTime signingTime)
        {
            byte[] issuer, serial;
            IssuerAndSerial(signer.RawData, out issuer, out serial);
            byte[] certHash;
            using (var sha = SHA256.Create()) certHash = sha.ComputeHash(signer.RawData);
            byte[] essCert = Der.Seq(Der.Seq(Der.Seq(Der.Octets(certHash), Der.Seq(Der.Seq(Der.Tlv(0xA4, issuer)), serial))));
            byte[] sigPolicyInfo = Der.Seq(Der.Oid(PolicyOid), Der.Seq(Der.Seq(Der.Oid(OidSha256)),
                Der.Octets(Hex(PolicyHashHex))), Der.Seq(Der.Seq(Der.Oid("1.2.840.113549.1.9.16.5.1"), Der.Ia5(PolicyUri))));
            var attrs = new List<byte[]>();
            attrs.Add(Attr("1.2.840.113549.1.9.3", Der.Oid(OidData)));
            attrs.Add(Attr("1.2.840.113549.1.9.5", Der.UtcTime(signingTime)));
            attrs.Add(Attr("1.2.840.113549.1.9.4", Der.Octets(contentDigest)));
            attrs.Add(Attr("1.2.840.113549.1.9.16.2.47", essCert));
            attrs.Add(Attr("1.2.840.113549.1.9.16.2.15", sigPolicyInfo));
            attrs.Sort(Compare);
            byte[] attrSet = Der.Cat(attrs.ToArray());
            byte[] toSign = Der.Tlv(0x31, attrSet);
            byte[] sig = rsa.SignData(toSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            byte[] algSha = Der.Seq(Der.Oid(OidSha256), Der.Null());
            byte[] signerInfo = Der.Seq(Der.Int(1), Der.Seq(issuer, serial), algSha,
                Der.Tlv(0xA0, attrSet), Der.Seq(Der.Oid(OidSha256Rsa), Der.Null()), Der.Octets(sig));
            byte[] certSeq = Der.Tlv(0xA0, chainDer.Count == 0 ? new[] { signer.RawData } : chainDer.ToArray());
            byte[] signedData = Der.Seq(Der.Int(1), Der.Set(algSha), Der.Seq(Der.Oid(OidData)), certSeq, Der.Set(signerInfo));
            return Der.Seq(Der.Oid(OidSignedData), Der.Tlv(0xA0, signedData));
        }
    }
}
