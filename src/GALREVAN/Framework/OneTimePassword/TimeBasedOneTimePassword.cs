/*
 * Computes a six-digit time-based code from a secret string. The Unix time divided by timeStep
 * becomes a big-endian 8-byte counter, which is hashed with HMAC-SHA1 under the secret's UTF-8
 * bytes.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace GALREVAN.Framework.OneTimePassword
{
    public static class TimeBasedOneTimePassword
    {
        // RFC 6238 TOTP over RFC 4226 HOTP: HMAC-SHA1 keyed with the secret's UTF-8 bytes, 6 digits.
        public static string GetOTP(string secret, int timeStep)
        {
            var counter = new byte[8];
            // Integer division means every second in one window gives the same counter: with
            // timeStep 300, seconds 900 to 1199 all give 3. A timeStep of zero throws.
            BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / timeStep);
            byte[] hash = HMACSHA1.HashData(Encoding.UTF8.GetBytes(secret), counter);
            // The low nibble gives offsets 0 to 15, so the four bytes read end within the 20-byte
            // hash.
            int offset = hash[hash.Length - 1] & 0x0F;
            int binary = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(offset)) & 0x7FFFFFFF;
            // Keeps the last six decimal digits, zero-padded: 1234567 becomes "234567" and 42
            // becomes "000042".
            return (binary % 1000000).ToString("D6");
        }
    }
}
