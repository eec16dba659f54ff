/*
 * Holds one signature's signer, certificate, time and check results as public fields with no
 * behavior; callers fill and read them directly.
 */
using System;

namespace PelroTor
{
    sealed class SigInfo
    {
        public int Number;
        public string Name;
        public string CpfCnpj;
        public string Issuer;
        public string Serial;
        public DateTime ValidFrom;
        public DateTime ValidUntil;
        public DateTime? SignedAtUtc;
        public bool Readable;
        public bool Intact;
        public string Problem;
        public bool CoversWholeFile;
    }
}
