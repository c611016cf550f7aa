using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace QuaviBex.Licensing
{
    /// <summary>
    /// Checks a licence ticket against the product's public key before it is trusted or saved.
    /// </summary>
    public static class LicenseValidation
    {
        /// <summary>
        /// The product's public key (SubjectPublicKeyInfo, DER) is the maker's and is not part of this repository;
        /// official builds carry it. Without it no signature verifies, so no ticket passes.
        /// </summary>
        private static readonly byte[] ProductPublicKey = Array.Empty<byte>();

        public static void VerifySignatureOrThrow(LicenseTicket ticket)
        {
            if (ticket == null)
            {
                throw new InvalidOperationException("Сервер не вернул лицензию.");
            }
            if (string.IsNullOrWhiteSpace(ticket.Signature))
            {
                throw new InvalidOperationException("Лицензия не подписана.");
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(ticket.Signature.Trim());
            }
            catch (FormatException)
            {
                throw new InvalidOperationException("Подпись лицензии повреждена.");
            }

            if (ProductPublicKey.Length == 0)
            {
                throw new InvalidOperationException("Подпись лицензии не может быть проверена: в этой сборке нет открытого ключа QuaviBex.");
            }

            using (var rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(ProductPublicKey, out _);
                if (!rsa.VerifyData(SignedPayload(ticket), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    throw new InvalidOperationException("Подпись лицензии недействительна: лицензия изменена или выдана не QuaviBex.");
                }
            }
        }

        /// <summary>The ticket as compact JSON with the signature left empty.</summary>
        private static byte[] SignedPayload(LicenseTicket ticket)
        {
            var unsigned = JsonConvert.DeserializeObject<LicenseTicket>(JsonConvert.SerializeObject(ticket));
            unsigned.Signature = null;
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(unsigned, Formatting.None));
        }
    }
}
