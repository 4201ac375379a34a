/*
 * Runs the program's jobs end to end against a KasaService.exe process started fresh for every
 * test. Most tests build a Till in-process, act on its views through the UI thread and read
 * private fields by reflection to check what they show. The launch and update tests instead start
 * TelviVan.exe as real mono processes and watch the files and processes they leave. Each test's
 * storage comes from Store.Suffix, and Dispose removes the folder it points to last. Linux is
 * assumed: /proc, chmod and a shell script found on PATH.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TelviVan.Tests
{
    /// <summary>One test a job of the program, against the kasa-service stand-in.</summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new JobTests per test, so each test gets its own service process, port and
        /// data copy.
        /// </summary>
        readonly StandIn server = new StandIn();

        public void Dispose()
        {
            server.Dispose();
            // Store.Folder follows the current Store.Suffix, so this deletes the folder of the
            // last Till, or of a Suffix a test set itself.
            Directory.Delete(Store.Folder, true);
        }

        [Fact]
        public void StartShowsSignInAndASecondLaunchLeavesTheFirstRunning()
        {
            using (Till till = new Till(server.Url))
            {
                Assert.IsType<LoginView>(till.Current);
                UiThread.Run(() => till.App.Collapse(false));
                // ShowFromOtherLaunch is called from the test thread, not through UiThread, and
                // the panel still has to become visible.
                till.App.ShowFromOtherLaunch();
                UiThread.Until(() => till.Panel.Visible);
            }
            // Both launches use the same server URL, so they share one per-server folder.
            Func<Process> launch = () => Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(StandIn.Bin, "TelviVan.exe") + "\" --server " + server.Url) { UseShellExecute = false });
            Process first = launch();
            try
            {
                // The folder a launched program keeps for this server under LocalApplicationData,
                // named with host and port.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroVo Kasa 127.0.0.1 " + server.Port);
                // The file kilit appearing shows that the first launch is up.
                Wait.Until(() => File.Exists(Path.Combine(folder, "kilit")));
                Process second = launch();
                // The second launch has to end by itself within 20 seconds and leave the file
                // goster, while the first keeps running.
                Assert.True(second.WaitForExit(20000));
                Assert.True(File.Exists(Path.Combine(folder, "goster")));
                Assert.False(first.HasExited);
            }
            finally { first.Kill(); }
        }

        [Fact]
        public void SignInStoresTheSessionAndOpensTheCodeEntry()
        {
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                // The stored session and the view's subtitle both carry the cafe name from
                // data.json.
                Assert.Equal("Kahve Durağı", Store.LoadSession().CafeName);
                Assert.Equal("Kahve Durağı", till.Current.Subtitle);
            }
        }

        [Fact]
        public void SignInErrorsShowTheirOwnMessages()
        {
            using (Till till = new Till(server.Url))
            {
                // LoginStart is begun on the UI thread, but Result is waited on from the test
                // thread after Run returns, so the message loop stays free while the request
                // completes.
                Func<string, string, string> start = (id, phone) => UiThread.Run(() => till.App.LoginStart(id, phone, null)).Result.Error;
                Assert.StartsWith("Kasa ID ya da telefon yanlış", start("KASA-99999", "05321112245"));
                Assert.StartsWith("Bu mekanın telefonu", start("KASA-23456", "05321112245"));
                Assert.StartsWith("SMS şu an gönderilemiyor", start("KASA-34567", "05334445566"));
                // A valid pair returns no error; asking again at once is refused with the
                // one-minute message.
                Assert.Null(start("KASA-12345", "05321112245"));
                Assert.Equal("Çok fazla kod istendi. 1 dakika sonra yeniden deneyin.", start("KASA-12345", "05321112245"));
            }
        }

        [Fact]
        public void ACheckedDealShowsItsCustomerAndARepeatIsMarkedAgain()
        {
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                ResultView shown = till.Check("2222");
                // The service's JSON reply for the code is kept in the view's private field code.
                Dictionary<string, object> code = Till.Field<Dictionary<string, object>>(shown, "code");
                Assert.Equal("mehmet", Json.Str(Json.Obj(code, "user"), "username"));
                Assert.NotNull(Json.Obj(code, "deal"));
                Assert.False(Till.Field<bool>(shown, "again"));
                // Today is 1 after this first check.
                Assert.Equal(1, till.App.Today);
                // Checking the same code a second time sets again on the new result view.
                Assert.True(Till.Field<bool>(till.Check("2222"), "again"));
                // The pad's ten digit keys are locked while a code is being checked.
                Assert.Equal(10, UiThread.Run(() =>
                {
                    // Pressing Return and counting the buttons share one Run, so no reply can be
                    // handled in between; all ten digit keys must already be disabled.
                    till.App.ShowEntry("1111");
                    till.Panel.Current.KeyDown(Keys.Return);
                    return till.Panel.Current.Buttons.Count(b => b.Style == BtnStyle.Key && !b.Enabled);
                }));
                // Waits for that check's result before the Till is disposed.
                UiThread.Until(() => till.Panel.Current is ResultView);
            }
        }

        [Fact]
        public void FailedChecksShowTheirReason()
        {
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                // Each entry is a code and the expected errorKind split at the space: "4444
                // expired" gives code 4444 and kind expired.
                foreach (var pair in new[] { "3333 used", "4444 expired", "5555 other_cafe", "6666 left", "7777 on_duty", "9999 not_found" })
                    Assert.Equal(pair.Substring(5), Till.Field<string>(till.Check(pair.Substring(0, 4)), "errorKind"));
                // Four more checks, codes 9000 to 9003, come after the six above; the next one,
                // 9010, comes back as too_many.
                for (int i = 0; i < 4; i++) till.Check("900" + i);
                Assert.Equal("too_many", Till.Field<string>(till.Check("9010"), "errorKind"));
            }
        }

        [Fact]
        public void StatusBringsTodaysCountAndTheNewCafeNameToPillAndPanel()
        {
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                till.Check("1111");
                server.EditData(d => d.Replace("Kahve Durağı", "Kahve Köşesi"));
                // RefreshStatus is private, so it is invoked by reflection on the UI thread.
                UiThread.Run(() => typeof(App).GetMethod("RefreshStatus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(till.App, null));
                UiThread.Until(() => till.Panel.CafeName == "Kahve Köşesi");
                // The new name is also written into the stored session, and the pill's subtitle
                // shows the one code checked.
                Assert.Equal("Kahve Köşesi", Store.LoadSession().CafeName);
                Assert.Equal("Bugün 1 kod", Till.Field<string>(till.Pill, "subtitle"));
            }
        }

        [Fact]
        public void A401DropsToSignInWithTheNotice()
        {
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                // The stored token is now unknown to the service, so the next call gets a 401.
                server.Restart();
                // Verify is called directly, without typing into the entry view.
                UiThread.Run(() => till.App.Verify("1111"));
                UiThread.Until(() => till.Current is LoginView);
                // The sign-in view carries a notice and the stored session is cleared.
                Assert.NotNull(Till.Field<string>(till.Current, "notice"));
                Assert.Null(Store.LoadSession());
            }
        }

        [Fact]
        public void NoServerGivesTheOfflineResult()
        {
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                // Stops the service; JobTests.Dispose calls Dispose again later, which only waits
                // on the exited process.
                server.Dispose();
                Assert.Equal("offline", Till.Field<string>(till.Check("1111"), "errorKind"));
                // The pill raises its warning flag too.
                Assert.True(Till.Field<bool>(till.Pill, "warning"));
            }
        }

        [Fact]
        public void AnOfferedUpdateReplacesTheProgramAndStartsIt()
        {
            string copy = Directory.CreateDirectory(Path.Combine(server.Folder, "program")).FullName;
            File.Copy(Path.Combine(StandIn.Bin, "TelviVan.exe"), Path.Combine(copy, "TelviVan.exe"));
            // The served TelviVan.exe is the program with one zero byte appended, so it differs
            // from the copy and the byte comparison below proves the copy was replaced.
            File.WriteAllBytes(Path.Combine(server.Folder, "TelviVan.exe"), File.ReadAllBytes(Path.Combine(StandIn.Bin, "TelviVan.exe")).Concat(new byte[] { 0 }).ToArray());
            // The copy finds a stored session in the folder it keeps for this server.
            Store.Suffix = " 127.0.0.1 " + server.Port;
            Api api = new Api(server.Url);
            // LoginStart and then LoginVerify with the code the service printed give the token;
            // blocking on Result is fine here since no UI thread is involved.
            ApiResult started = api.LoginStart("KASA-12345", "05321112245", null).Result;
            ApiResult verified = api.LoginVerify(Json.Str(started.Body, "challengeId"), server.SmsCode()).Result;
            Store.SaveSession(new Session { Token = Json.Str(verified.Body, "token"), CafeName = "Kahve Durağı" });
            // Inserts an update entry before the last closing brace, so data.json has to end in
            // "}".
            server.EditData(d => d.TrimEnd().TrimEnd('}') + ", \"update\": { \"version\": \"1.0.4\", \"file\": \"TelviVan.exe\" } }");

            Process old = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(copy, "TelviVan.exe") + "\" --server " + server.Url) { UseShellExecute = false });
            try
            {
                // Allows up to 40 seconds for the copy to ask for the file.
                Wait.Until(() => server.Said("GET /files/TelviVan.exe"), 40);
                server.EditData(d => d.Replace("1.0.4", "1.0.3"));
                // The old process must exit, its exe must now equal the served bytes, the replaced
                // file must be kept as TelviVan.exe.old, and a process started from the copy's
                // folder must be running.
                Assert.True(old.WaitForExit(20000));
                Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "TelviVan.exe")), File.ReadAllBytes(Path.Combine(copy, "TelviVan.exe")));
                Assert.True(File.Exists(Path.Combine(copy, "TelviVan.exe.old")));
                Wait.Until(() => Running(copy).Any());
            }
            finally
            {
                // Kills every process whose command line contains the copy folder, the one the
                // update started included.
                foreach (int pid in Running(copy)) Process.GetProcessById(pid).Kill();
            }
        }

        [Fact]
        public void TheBusinessPanelOpensInTheBrowserAndThePanelCollapses()
        {
            // A browser stand-in on PATH writes down the address it was asked to open.
            string opened = Path.Combine(server.Folder, "opened");
            // A shell script named xdg-open writes its first argument into the file opened.
            File.WriteAllText(Path.Combine(server.Folder, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + opened + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(server.Folder, "xdg-open") + "\"").WaitForExit();
            // Putting the folder first on PATH makes this script the xdg-open that is found.
            Environment.SetEnvironmentVariable("PATH", server.Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                till.Click("İşletme Panelini aç");
                Wait.Until(() => File.Exists(opened));
                // The address is the server URL plus /panel, and the click also hides the panel.
                Assert.Equal(server.Url + "/panel", File.ReadAllText(opened).Trim());
                Assert.False(UiThread.Run(() => till.Panel.Visible));
            }
        }

        [Fact]
        public void PillOpensThePanelAndIdleOrACountdownCollapsesIt()
        {
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                // Ticking the entry view 360 times with no input hides the panel.
                UiThread.Run(() => { for (int i = 0; i < 360; i++) till.Panel.Current.Tick(); });
                Assert.False(UiThread.Run(() => till.Panel.Visible));
                UiThread.Run(() =>
                {
                    // OnMouseDown and OnMouseUp are protected, so a left press and release at (5,
                    // 5) are fed to the pill by reflection; together they open the panel on the
                    // entry view.
                    MethodInfo down = typeof(PillForm).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
                    MethodInfo up = typeof(PillForm).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance);
                    MouseEventArgs left = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
                    down.Invoke(till.Pill, new object[] { left });
                    up.Invoke(till.Pill, new object[] { left });
                });
                Assert.IsType<EntryView>(till.Current);
                till.Check("1111");
                // After a check, 80 ticks of the result view hide the panel and leave the pill
                // shown.
                UiThread.Run(() => { for (int i = 0; i < 80; i++) till.Panel.Current.Tick(); });
                Assert.False(UiThread.Run(() => till.Panel.Visible));
                Assert.True(UiThread.Run(() => till.Pill.Visible));
            }
        }

        [Fact]
        public void TheSessionAndSettingsSurviveARestartAndBrokenFilesReadAsNone()
        {
            string suffix;
            using (Till till = new Till(server.Url))
            {
                till.SignIn(server);
                // The suffix is kept so the second Till opens the same storage folder.
                suffix = Store.Suffix;
                Store.SaveSettings(new Dictionary<string, object> { { "x", 40 }, { "y", 50 } });
            }
            using (Till again = new Till(server.Url, suffix))
            {
                // The pill comes back at the saved x and y.
                Assert.Equal(new Point(40, 50), UiThread.Run(() => again.Pill.Location));
                UiThread.Run(() => again.App.Expand());
                // Expanding goes straight to code entry because the stored session is loaded.
                Assert.IsType<EntryView>(again.Current);
            }
            // Both files get contents Store did not write; the loaders then return null and an
            // empty dictionary instead of throwing.
            File.WriteAllText(Path.Combine(Store.Folder, "cihaz.dat"), "bozuk");
            File.WriteAllText(Path.Combine(Store.Folder, "ayarlar.json"), "{bozuk");
            Assert.Null(Store.LoadSession());
            Assert.Empty(Store.LoadSettings());
        }

        static int[] Running(string folder)
        {
            // Lists process ids in /proc whose cmdline contains the folder; a process that ends
            // between listing and reading throws IOException and is skipped.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit))
                .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(folder); } catch (IOException) { return false; } })
                .Select(int.Parse).ToArray();
        }
    }
}
