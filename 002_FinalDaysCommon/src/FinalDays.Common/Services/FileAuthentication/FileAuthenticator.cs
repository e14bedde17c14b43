using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace FinalDays.Common.Services.FileAuthentication
{
    /// <summary>
    /// Keeps the official maps from being swapped or edited: the build embeds the SHA-256 digest of each official map
    /// in the server assembly, and a map whose file is not listed there, or whose digest differs, is refused.
    /// </summary>
    public static class FileAuthenticator
    {
        private const string SignaturesResourceName = "MapSignatures.txt";
        private const string MapsFolder = "Content/Maps";

        private static readonly Dictionary<string, string> Signatures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the digests embedded in the given assembly; each line holds a digest and a map path relative to the maps folder.
        /// </summary>
        public static void LoadSignatures(Assembly assembly)
        {
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(SignaturesResourceName));
            if (resourceName == null)
            {
                return;
            }

            lock (Signatures)
            {
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                        if (parts.Length == 2)
                        {
                            Signatures[NormaliseName(parts[1])] = parts[0];
                        }
                    }
                }
            }
        }

        public static bool IsMapAuthentic(string relativeName)
        {
            string name = NormaliseName(relativeName);
            string expected;
            lock (Signatures)
            {
                if (!Signatures.TryGetValue(name, out expected))
                {
                    return false;
                }
            }

            using (var stream = File.OpenRead(Path.Combine(MapsFolder, name)))
            {
                return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string NormaliseName(string name)
        {
            return name.Trim().Replace('\\', '/');
        }
    }
}
