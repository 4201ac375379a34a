using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelviVan
{
    internal static class Program
    {
        /// <summary>
        /// Locked while this copy runs: one copy per Store folder. A file lock, not a named mutex,
        /// because Mono keeps named mutexes and events inside one process.
        /// </summary>
        static FileStream instance;

        [STAThread]
        static void Main(string[] args)
        {
            string server = Api.DefaultBase;
            int at = Array.IndexOf(args, "--server");
            if (at >= 0 && at + 1 < args.Length)
            {
                server = args[at + 1];
                // Before any Store access, so a test server's session and settings stay apart.
                Store.Suffix = " " + new Uri(server).Authority.Replace(':', ' ');
            }

            string show = Path.Combine(Store.Folder, "goster");
            instance = new FileStream(Path.Combine(Store.Folder, "kilit"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try { instance.Lock(0, 1); }
            catch (IOException)
            {
                // Another copy runs on this folder: writing this file brings its panel up.
                File.WriteAllText(show, DateTime.UtcNow.ToString("o"));
                return;
            }

            // LoginView's note promises that the program starts with the computer.
            if (at < 0)
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    run.SetValue(BuildInfo.Name, "\"" + Application.ExecutablePath + "\"");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            App app = new App(new Api(server));
            using (FileSystemWatcher watcher = new FileSystemWatcher(Store.Folder, Path.GetFileName(show)))
            {
                watcher.Changed += delegate { app.ShowFromOtherLaunch(); };
                watcher.EnableRaisingEvents = true;
                Application.Run(app);
            }
        }

        /// <summary>Frees the lock for the updated copy that is about to start.</summary>
        public static void ReleaseInstance() { instance.Dispose(); }
    }
}
