using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelviVan
{
    /// <summary>A signed-in session. Kept in its own file, apart from the settings, so it can be encrypted.</summary>
    internal sealed class Session
    {
        public string Token;
        public string CafeId;
        public string CafeName;
        public string DeviceName;
    }

    /// <summary>Per-user storage under %LocalAppData%\TorroVo Kasa. Files are written through a
    /// temporary file and a rename, so a power loss or a kill mid-write does not leave a
    /// half-written file behind.</summary>
    internal static class Store
    {
        /// <summary>
        /// The suffix gives a separate storage folder. Set it before the first access, or files
        /// land in the folder without it.
        /// </summary>
        public static string Suffix = "";

        public static string Folder
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string folder = Path.Combine(local, "TorroVo Kasa" + Suffix);
                // This is a no-op when the folder exists, so every path lookup also makes sure the
                // folder is there.
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string SessionFile { get { return Path.Combine(Folder, "cihaz.dat"); } }
        private static string SettingsFile { get { return Path.Combine(Folder, "ayarlar.json"); } }

        /// <summary>
        /// Unprotect needs exactly these bytes. If they change, existing session files fail to
        /// decrypt and load as signed out.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorroVo Kasa · cihaz anahtari");

        // ---------------------------------------------------------------------------- session

        public static Session LoadSession()
        {
            // A missing, unreadable or undecryptable file reads as no session. Other exceptions
            // are not caught here.
            try
            {
                if (!File.Exists(SessionFile)) return null;
                byte[] blob = File.ReadAllBytes(SessionFile);
                // CurrentUser scope means only the same Windows user can decrypt the file.
                byte[] clear = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
                Dictionary<string, object> root = Json.Read(Encoding.UTF8.GetString(clear));
                // A session without a token counts as none.
                if (root == null || string.IsNullOrEmpty(Json.Str(root, "token"))) return null;
                // Names default to "", but CafeId may stay null.
                return new Session { Token = Json.Str(root, "token"), CafeId = Json.Str(root, "cafeId"), CafeName = Json.Str(root, "cafeName") ?? "", DeviceName = Json.Str(root, "deviceName") ?? "" };
            }
            catch (CryptographicException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Unlike SaveSettings, failures here reach the caller.
        /// </summary>
        public static void SaveSession(Session session)
        {
            var root = new Dictionary<string, object>();
            root["token"] = session.Token;
            root["cafeId"] = session.CafeId;
            root["cafeName"] = session.CafeName;
            root["deviceName"] = session.DeviceName;
            byte[] clear = Encoding.UTF8.GetBytes(Json.Write(root));
            byte[] blob = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
            WriteAtomic(SessionFile, blob);
        }

        public static void ClearSession()
        {
            // A file that is locked or already gone is ignored. A failed delete leaves the session
            // in place.
            try { if (File.Exists(SessionFile)) File.Delete(SessionFile); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // ---------------------------------------------------------------------------- settings

        public static Dictionary<string, object> LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    Dictionary<string, object> root = Json.Read(File.ReadAllText(SettingsFile, Encoding.UTF8));
                    if (root != null) return root;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Never null. A missing or unreadable file, or one that is not a JSON object, yields
            // an empty dictionary.
            return new Dictionary<string, object>();
        }

        public static void SaveSettings(Dictionary<string, object> settings)
        {
            try
            {
                // A failed write is dropped, and the previous file stays as it was.
                WriteAtomic(SettingsFile, Encoding.UTF8.GetBytes(Json.Write(settings)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void WriteAtomic(string path, byte[] bytes)
        {
            // The temp file sits next to the target so the swap stays on one volume, which
            // File.Replace requires. A leftover .tmp is simply overwritten.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            // File.Move fails when the destination exists, so an existing file is swapped in with
            // Replace, without keeping a backup.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
