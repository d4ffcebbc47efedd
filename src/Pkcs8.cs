using System;
using System.Security.Cryptography;

namespace HSPI_TaskerLink
{
    /// <summary>
    /// Reads the PKCS#8 PEM key of a service-account file, which .NET Framework 4.6.2 cannot import.
    /// </summary>
    internal static class Pkcs8
    {
        public static RSAParameters ReadRsaPrivateKey(string pem)
        {
            try
            {
                const string begin = "-----BEGIN PRIVATE KEY-----";
                int start = pem.IndexOf(begin, StringComparison.Ordinal) + begin.Length;
                int end = pem.IndexOf("-----END PRIVATE KEY-----", StringComparison.Ordinal);
                if (start < begin.Length || end < start)
                    throw new FormatException("no PRIVATE KEY armour");
                byte[] der = Convert.FromBase64String(pem.Substring(start, end - start));

                // PrivateKeyInfo: SEQUENCE { version, AlgorithmIdentifier, OCTET STRING { RSAPrivateKey } }
                int pos = 0;
                Header(der, ref pos, 0x30);
                Integer(der, ref pos, 0);
                int algorithm = Header(der, ref pos, 0x30);
                pos += algorithm;
                Header(der, ref pos, 0x04);
                // RSAPrivateKey: SEQUENCE { version, n, e, d, p, q, dp, dq, qinv }
                Header(der, ref pos, 0x30);
                Integer(der, ref pos, 0);
                var key = new RSAParameters { Modulus = Integer(der, ref pos, 0), Exponent = Integer(der, ref pos, 0) };
                // RSACryptoServiceProvider.ImportParameters insists on D as long as the modulus and
                // the rest half that.
                int half = (key.Modulus.Length + 1) / 2;
                key.D = Integer(der, ref pos, key.Modulus.Length);
                key.P = Integer(der, ref pos, half);
                key.Q = Integer(der, ref pos, half);
                key.DP = Integer(der, ref pos, half);
                key.DQ = Integer(der, ref pos, half);
                key.InverseQ = Integer(der, ref pos, half);
                return key;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("The service account private_key is not a PKCS#8 RSA key: " + e.Message, e);
            }
        }

        // Reads a tag and its DER length; pos is left at the contents.
        private static int Header(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag)
                throw new FormatException("unexpected DER tag at byte " + (pos - 1));
            int length = der[pos++];
            if (length < 0x80)
                return length;
            int count = length & 0x7F;
            for (length = 0; count > 0; count--)
                length = (length << 8) | der[pos++];
            return length;
        }

        // Reads an unsigned INTEGER without DER's leading zero, left-padded to size bytes.
        private static byte[] Integer(byte[] der, ref int pos, int size)
        {
            int length = Header(der, ref pos, 0x02);
            int first = pos;
            pos += length;
            while (first < pos - 1 && der[first] == 0)
                first++;
            int count = pos - first;
            if (size > 0 && count > size)
                throw new FormatException("an INTEGER is longer than the modulus allows");
            byte[] value = new byte[Math.Max(count, size)];
            Array.Copy(der, first, value, value.Length - count, count);
            return value;
        }
    }
}
