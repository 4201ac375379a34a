using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelviVan
{
    /// <summary>Puts an offered version in place of the running program and starts it.</summary>
    internal static class Updater
    {
        /// <summary>
        /// False when the download fails, its SHA-256 differs or ready() says no just before
        /// anything changes. True once the new program is in place and started: the caller exits.
        /// </summary>
        public static async Task<bool> Apply(Api api, string version, string url, string sha256, Func<bool> ready)
        {
            byte[] data = await api.Download(url);
            if (data == null) return false;
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase) || !ready()) return false;

            // Windows lets a running program's file be renamed, not overwritten.
            string exe = Application.ExecutablePath, aside = exe + ".old";
            if (File.Exists(aside)) File.Delete(aside);
            File.Move(exe, aside);
            File.WriteAllBytes(exe, data);

            // The new copy must find the single-instance lock free.
            Program.ReleaseInstance();
            string[] args = Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"").ToArray();
            Process.Start(new ProcessStartInfo(exe, string.Join(" ", args)) { UseShellExecute = false });
            return true;
        }
    }
}
