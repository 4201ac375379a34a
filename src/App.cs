/*
 * Runs a floating desktop helper as a WinForms application context, in which a small always-on-top
 * pill expands into a panel for signing in and entering codes, and collapses back. The constructor
 * loads the saved session and settings, wires the pill and panel events, and starts two timers:
 * one reasserts topmost order and the hotkey every 1.5 seconds, the other polls status every
 * minute. Verify, the two login steps and RefreshStatus send requests through Api and turn each
 * ApiResult into a view or an error text. They write the shared session, offline flag and Today
 * value, and UpdatePill redraws the pill from that state afterwards. A 401 from Verify or the
 * status poll goes through LoggedOut, which clears the stored session and brings back the sign-in
 * form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelviVan {
    // Coordinates the two floating windows, the session, and every request.
    sealed class App : ApplicationContext {
        readonly Api api;
        readonly PillForm pill;
        readonly PanelForm panel;
        /// <summary>
        /// Loaded once and changed in place; SavePosition writes the whole dictionary back, so
        /// every key read here survives a save.
        /// </summary>
        readonly Dictionary<string, object> settings;
        readonly Timer topTimer = new Timer();
        readonly Timer statusTimer = new Timer();

        /// <summary>
        /// Null means signed out; Verify and RefreshStatus check it before sending the token.
        /// </summary>
        Session session;
        /// <summary>
        /// The last foreground window that isn't ours, captured in Expand so Collapse can hand the
        /// keyboard back to it.
        /// </summary>
        IntPtr previous = IntPtr.Zero;
        /// <summary>
        /// Changed only through SetOffline, so the pill is redrawn only when the value flips.
        /// </summary>
        bool offline;
        /// <summary>
        /// Guards against overlapping status requests; reset in a finally so a thrown request can't
        /// block later polls.
        /// </summary>
        bool statusBusy = false;
        /// <summary>
        /// Drops a second submit while one is in flight, and tells the updater callback that a
        /// verify is running.
        /// </summary>
        bool verifying = false;
        string loginNotice = null; // that this computer's login was taken away

        /// <summary>
        /// Cached so the sign-in form keeps its typed state across Expand calls; set back to null
        /// whenever loginNotice changes or a login succeeds, so the next view is built with the
        /// current notice.
        /// </summary>
        LoginView loginView;

        const string OfflineText = "İnternet bağlantısı yok. Bağlantıyı kontrol edip yeniden deneyin.";

        public int Today = -1; // -1 means not known yet.

        public App(Api api) {
            this.api = api;
            session = Store.LoadSession();
            settings = Store.LoadSettings();

            long hotkey = Json.Num(settings, "hotkey");
            // Only 1–255 is accepted as a key code, and only 0–15 as a modifier mask; anything
            // else leaves PillForm's value as it is.
            if (hotkey > 0 && hotkey < 256) PillForm.Hotkey = (int)hotkey;
            if (settings.ContainsKey("hotkeyMods")) {
                long modifiers = Json.Num(settings, "hotkeyMods");
                if (modifiers >= 0 && modifiers <= 15)
                    PillForm.HotkeyModifiers = (int)modifiers;
            }

            pill = new PillForm();
            panel = new PanelForm();
            panel.CafeName = session != null ? session.CafeName : "";

            pill.Clicked += (s, e) => Expand();
            // The hotkey collapses only when the panel is both visible and in front; if it is
            // visible but behind another window, Expand brings it forward instead.
            pill.HotkeyPressed += (s, e) => { if (panel.Visible && Native.GetForegroundWindow() == panel.Handle) Collapse(true); else Expand(); };
            pill.Moved += (s, e) => SavePosition();
            panel.CollapseRequested += (s, e) => Collapse(true);
            panel.Deactivate += (s, e) => {
                // A shown result stays up when the panel loses focus.
                if (panel.Visible && !(panel.Current is ResultView)) Collapse(false);
            };
            // The panel can change size while its view changes, so it is placed again to stay
            // aligned with the pill.
            panel.Resize += (s, e) => { if (panel.Visible) PlacePanel(); };

            // A saved position can point at a monitor that is gone, so it is clamped before the
            // first show.
            pill.Location = pill.Clamp(StartPosition());
            UpdatePill();
            pill.Show();
            Native.KeepOnTop(pill.Handle);

            topTimer.Interval = 1500;
            // Other topmost windows can push the pill down, and hotkey registration can fail at
            // start-up; each tick repairs both.
            topTimer.Tick += (s, e) => {
                if (pill.Visible) Native.KeepOnTop(pill.Handle);
                if (panel.Visible) Native.KeepOnTop(panel.Handle);
                if (!pill.HotkeyRegistered) pill.RegisterHotkey();
            };
            topTimer.Start();

            statusTimer.Interval = 60000;
            statusTimer.Tick += (s, e) => RefreshStatus();
            statusTimer.Start();

            SystemEvents.DisplaySettingsChanged += (s, e) => {
                // A monitor was added or removed; don't leave the pill where it can't be seen.
                pill.MoveTo(pill.Clamp(pill.Location));
            };

            if (session == null) {
                // First run, or the session was never saved: show the sign-in form.
                Expand();
            } else {
                // The pill starts with the cafe name and switches to today's count once this first
                // poll answers.
                RefreshStatus();
            }
        }

        /// <summary>
        /// A saved spot is used only when both x and y exist. Otherwise, with a work area 1000 px
        /// tall starting at 0, the pill's top lands at 360, and its right edge sits 12 scaled
        /// pixels inside the screen edge.
        /// </summary>
        Point StartPosition() {
            long x = Json.Num(settings, "x");
            long y = Json.Num(settings, "y");
            if (settings.ContainsKey("x") && settings.ContainsKey("y"))
                return new Point((int)x, (int)y);
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            Size ps = PillForm.PixelSize;
            // The right edge, a little above the middle.
            return new Point(work.Right - ps.Width - Theme.ToPixels(12f), work.Top + (int)(work.Height * 0.36));
        }

        void SavePosition() {
            settings["x"] = pill.Location.X;
            settings["y"] = pill.Location.Y;
            Store.SaveSettings(settings);
        }

        /// <summary>
        /// Priority order: signed out, then offline, then a known count, then the cafe name;
        /// offline wins over the count so a stale number isn't shown as current.
        /// </summary>
        void UpdatePill() {
            if (session == null) pill.SetState("Giriş yap", "İndirim Onay", false);
            else if (offline) pill.SetState("Kod gir", "Bağlantı yok", true);
            else if (Today >= 0) pill.SetState("Kod gir", "Bugün " + Today.ToString(CultureInfo.InvariantCulture) + " kod", false);
            else pill.SetState("Kod gir", session.CafeName, false);
        }

        public void Expand() {
            // Already open: only bring it to the front, without replacing the view or moving it.
            if (panel.Visible) { panel.Activate(); Native.SetForegroundWindow(panel.Handle); return; }
            IntPtr foreground = Native.GetForegroundWindow();
            // Our own windows are skipped, so collapsing never tries to give focus back to the
            // pill.
            if (foreground != IntPtr.Zero && !Native.IsOwnWindow(foreground)) previous = foreground;
            panel.OpenWithoutFocus = false; // Keyboard shortcuts have the user's foreground.
            if (session == null) panel.Display(LoginScreen());
            else panel.Display(new EntryView(this, ""));
            PlacePanel();
            pill.Hide();
            panel.Show();
            panel.Activate();
            Native.SetForegroundWindow(panel.Handle);
            Native.KeepOnTop(panel.Handle);
        }

        public void Collapse(bool restoreFocus) {
            if (!panel.Visible) return;
            // Read before hiding, because hiding the panel changes the foreground window.
            bool wasActive = Native.GetForegroundWindow() == panel.Handle;
            panel.Hide();
            pill.Show();
            Native.KeepOnTop(pill.Handle);
            // Focus goes back only when the panel had it and the earlier window still exists and
            // is visible; Collapse(false) from Deactivate leaves focus wherever the user clicked.
            if (restoreFocus && wasActive && previous != IntPtr.Zero && Native.IsWindow(previous) && Native.IsWindowVisible(previous))
                Native.SetForegroundWindow(previous);
            UpdatePill();
        }

        void PlacePanel() {
            // Match the pill's visible rectangle, not its transparent shadow, with the panel.
            int m = PillForm.ShadowMargin;
            Rectangle vis = new Rectangle(pill.Left + m, pill.Top + m, pill.Width - m * 2, pill.Height - m * 2);
            // Example: work area top 0 and height 1000, pill visible top at 600: 600 > 500, so the
            // panel's bottom aligns with the pill's bottom and it opens upward; both axes are then
            // clamped 8 px inside the work area.
            Rectangle work = Screen.FromRectangle(vis).WorkingArea;
            Size psz = panel.Size;
            int x = vis.Right - psz.Width;
            int y = vis.Top;
            if (vis.Top > work.Top + work.Height / 2) y = vis.Bottom - psz.Height; // Opens upward.
            x = Math.Max(work.Left + 8, Math.Min(x, work.Right - psz.Width - 8));
            y = Math.Max(work.Top + 8, Math.Min(y, work.Bottom - psz.Height - 8));
            panel.Location = new Point(x, y);
        }

        /// <summary>
        /// Used for results and login errors that may come while the panel is hidden; an already
        /// open panel keeps its focus state and is only placed again.
        /// </summary>
        void Display(View view) {
            panel.Display(view);
            if (!panel.Visible) {
                // While the cashier is typing in POS or eKasa, the result must not
                // steal the keyboard: it stays up until they click it.
                panel.OpenWithoutFocus = true;
                PlacePanel();
                pill.Hide();
                panel.Show();
                Native.KeepOnTop(panel.Handle);
                // Reset right after showing, so later calls to Expand take focus normally.
                panel.OpenWithoutFocus = false;
            } else {
                PlacePanel();
            }
        }

        public void OpenPanel() {
            // If the browser can't be started, the panel stays open. Mono cannot shell-open an
            // address, so off Windows it goes to xdg-open.
            ProcessStartInfo browser = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(api.Base + "/panel") { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", "\"" + api.Base + "/panel\"");
            try { Process.Start(browser); } catch (Exception) { return; }
            // Reached only when the process started, so a failed launch keeps the panel up.
            Collapse(false);
        }

        public void ShowEntry(string code) { Display(new EntryView(this, code)); }

        public async Task Verify(string code) {
            if (verifying) return;
            // Without a session there is no token to send, so the sign-in form is shown instead.
            if (session == null) { Display(LoginScreen()); return; } // No session.
            verifying = true;
            ApiResult result;
            try { result = await api.Verify(session.Token, code); } finally { verifying = false; }
            // Checked in this order: a revoked login first, then no connection, then rate
            // limiting, then any other failure, then the body's own ok flag.
            if (result.Status == 401) { LoggedOut(); return; }
            if (result.Offline) { SetOffline(true); Display(new ResultView(this, code, "offline", null)); return; }
            SetOffline(false);
            if (result.Status == 429) { Display(new ResultView(this, code, "too_many", null)); return; }
            if (!result.Ok) { Display(new ResultView(this, code, "failed", null)); return; }

            if (Json.Bool(result.Body, "ok")) {
                Today = (int)Json.Num(result.Body, "today");
                bool again = Json.Bool(result.Body, "again");
                // A repeated code plays the exclamation sound, a first use the asterisk, so the
                // cashier can tell them apart without looking.
                Display(new ResultView(this, Json.Obj(result.Body, "code"), again));
                if (again) System.Media.SystemSounds.Exclamation.Play(); else System.Media.SystemSounds.Asterisk.Play();
            } else {
                // A refusal without a reason is shown as not_found; usedAt may be null.
                Display(new ResultView(this, code, Json.Str(result.Body, "reason") ?? "not_found", Json.Str(result.Body, "usedAt")));
            }
            UpdatePill();
        }

        /// <summary>
        /// Reuses the cached form so a half-filled login survives collapsing and reopening.
        /// </summary>
        LoginView LoginScreen() {
            if (loginView == null) loginView = new LoginView(this, loginNotice);
            return loginView;
        }

        public async Task<LoginStep> LoginStart(string loginId, string phone, string previous) {
            ApiResult result = await api.LoginStart(loginId, phone, previous);
            LoginStep step = new LoginStep();
            if (result.Offline) { step.Error = OfflineText; return step; }
            if (result.Ok) {
                step.ChallengeId = Json.Str(result.Body, "challengeId");
                step.Phone = Json.Str(result.Body, "phone") ?? "";
                step.ExpiresIn = (int)Json.Num(result.Body, "expiresIn");
                step.ResendIn = (int)Json.Num(result.Body, "resendIn");
                // A zero or negative lifetime from the server falls back to 300 seconds, so the
                // countdown never starts at zero.
                if (step.ExpiresIn <= 0) step.ExpiresIn = 300;
                // A success body without a challenge id can't be verified, so it is reported like
                // a send failure.
                if (string.IsNullOrEmpty(step.ChallengeId)) step.Error = "Kod gönderilemedi. Biraz sonra yeniden deneyin.";
                return step;
            }
            // Each server error code maps to its own Turkish message; unknown codes get the
            // generic send failure.
            switch (result.Code) {
                case "invalid_login": step.Error = "Kasa ID ya da telefon yanlış. İşletme sahibinin TorroVo'a verdiği cep telefonunu yazın."; break;
                case "no_phone": step.Error = "Bu mekanın telefonu TorroVo'da kayıtlı değil. TorroVo'ı arayın: 0500 000 00 00"; break;
                case "too_many_attempts": step.Error = "Çok fazla yanlış deneme. " + RetryText(result); break;
                case "rate_limited": step.Error = "Çok fazla kod istendi. " + RetryText(result); break;
                case "sms_unavailable": step.Error = "SMS şu an gönderilemiyor. Biraz sonra deneyin ya da TorroVo'ı arayın: 0500 000 00 00"; break;
                default: step.Error = "Kod gönderilemedi. Biraz sonra yeniden deneyin."; break;
            }
            return step;
        }

        public async Task<LoginStep> LoginVerify(string challengeId, string code) {
            ApiResult result = await api.LoginVerify(challengeId, code);
            LoginStep step = new LoginStep();
            if (result.Offline) { step.Error = OfflineText; return step; }
            if (result.Ok) {
                step.Error = SaveLogin(result.Body);
                return step;
            }
            switch (result.Code) {
                case "invalid_code": step.Error = "Kod yanlış. SMS'teki 6 rakamı yeniden yazın."; break;
                // CodeDead marks cases where this challenge can't be retried and a new code must
                // be requested.
                case "code_expired": step.Error = "Kodun süresi doldu. \"Kodu yeniden gönder\"e basın."; step.CodeDead = true; break;
                case "too_many_attempts": step.Error = "Çok fazla yanlış kod. \"Kodu yeniden gönder\"e basın."; step.CodeDead = true; break;
                case "device_limit": step.Error = "Bu hesaba bağlanabilecek bilgisayar sayısı dolu. TorroVo'ı arayın: 0500 000 00 00"; step.CodeDead = true; break;
                case "rate_limited": step.Error = "Çok fazla deneme. " + RetryText(result); break;
                default: step.Error = "Giriş yapılamadı. Biraz sonra yeniden deneyin."; break;
            }
            return step;
        }

        /// <summary>
        /// Seconds round up to minutes: 125 s gives 3 minutes. Above 90 minutes it switches to
        /// whole hours: 6000 s gives 100 minutes, then (100 + 59) / 60 = 2 hours.
        /// </summary>
        static string RetryText(ApiResult result) {
            if (result.RetryAfterSeconds <= 0) return "Biraz sonra yeniden deneyin.";
            int minutes = Math.Max(1, (result.RetryAfterSeconds + 59) / 60);
            if (minutes > 90) return ((minutes + 59) / 60).ToString(CultureInfo.InvariantCulture) + " saat sonra yeniden deneyin.";
            return minutes.ToString(CultureInfo.InvariantCulture) + " dakika sonra yeniden deneyin.";
        }

        // Stores the session; returns an error text, or null on success.
        // A failure here must never read as a wrong code and invite a retry.
        string SaveLogin(Dictionary<string, object> body) {
            // The session is built in full before anything is stored, so a missing token leaves
            // the app signed out.
            Dictionary<string, object> cafe = Json.Obj(body, "cafe");
            Dictionary<string, object> device = Json.Obj(body, "device");
            Session created = new Session();
            created.Token = Json.Str(body, "token");
            created.CafeId = Json.Str(cafe, "id");
            created.CafeName = Json.Str(cafe, "name") ?? "";
            created.DeviceName = Json.Str(device, "name") ?? "";
            if (string.IsNullOrEmpty(created.Token))
                return "Giriş yapılamadı. Biraz sonra yeniden deneyin.";
            try { Store.SaveSession(created); }
            catch (Exception) { return "Giriş kaydedilemedi. Bilgisayarı yeniden başlatıp deneyin."; }
            // Assigned only after the save succeeds, so a failed write keeps the app signed out
            // rather than signed in for this run only.
            session = created;
            loginNotice = null;
            loginView = null;
            panel.CafeName = session.CafeName;
            Today = -1;
            // The entry view replaces the sign-in form before the first status poll, which fills
            // in today's count.
            ShowEntry("");
            RefreshStatus();
            UpdatePill();
            return null;
        }

        /// <summary>
        /// Async void so timer ticks can fire it without waiting; any exception from the await
        /// isn't caught here.
        /// </summary>
        async void RefreshStatus() {
            if (session == null || statusBusy) return;
            statusBusy = true; // A timer tick must not pile on a slow connection.
            ApiResult result;
            try { result = await api.Status(session.Token); } finally { statusBusy = false; }
            if (result.Status == 401) { LoggedOut(); return; }
            if (result.Offline) { SetOffline(true); return; }
            // The session is checked again because a concurrent Verify can log out while this
            // request waits.
            if (!result.Ok || session == null) return;
            SetOffline(false);

            Today = (int)Json.Num(result.Body, "today");
            // The name on the page follows a rename: it isn't frozen at sign-in.
            string cafeName = Json.Str(Json.Obj(result.Body, "cafe"), "name");
            string deviceName = Json.Str(Json.Obj(result.Body, "device"), "name");
            // Stored again only when a name actually changed; a failed save is ignored because the
            // in-memory names are already right.
            if ((cafeName != null && cafeName != session.CafeName) || (deviceName != null && deviceName != session.DeviceName)) {
                session.CafeName = cafeName ?? session.CafeName;
                session.DeviceName = deviceName ?? session.DeviceName;
                panel.CafeName = session.CafeName;
                try { Store.SaveSession(session); } catch (Exception) { }
            }
            UpdatePill();
            // Repaints so an open panel shows the new name and count at once.
            if (panel.Visible) panel.Invalidate();

            Dictionary<string, object> update = Json.Obj(result.Body, "update");
            // An update is considered only while the panel is hidden; the predicate lets
            // Updater.Apply check that condition and the verify flag again, and a true result ends
            // the message loop.
            if (update != null && !panel.Visible) {
                if (await Updater.Apply(api, Json.Str(update, "version"), Json.Str(update, "url"), Json.Str(update, "sha256"), () => !panel.Visible && !verifying))
                    ExitThread();
            }
        }

        void SetOffline(bool value) {
            if (offline == value) return;
            offline = value;
            UpdatePill();
        }

        /// <summary>
        /// Called on a 401; clears both memory and disk, and sets the notice so the new sign-in
        /// form explains why it appeared.
        /// </summary>
        void LoggedOut() {
            session = null;
            Store.ClearSession();
            Today = -1;
            panel.CafeName = "";
            loginNotice = "Bu bilgisayarın girişi kapatıldı. Kasa ID ve mekan telefonuyla yeniden girin; telefona SMS ile kod gelir.";
            loginView = null;
            // A hidden panel stays hidden; the pill's sign-in state shows the change.
            if (panel.Visible) Display(LoginScreen());
            UpdatePill();
        }

        public async void LoadPhoto(string url, Action<Image> done) {
            // Only https addresses or ones under the API base are fetched; anything else returns
            // without calling done.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith(api.Base, StringComparison.OrdinalIgnoreCase)) return;
            byte[] data = await api.Download(url);
            if (data == null) return;
            // done runs only with a decoded image; a null download or bytes that aren't a picture
            // leave the caller untouched.
            try { done(Image.FromStream(new MemoryStream(data))); } catch (ArgumentException) { } // Not actually a picture.
        }

        public void ShowFromOtherLaunch() {
            // BeginInvoke queues Expand on the pill's UI thread, so this can be called from
            // another thread; before the handle exists the request is dropped.
            if (pill.IsHandleCreated) pill.BeginInvoke(new System.Action(Expand));
        }

        protected override void ExitThreadCore() {
            // Timers stop first so no tick touches the forms after they are disposed.
            topTimer.Stop();
            statusTimer.Stop();
            pill.AllowClose = true;
            panel.AllowClose = true;
            pill.Dispose();
            panel.Dispose();
            base.ExitThreadCore();
        }
    }
}
