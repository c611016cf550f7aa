using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace QuaviBex.Licensing
{
    /// <summary>
    /// Identifies this machine to the licence service.
    /// </summary>
    public static class DeviceFingerprintProvider
    {
        /// <summary>
        /// A salted SHA-256 of the machine's identifiers (name, OS platform and architecture),
        /// as hex: the same for the same machine and salt, another for another salt.
        /// </summary>
        public static string BuildDeviceId(string salt)
        {
            var identifiers = string.Join("|",
                salt ?? string.Empty,
                Environment.MachineName,
                Environment.OSVersion.Platform,
                RuntimeInformation.OSArchitecture);
            using (var sha = SHA256.Create())
            {
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(identifiers))).ToLowerInvariant();
            }
        }

        /// <summary>The machine's name, as its user knows it.</summary>
        public static string BuildDisplayName() => Environment.MachineName;
    }
}
