/*
 * Turns a license key into a short URL-safe token, and finds the local IPv4 address used for
 * outbound traffic. The key is normalized before hashing, so spellings that differ only in case,
 * whitespace or GUID layout give the same token.
 */
using MidaDex;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenteBex.Printers
{
    public static class FiscalTools
    {
        public static string GetLicenseHash(string licenseKey)
        {
            licenseKey = NormalizeLicenseKey(licenseKey);
            using (SHA256 sHA = SHA256.Create())
            {
                // The first 12 of the 32 SHA-256 bytes encode to exactly 16 Base64 characters with
                // no padding. Swapping '+' and '/' for '-' and '_' lets the token sit in a URL
                // path.
                string base64 = Convert.ToBase64String(sHA.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)).Take(12).ToArray());
                return base64.Replace('+', '-').Replace('/', '_').Replace("=", "");
            }
        }

        // Klucz licencji porównywany/haszowany bez wrażliwości na wielkość liter, obwiednię "{}" i spacje —
        // inaczej ten sam klucz daje dwa różne hasze.
        public static string NormalizeLicenseKey(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
                return string.Empty;
            StringBuilder sb = new StringBuilder(licenseKey.Length);
            foreach (char c in licenseKey)
                if (!char.IsWhiteSpace(c))
                    sb.Append(c);
            string key = sb.ToString().ToLowerInvariant();
            // A key that parses as a GUID, with or without braces or hyphens, is rewritten in the
            // hyphenated 36-character form. Any other key stays lowercased with its whitespace
            // removed.
            return Guid.TryParse(key, out Guid guid) ? guid.ToString("D") : key;
        }

        public static string GetIpAddress()
        {
            // If creating the socket or Connect throws, for example with no IPv4 route, this value
            // is returned unchanged, so callers get an empty string instead of an exception.
            string ipAddress = "";
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    // Połączenie UDP nie wysyła pakietów — ustala tylko, którego lokalnego adresu IPv4
                    // system użyłby do ruchu wychodzącego.
                    socket.Connect("8.8.8.8", 65530);
                    ipAddress = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                }
                return ipAddress;
            }
            catch (Exception)
            {
                return ipAddress;
            }
        }
    }
}
