using System;
using System.Security.Cryptography;
using System.Text;

namespace AlnoRex.Licensing
{
    /// <summary>
    /// Identifies this machine and user for the server (machine_id, seat_id, feedback client_hash)
    /// without sending the names themselves.
    /// </summary>
    internal sealed class ArcMachineIdProvider
    {
        /// <summary>
        /// Hex SHA-256 of machine name and user domain; the same on every call on one machine.
        /// </summary>
        public string BuildMachineId()
        {
            var material = (Environment.MachineName ?? string.Empty).Trim().ToUpperInvariant()
                           + "|" + (Environment.UserDomainName ?? string.Empty).Trim().ToUpperInvariant();
            using (var sha256 = SHA256.Create())
            {
                return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
            }
        }
    }
}
