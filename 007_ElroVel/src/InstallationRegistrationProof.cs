/*
 * Returns a Base64 SHA-256 digest over a domain label and the registration fields in fixed order.
 * BinaryWriter writes each field as a 4-byte little-endian length followed by UTF-8 bytes, and -1
 * stands for a null field.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElroVel
{
    internal static class InstallationRegistrationProof
    {
        public static string Hash(string id, string wechatId, string nickname, string phone,
            string referrer, int clientVersion, long systemVersion, long machineCode,
            string publicKey, long issuedAt, string nonce)
        {
            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, utf8))
            {
                string[] parts = { "sqbb-installation-registration-v1", id, wechatId,
                    nickname, phone, referrer,
                    clientVersion.ToString(CultureInfo.InvariantCulture),
                    systemVersion.ToString(CultureInfo.InvariantCulture),
                    machineCode.ToString(CultureInfo.InvariantCulture), publicKey,
                    issuedAt.ToString(CultureInfo.InvariantCulture), nonce };
                foreach (string part in parts)
                {
                    if (part == null)
                    {
                        // A length of -1 cannot occur for real bytes, so null differs from an
                        // empty string, which writes 0.
                        writer.Write(-1);
                    }
                    else
                    {
                        // Counted in chars before encoding; an unpaired surrogate makes GetBytes
                        // throw.
                        if (part.Length > 4096)
                            throw new ArgumentException("建档证明字段过长");
                        byte[] bytes = utf8.GetBytes(part);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                    // Checked after each field is written, so the exception fires once a field
                    // pushes the total past 65536 bytes.
                    if (buffer.Length > 65536)
                        throw new ArgumentException("建档证明过长");
                }
                // Flushes the writer so everything written through it is in the buffer before
                // ToArray.
                writer.Flush();
                using (SHA256 sha = SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(buffer.ToArray()));
            }
        }
    }
}
