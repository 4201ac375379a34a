/*
 * Starts KasaService.exe under mono on a free loopback port with its own copy of data.json, reads
 * its standard output, and drives the program's forms from one message-loop thread. StandIn owns
 * the process and its temp folder. Wait polls a condition until a deadline. UiThread sends every
 * form call to one STA thread. Till builds an App on that thread against a server URL and acts on
 * the panel's current view the way a user would. Tests run one at a time because Store.Suffix and
 * the UI thread are shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviVan.Tests
{
    /// <summary>The kasa-service stand-in as its own process, on a free port, with its own copy of data.json.</summary>
    internal sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Build output folder, which is where data.json, KasaService.exe and TelviVan.exe are
        /// taken from.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new temp folder per instance, named with a GUID, so two instances don't share a data
        /// file.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kasa-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The port is chosen once, so Restart brings the service back on the same port and Url
        /// stays valid.
        /// </summary>
        public readonly int Port = FreePort();
        public string Url { get { return "http://127.0.0.1:" + Port; } }
        public string DataFile { get { return Path.Combine(Folder, "data.json"); } }
        /// <summary>
        /// Filled on another thread by OutputDataReceived, so every read and write takes the list's
        /// lock.
        /// </summary>
        readonly List<string> output = new List<string>();
        Process process;

        public StandIn()
        {
            File.Copy(Path.Combine(Bin, "data.json"), DataFile);
            Start();
        }

        static int FreePort()
        {
            // Binding port 0 lets the OS pick an unused port; the listener is stopped at once and
            // only the number is kept.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            // Cleared first, so Said and SmsCode after a Restart see only the new process's lines.
            lock (output) output.Clear();
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "KasaService.exe") + "\" --port " + Port + " --data \"" + DataFile + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Data is null when the stream closes; that case is stored as an empty line.
            process.OutputDataReceived += (s, e) => { lock (output) output.Add(e.Data ?? ""); };
            process.BeginOutputReadLine();
            // Start returns only after the service prints its ready line, or fails the test after
            // Wait's default 20 seconds.
            Wait.Until(() => Said("stand-in on"));
        }

        /// <summary>A restart forgets every challenge, device and token.</summary>
        public void Restart() { Dispose(); Start(); }

        public bool Said(string text) { lock (output) return output.Any(l => l.Contains(text)); }

        /// <summary>The SMS code the stand-in printed last.</summary>
        public string SmsCode()
        {
            Wait.Until(() => Said("SMS to"));
            // Uses the latest line starting with "SMS to" and the six digits after "code ", so
            // after two requests the newer code wins; with no match it returns an empty string.
            lock (output) return Regex.Match(output.Last(l => l.StartsWith("SMS to")), @"code (\d{6})").Groups[1].Value;
        }

        public void EditData(Func<string, string> change)
        {
            File.WriteAllText(DataFile, change(File.ReadAllText(DataFile)));
            // The write time is set five seconds after now, so it is later than whatever time the
            // file carried before this edit.
            File.SetLastWriteTimeUtc(DataFile, DateTime.UtcNow.AddSeconds(5));
        }

        public void Dispose()
        {
            // An exited process is not killed again and WaitForExit returns at once, so a second
            // Dispose only waits.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Checks done, then fails with "timed out" once the deadline has passed, else sleeps 50
        /// ms; a condition already true returns without sleeping.
        /// </summary>
        public static void Until(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>One message-loop thread for every form the tests make, as the program's own Main thread.</summary>
    internal static class UiThread
    {
        /// <summary>
        /// Made on first use of UiThread and kept for the whole run; every Till shares this one
        /// thread.
        /// </summary>
        static readonly WindowsFormsSynchronizationContext context = Start();

        static WindowsFormsSynchronizationContext Start()
        {
            WindowsFormsSynchronizationContext made = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            // The thread installs the context and then runs a message loop with no main form; as a
            // background thread it doesn't keep the runner alive.
            Thread thread = new Thread(() =>
            {
                made = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(made);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The caller waits here because made is assigned on the other thread.
            ready.WaitOne();
            return made;
        }

        public static T Run<T>(Func<T> work)
        {
            T result = default(T);
            Exception error = null;
            // Send blocks until work has run on the UI thread; the exception is caught there, off
            // the message loop, and rethrown on the caller's thread.
            context.Send(_ => { try { result = work(); } catch (Exception e) { error = e; } }, null);
            // The original exception is the InnerException.
            if (error != null) throw new TargetInvocationException(error);
            return result;
        }

        public static void Run(Action work) { Run(() => { work(); return 0; }); }

        /// <summary>
        /// Each poll is its own Send, so the UI thread handles messages between polls.
        /// </summary>
        public static void Until(Func<bool> done) { Wait.Until(() => Run(done)); }
    }

    /// <summary>The program as Main joins it, on the UI thread, with storage of its own.</summary>
    internal sealed class Till : IDisposable
    {
        public readonly App App;

        /// <summary>A new storage folder unless suffix names one in use.</summary>
        public Till(string server, string suffix = null)
        {
            // Store.Suffix is static, so the last Till made picks the storage folder for every
            // Store call, the tests' own included; it is set before App is constructed.
            Store.Suffix = suffix ?? " test " + Guid.NewGuid().ToString("N");
            App = UiThread.Run(() => new App(new Api(server)));
        }

        public PanelForm Panel { get { return Field<PanelForm>(App, "panel"); } }
        public PillForm Pill { get { return Field<PillForm>(App, "pill"); } }
        /// <summary>
        /// Null while the panel is hidden.
        /// </summary>
        public View Current { get { return UiThread.Run(() => Panel.Visible ? Panel.Current : null); } }

        public static T Field<T>(object owner, string name)
        {
            // Only fields declared on the runtime type are found; a wrong name makes GetField
            // return null and this throw NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Types on the keyboard into the panel's current view.</summary>
        public void Type(string keys)
        {
            // Panel.Current is read again per character, so keys after one that switches views go
            // to the new view.
            UiThread.Run(() => { foreach (char c in keys) Panel.Current.KeyChar(c); });
        }

        public void Key(Keys key) { UiThread.Run(() => Panel.Current.KeyDown(key)); }

        public void Click(string label)
        {
            // Only an enabled button with exactly that label counts; none makes First throw
            // InvalidOperationException.
            UiThread.Run(() => Panel.Current.Buttons.First(b => b.Label == label && b.Enabled).OnClick());
        }

        public void SignIn(StandIn server)
        {
            UiThread.Run(() => App.Expand());
            Type("12345" + "5321112245");
            Click("Kod gönder");
            // The button "Giriş yap" marks the code step; the SMS code is read from the service
            // output only after it appears.
            UiThread.Until(() => Panel.Current.Buttons.Any(b => b.Label == "Giriş yap"));
            Type(server.SmsCode());
            Key(Keys.Return);
            UiThread.Until(() => Panel.Current is EntryView);
        }

        public ResultView Check(string code)
        {
            UiThread.Run(() => App.ShowEntry(""));
            Type(code);
            Key(Keys.Return);
            // The view is read again after the wait; Current gives null if the panel was hidden
            // meanwhile.
            UiThread.Until(() => Panel.Current is ResultView);
            return (ResultView)Current;
        }

        public void Dispose()
        {
            UiThread.Run(() => App.ExitThread());
        }
    }
}
