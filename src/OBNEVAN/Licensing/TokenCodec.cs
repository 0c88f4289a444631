/*
 * Turns a LicenseToken into a two-part text token, the base64url payload and the base64url RSA
 * signature joined by '.', and checks such tokens with only the public key. Sign and TryVerify
 * both work on the UTF-8 bytes of ToPayload, using SHA-256 with PKCS#1 v1.5 padding. Check runs
 * TryVerify, then compares the device and the dates against a time the caller supplies.
 * ExportPublic and ParsePublic carry the public key as modulus.exponent in the same encoding.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace OBNEVAN.Licensing
{
    /// <summary>
    /// Signs and verifies a license by an RSA signature; verification needs only
    /// the public key.
    /// </summary>
    public static class TokenCodec
    {
        public static string Sign(LicenseToken t, RSA privateKey)
        {
            byte[] payload = Encoding.UTF8.GetBytes(t.ToPayload());
            byte[] sig = privateKey.SignData(
                payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Base64url never contains '.', so this separator splits the token back into exactly
            // two parts.
            return B64Url(payload) + "." + B64Url(sig);
        }

        public static bool TryVerify(
            string token, RSAParameters publicKey, out LicenseToken license)
        {
            license = null;
            // Every failure, whether bad base64, bad key parameters or a payload missing required
            // fields, ends in the catch and returns false with license null instead of throwing.
            try
            {
                if (string.IsNullOrWhiteSpace(token)) return false;
                var parts = token.Trim().Split('.');
                if (parts.Length != 2) return false;

                byte[] payload = FromB64Url(parts[0]);
                byte[] sig     = FromB64Url(parts[1]);

                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(publicKey);
                    // The signature is checked over the raw payload bytes before any parsing, so
                    // FromPayload only ever sees signed text.
                    if (!rsa.VerifyData(
                            payload, sig, HashAlgorithmName.SHA256,
                            RSASignaturePadding.Pkcs1))
                        return false;                       // forged / corrupted
                }
                license = LicenseToken.FromPayload(Encoding.UTF8.GetString(payload));
                return true;
            }
            catch { license = null; return false; }
        }

        /// <summary>Decide what to do with a (possibly cached) token right now.</summary>
        public static LicenseState Check(
            string token, RSAParameters publicKey, string deviceHash,
            DateTime nowUtc, out LicenseToken license)
        {
            // The checks run in a fixed order and the first failure wins: signature, device,
            // entitlement end, offline ceiling, clock check, refresh date.
            if (!TryVerify(token, publicKey, out license))
                return LicenseState.Invalid;
            // The device hashes must match exactly, including case.
            if (!string.Equals(license.DeviceHash, deviceHash, StringComparison.Ordinal))
                return LicenseState.WrongDevice;
            // DateTime comparison ignores Kind, so nowUtc must already be UTC to line up with the
            // UTC dates parsed from the payload.
            if (license.ExpiresAt.HasValue && nowUtc >= license.ExpiresAt.Value)
                return LicenseState.Expired;   // entitlement end date
            if (nowUtc >= license.ValidUntil)
                return LicenseState.OfflineTooLong;   // past the hard offline ceiling
            // Allows ten minutes of clock skew: with IssuedAt at 12:00, a time of 11:55 passes,
            // while 11:45 gives NeedsRefresh.
            if (nowUtc < license.IssuedAt.AddMinutes(-10))
                return LicenseState.NeedsRefresh;     // clock set back before issue time
            if (nowUtc >= license.RefreshDue)
                return LicenseState.NeedsRefresh;     // needs an online re-sync
            return LicenseState.Valid;
        }

        /// <summary>
        /// Unpadded base64url: '+' and '/' become '-' and '_', and the trailing '=' characters are
        /// dropped.
        /// </summary>
        public static string B64Url(byte[] b) =>
            Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] FromB64Url(string s)
        {
            string t = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that B64Url trimmed. A length with remainder 1 is not valid
            // base64, and FromBase64String throws FormatException on it.
            switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
            return Convert.FromBase64String(t);
        }

        public static string ExportPublic(RSA key)
        {
            // Passing false exports only the modulus and exponent, without the private parts.
            RSAParameters p = key.ExportParameters(false);
            return B64Url(p.Modulus) + "." + B64Url(p.Exponent);
        }

        public static RSAParameters ParsePublic(string line)
        {
            // Expects the modulus.exponent text written by ExportPublic; any parts after the
            // second are ignored.
            var p = line.Trim().Split('.');
            return new RSAParameters
            {
                Modulus  = FromB64Url(p[0]),
                Exponent = FromB64Url(p[1]),
            };
        }
    }
}
