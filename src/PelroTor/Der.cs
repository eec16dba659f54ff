using System;
using System.Collections.Generic;
using System.Text;

namespace PelroTor
{
    internal static class Der
    {
        public static byte[] Len(int n)
        {
            if (n < 128) return new[] { (byte)n };
            if (n < 256) return new byte[] { 0x81, (byte)n };
            if (n < 65536) return new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return new byte[] { 0x83, (byte)(n >> 16), (byte)(n >> 8), (byte)n };
        }

        public static byte[] Cat(params byte[][] parts)
        {
            int total = 0;
            foreach (var p in parts) total += p.Length;
            var o = new byte[total];
            int pos = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, o, pos, p.Length); pos += p.Length; }
            return o;
        }

        public static byte[] Tlv(byte tag, params byte[][] content)
        {
            var c = Cat(content);
            return Cat(new[] { tag }, Len(c.Length), c);
        }

        public static byte[] Seq(params byte[][] c) { return Tlv(0x30, c); }
        public static byte[] Set(params byte[][] c) { return Tlv(0x31, c); }
        public static byte[] Octets(byte[] v) { return Tlv(0x04, v); }
        public static byte[] Null() { return new byte[] { 0x05, 0x00 }; }
        public static byte[] Int(int v) { return Tlv(0x02, new[] { (byte)v }); }
        public static byte[] Ia5(string s) { return Tlv(0x16, Encoding.ASCII.GetBytes(s)); }

        public static byte[] Oid(string dotted)
        {
            var p = dotted.Split('.');
            var outb = new List<byte>();
            outb.Add((byte)(int.Parse(p[0]) * 40 + int.Parse(p[1])));
            for (int i = 2; i < p.Length; i++)
            {
                long v = long.Parse(p[i]);
                var s = new Stack<byte>();
                s.Push((byte)(v & 0x7F));
                v >>= 7;
                while (v > 0) { s.Push((byte)((v & 0x7F) | 0x80)); v >>= 7; }
                outb.AddRange(s);
            }
            return Tlv(0x06, outb.ToArray());
        }

        public static byte[] UtcTime(DateTime t)
        {
            return Tlv(0x17, Encoding.ASCII.GetBytes(t.ToUniversalTime().ToString("yyMMddHHmmss") + "Z"));
        }

        // Parse header: tag, contentStart, contentLen
        public static int Read(byte[] b, int p, out int tag, out int contentStart, out int contentLen)
        {
            tag = b[p];
            int lb = b[p + 1], hdr = 2;
            if (lb >= 128)
            {
                int n = lb & 0x7F; lb = 0;
                for (int i = 0; i < n; i++) lb = (lb << 8) | b[p + 2 + i];
                hdr = 2 + n;
            }
            contentStart = p + hdr;
            contentLen = lb;
            return contentStart + lb;
        }

        public static byte[] Slice(byte[] b, int s, int e)
        {
            var o = new byte[e - s];
            Buffer.BlockCopy(b, s, o, 0, o.Length);
            return o;
        }
    }
}
