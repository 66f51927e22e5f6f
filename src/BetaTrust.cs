/*
 * Checks that a byte array carries a valid RSA signature made with the private half of the
 * embedded public key, and throws when it does not, so callers can reject data before using it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
namespace CalreRo
{
    internal static class BetaTrust
    {
        internal static readonly string PublicKey = "<RSAKeyValue><Modulus>zM4F8hBSkKHNxQYOdGCjlCxhJ31MoI2N8F3V36WDay4zrNKT9ptZ031Gu8bw83Z77vZA7rTEv1Iot8/9OOocyuLgTIovto+zGs98P9j6mrB+eRgniKp+WqE+CWp5wgPmmyzr+NaQ3YSNRIgbugmospTaXS7qd4ZWZHocEbarqpQspkh249E0xr+8yUi4Ia2f25BDbAxChRf7sjb/45TSol4U3JzDYb736GnzgBmKBlI66B2BSeNgdzQwaGCDIM507m+9yweyFly3ZVLNvbbRWohjXRGyw9+WVxDfIlqTr8uNNCLY28WYlzv0fWfGKleYPr+yOFTEQs0jxtpm4xKNXRTvHPXLBUQrwNZ6d/UZQV2Dv00Jm5ygSoRNjm+FCmXoFCgBE8N7PfjG9Jw2wQcyCndlkdvWK8Xc5MuTTkTS1pVNr6jSStoGz4chAxBGJOj3LaEdqt+r5HwKMbwYI1egElxrgS7S1Wf3rdqI2m3wNgDpY/TXYpEafYv6aX6Q6Huh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// The method returns normally on success; every failure surfaces as an exception.
        /// </summary>
        internal static void Verify(byte[] bytes, string signature)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The key is not persisted, so the provider never stores it in the machine's key
                // container. Only public parameters are loaded, so this object can verify but
                // never sign.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(PublicKey);
                // The Base64 signature is trimmed so surrounding whitespace or newlines do not
                // break decoding, then checked as PKCS#1 v1.5 over SHA-256.
                if (!rsa.VerifyData(bytes, "SHA256", Convert.FromBase64String(signature.Trim()))) throw new InvalidDataException("Assinatura da atualização inválida.");
            }
        }
    }
}
