// Stand-in for the vendor's licensing service, which is not available here. It never accepts a
// licence, whatever the file, date or setting: there is no key, and every check refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace KoalaSolver
{
    public static class LicenseCheck
    {
        private static string _loadedPath;

        public static string DefaultLicensePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Koala", "koala.license");

        /// <summary>
        /// A stable identifier of this machine: a hash of its name, user and OS.
        /// </summary>
        public static string GetHardwareID()
        {
            string seed = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            return Convert.ToHexString(hash, 0, 8);
        }

        public static void LoadLicense(string path)
        {
            _loadedPath = File.Exists(path) ? path : null;
        }

        public static bool IsValidLicenseAvailable() => false;

        public static string GetLicenseStatus() =>
            _loadedPath == null ? "No license found" : "Invalid license";

        /// <summary>
        /// The "key: value" lines of the loaded file, as that file states them; nothing is verified.
        /// </summary>
        public static Dictionary<string, string> GetAdditionalLicenseInfo()
        {
            var info = new Dictionary<string, string>();
            if (_loadedPath == null || !File.Exists(_loadedPath)) return info;
            foreach (string line in File.ReadAllLines(_loadedPath))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) info[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return info;
        }
    }
}
