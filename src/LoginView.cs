/*
 * Runs a two-step sign-in screen. In the first step the user types a five-digit register ID and a
 * ten-digit mobile number through the on-screen pad or the keyboard, and app.LoginStart sends an
 * SMS. In the second step, which is active while challengeId is non-null, a six-digit code goes to
 * app.LoginVerify. Layout creates the buttons and stores the Y positions that Paint reads, so
 * Layout has to run before Paint. Every change to the state goes through Changed, which refreshes
 * the buttons and repaints, or through Host.Relayout when the step switches. Tick counts down the
 * code's lifetime and the resend cooldown on the local clock.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace TelviVan {
    sealed class LoginView : View {
        /// <summary>
        /// These lengths count only the typed digits. SendCode prepends "KASA-" to the ID and "0"
        /// to the phone, so a complete phone number is ten typed digits, or eleven once sent.
        /// </summary>
        const int IdLength = 5, PhoneLength = 10, CodeLength = 6;
        const string Note = "Kasa ID'yi TorroVo verir. Bir kez girilir: bu bilgisayar hatırlanır, program çıkış yapmaz ve bilgisayar açılınca kendisi başlar.";

        readonly App app;
        readonly string notice;

        string id = "";
        string phone = "";
        string code = "";
        /// <summary>
        /// Selects which identity field receives digits: false means the ID field, true means the
        /// phone field.
        /// </summary>
        bool onPhone;
        string maskedPhone = "";

        bool busy;
        string error;

        /// <summary>
        /// A non-null challengeId puts the view on the code step. lastChallenge survives Back, so a
        /// later "Kod gönder" passes the earlier challenge to LoginStart.
        /// </summary>
        string challengeId;
        string lastChallenge;
        /// <summary>
        /// Both times are absolute UTC instants. SendCode computes them from the relative seconds
        /// in the server's reply.
        /// </summary>
        DateTime resendAt, expiresAt;
        /// <summary>
        /// Set when the code expires locally or when the server reports it dead. While it is set,
        /// digit entry and submit stay blocked until a resend.
        /// </summary>
        bool codeDead;
        /// <summary>
        /// Holds the cooldown second last painted. The value -1 matches no real count, so the next
        /// Tick always repaints.
        /// </summary>
        int shownSeconds = -1;

        RectangleF idBox, phoneBox, codeBox;
        float infoY, infoH, hintY, errorY, noteY, noteH, versionY;

        Btn submit, erase, resend;

        public override string Subtitle { get { return "Giriş"; } }
        bool OnCode { get { return challengeId != null; } }

        string InfoText {
            get {
                return maskedPhone + " numarasına SMS gönderildi. Kodu işletme sahibinden isteyin; 5 dakika geçerlidir.";
            }
        }

        public LoginView(App app, string notice) {
            this.app = app;
            this.notice = notice;
        }

        /// <summary>Seconds left before "Kodu yeniden gönder" unlocks.</summary>
        int ResendSeconds {
            // Ceiling rounds a partial second up, so 0.2 s left still shows 1. Max clamps a past
            // resendAt to 0.
            get { return Math.Max(0, (int)Math.Ceiling((resendAt - DateTime.UtcNow).TotalSeconds)); }
        }

        /// <summary>Label of the resend command, with the countdown while cooling down.</summary>
        string ResendLabel {
            get {
                // A dead code ignores the cooldown and shows the plain label. For example, s = 75
                // renders as "1:15".
                int s = codeDead ? 0 : ResendSeconds;
                if (s <= 0) return "Kodu yeniden gönder";
                return "Kodu yeniden gönder · " + (s / 60).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ":" + (s % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // ------------------------------------------------------------------ layout

        public override float Layout(Graphics g, float width, float top) {
            float pad = Theme.ToPixels(18), inner = width - pad * 2, y = top + Theme.ToPixels(16);
            // Only one step is laid out. Each branch adds its own buttons and returns the Y
            // position below them.
            y = OnCode ? LayoutCode(g, pad, inner, y) : LayoutIdentity(g, pad, inner, y);

            versionY = y; y += Theme.ToPixels(34);

            // Runs after the buttons exist, so their enabled state and labels match the current
            // state on the first paint.
            Refresh();
            return y - top;
        }

        /// <summary>Kasa-ID + mekan telefonu ekranı.</summary>
        float LayoutIdentity(Graphics g, float pad, float inner, float y) {
            // The identity step has no resend button. Clearing it keeps Refresh and the Resend
            // guard from acting on a button left over from the code step.
            resend = null;

            // A notice takes the top slot. Without one, the fixed Note is placed at the bottom
            // instead.
            if (notice != null) {
                noteY = y;
                noteH = Theme.Measure(g, notice, Theme.Font(13, Theme.Weight.SemiBold), inner - Theme.ToPixels(24)) + Theme.ToPixels(16);
                y += noteH + Theme.ToPixels(12);
            }

            y += Theme.ToPixels(22);
            idBox = new RectangleF(pad, y, inner, Theme.ToPixels(54));
            // The field works only as a click target that moves focus. Its icon delegate draws
            // nothing, and PaintField draws what the user sees.
            Add(idBox, "", BtnStyle.Link, delegate { onPhone = false; Changed(); }).Icon = delegate { };
            y += idBox.Height + Theme.ToPixels(14) + Theme.ToPixels(22);

            phoneBox = new RectangleF(pad, y, inner, Theme.ToPixels(54));
            Add(phoneBox, "", BtnStyle.Link, delegate { onPhone = true; Changed(); }).Icon = delegate { };
            y += phoneBox.Height + Theme.ToPixels(6);

            hintY = y; y += Theme.ToPixels(20);
            errorY = y; y += Theme.ToPixels(36) + Theme.ToPixels(6);

            // NumPad returns the height it used and hands back the erase and submit buttons that
            // Refresh later updates.
            y += Ui.NumPad(this, pad, y, inner, Press, Erase, "Kod gönder", Submit, out erase, out submit) + Theme.ToPixels(14);

            if (notice == null) {
                noteY = y;
                noteH = Theme.Measure(g, Note, Theme.Font(12.5f, Theme.Weight.Regular), inner - Theme.ToPixels(24)) + Theme.ToPixels(18);
                y += noteH + Theme.ToPixels(12);
            }
            return y;
        }

        /// <summary>SMS doğrulama ekranı.</summary>
        float LayoutCode(Graphics g, float pad, float inner, float y) {
            infoY = y;
            infoH = Theme.Measure(g, InfoText, Theme.Font(13f, Theme.Weight.SemiBold), inner - Theme.ToPixels(24)) + Theme.ToPixels(18);
            y += infoH + Theme.ToPixels(12) + Theme.ToPixels(22);

            codeBox = new RectangleF(pad, y, inner, Theme.ToPixels(64));
            y += codeBox.Height + Theme.ToPixels(8);

            // geri | yeniden gönder
            Btn back = Add(new RectangleF(pad, y, Theme.ToPixels(110), Theme.ToPixels(30)), "‹ Geri", BtnStyle.Link, Back);
            back.Icon = delegate(Graphics gg, RectangleF r, Color c) {
                Theme.Text(gg, "‹ Geri", Theme.Font(13.5f, Theme.Weight.SemiBold), c, r, StringAlignment.Near, StringAlignment.Center);
            };

            // The label gains a countdown while waiting, so the command is made
            // wide enough for the longer form or it clips.
            float resendW = Theme.ToPixels(270);
            // Right-aligned: the left edge is the right margin minus the fixed width.
            resend = Add(new RectangleF(pad + inner - resendW, y, resendW, Theme.ToPixels(30)),
                         "", BtnStyle.Link, Resend);
            resend.Icon = delegate(Graphics gg, RectangleF r, Color c) {
                // Reads resend.Enabled at paint time, so the colour follows the latest value
                // Refresh set.
                bool enabled = resend != null && resend.Enabled;
                Theme.Text(gg, ResendLabel, Theme.Font(13.5f, Theme.Weight.SemiBold),
                    enabled ? c : Theme.Muted, r, StringAlignment.Far, StringAlignment.Center);
            };
            y += Theme.ToPixels(30) + Theme.ToPixels(6);

            errorY = y; y += Theme.ToPixels(36) + Theme.ToPixels(6);

            y += Ui.NumPad(this, pad, y, inner, Press, Erase, "Giriş yap", Submit, out erase, out submit) + Theme.ToPixels(14);
            return y;
        }

        void Refresh() {
            // Until the first Layout runs there are no buttons to update.
            if (submit == null) return;

            if (OnCode) {
                // Submit needs exactly six digits and a live code. Resend becomes available once
                // the cooldown reaches zero, or right away when the code is dead.
                submit.Enabled = !busy && !codeDead && code.Length == CodeLength;
                submit.Label = busy ? "Giriliyor…" : "Giriş yap";
                if (resend != null) resend.Enabled = !busy && (codeDead || ResendSeconds <= 0);
            } else {
                submit.Enabled = !busy && id.Length == IdLength && phone.Length == PhoneLength;
                submit.Label = busy ? "Gönderiliyor…" : "Kod gönder";
            }

            // The busy labels are longer, so they use a smaller font.
            submit.FontSize = busy ? 15 : 19;
            erase.Enabled = !busy;

            // Digit keys are recognised by their Key style. They are disabled while a request runs
            // or while the code step's code is dead.
            foreach (Btn b in Buttons)
                if (b.Style == BtnStyle.Key) b.Enabled = !busy && !(OnCode && codeDead);
        }

        // ------------------------------------------------------------------ paint

        public override void Paint(Graphics g, float width, float top) {
            float pad = Theme.ToPixels(18), inner = width - pad * 2;
            Font label = Theme.Font(13f, Theme.Weight.SemiBold);

            if (OnCode) {
                RectangleF info = new RectangleF(pad, infoY, inner, infoH);
                Theme.Fill(g, info, Theme.ToPixels(12), Theme.Soft);
                Theme.Wrap(g, InfoText, Theme.Font(13f, Theme.Weight.SemiBold), Theme.Strong,
                           RectangleF.Inflate(info, -Theme.ToPixels(12), -Theme.ToPixels(9)), StringAlignment.Near);

                Theme.Text(g, "SMS kodu", label, Theme.Ink,
                           new RectangleF(pad, codeBox.Y - Theme.ToPixels(22), inner, Theme.ToPixels(20)),
                           StringAlignment.Near, StringAlignment.Center);
                Ui.DigitBoxes(g, codeBox, code, CodeLength, !busy && !codeDead, false, 28);
            } else {
                if (notice != null) {
                    RectangleF nb = new RectangleF(pad, noteY, inner, noteH);
                    Theme.Fill(g, nb, Theme.ToPixels(12), Theme.WarnSoft);
                    Theme.Wrap(g, notice, Theme.Font(13, Theme.Weight.SemiBold), Theme.WarnInk,
                               RectangleF.Inflate(nb, -Theme.ToPixels(12), -Theme.ToPixels(8)), StringAlignment.Near);
                }

                Theme.Text(g, "Kasa ID", label, Theme.Ink, new RectangleF(pad, idBox.Y - Theme.ToPixels(22), inner, Theme.ToPixels(20)),
                           StringAlignment.Near, StringAlignment.Center);
                Theme.Text(g, "Mekan telefonu", label, Theme.Ink,
                           new RectangleF(pad, phoneBox.Y - Theme.ToPixels(22), inner, Theme.ToPixels(20)),
                           StringAlignment.Near, StringAlignment.Center);

                // Only the focused field gets a highlighted border and caret, and neither shows
                // while a request is in flight.
                PaintField(g, idBox, "KASA-", id, !onPhone && !busy);
                PaintField(g, phoneBox, "0", Group(phone), onPhone && !busy);

                Theme.Text(g, "İşletme sahibinin cep telefonu · kod bu numaraya SMS ile gelir", Theme.Font(12.5f, Theme.Weight.Regular), Theme.Muted,
                           new RectangleF(pad, hintY, inner, Theme.ToPixels(20)), StringAlignment.Center, StringAlignment.Center);

                if (notice == null) {
                    RectangleF nb = new RectangleF(pad, noteY, inner, noteH);
                    Theme.Fill(g, nb, Theme.ToPixels(12), Theme.Soft);
                    Theme.Wrap(g, Note, Theme.Font(12.5f, Theme.Weight.Regular), Theme.Strong,
                               RectangleF.Inflate(nb, -Theme.ToPixels(12), -Theme.ToPixels(9)), StringAlignment.Near);
                }
            }

            // Both steps share this error slot, placed at errorY by whichever layout ran.
            if (error != null)
                Theme.Wrap(g, error, Theme.Font(13, Theme.Weight.SemiBold), Theme.Danger,
                           new RectangleF(pad, errorY + Theme.ToPixels(2), inner, Theme.ToPixels(36)), StringAlignment.Center);

            Ui.PaintVersion(g, pad, inner, versionY);
        }

        /// <summary>A segmented field: a tiny "KASA-" / "0" notation before the digits.</summary>
        static void PaintField(Graphics g, RectangleF box, string prefix, string value, bool focused) {
            Theme.Fill(g, box, Theme.ToPixels(12), Color.White);
            Theme.Stroke(g, box, Theme.ToPixels(12), focused ? Theme.Primary : Theme.Line, Theme.Scale * (focused ? 2f : 1.2f));

            Font digits = Theme.Font(21f, Theme.Weight.Bold);
            float cx = box.X + Theme.ToPixels(16);

            using (StringFormat fmt = StringFormat.GenericTypographic) {
                using (SolidBrush dim = new SolidBrush(Theme.Hex("#A79C95")))
                using (SolidBrush ink = new SolidBrush(Theme.Ink)) {
                    // Makes measured widths include trailing spaces, so the digits start exactly
                    // after the prefix.
                    fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

                    // Ayni satirda oturuyor: prefiksi, baslangictan onun genisligi kadar
                    // ilerletilmis rakamla ciziyoruz - soldan oyle eklendigi icin.
                    float prefixWidth = g.MeasureString(prefix, digits, 1000, fmt).Width;
                    // Vertically centres the text line inside the box.
                    float ty = box.Y + (box.Height - digits.GetHeight(g)) / 2f;
                    g.DrawString(prefix, digits, dim, cx, ty, fmt);
                    g.DrawString(value, digits, ink, cx + prefixWidth, ty, fmt);

                    if (focused) {            // a slim caret, so there's no box-in-a-box
                        // The caret sits 3 scaled pixels past the end of the measured prefix and
                        // value.
                        float caret = cx + prefixWidth + g.MeasureString(value, digits, 1000, fmt).Width + Theme.ToPixels(3);
                        using (SolidBrush br = new SolidBrush(Theme.Primary))
                            g.FillRectangle(br, caret, box.Y + box.Height * 0.25f, Theme.Scale * 2.2f, box.Height * 0.5f);
                    }
                }
            }
        }

        /// <summary>Telefonu gruplara ayırıyor: 532 111 22 45.</summary>
        static string Group(string d) {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < d.Length; i++) {
                // Inserts a space before the digits at indexes 3, 6 and 8. For example,
                // "5321112245" becomes "532 111 22 45". Shorter input gets only the spaces it has
                // reached.
                if (i == 3 || i == 6 || i == 8) sb.Append(' ');
                sb.Append(d[i]);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ input

        /// <summary>A number from the on-screen pad or the keyboard.</summary>
        void Press(char ch) {
            if (busy) return;
            // Keyboard characters arrive here too, so anything other than a digit is dropped.
            if (ch < '0' || ch > '9') return;

            if (OnCode) {
                if (codeDead || code.Length >= CodeLength) return;
                error = null;
                code += ch;
            } else {
                error = null;
                if (!onPhone) {
                    if (id.Length >= IdLength) return;
                    id += ch;
                    // Focus moves to the phone field automatically after the fifth ID digit.
                    if (id.Length == IdLength) onPhone = true;
                } else {
                    // A leading zero is refused because the "0" is shown as a prefix and added by
                    // SendCode.
                    if (phone.Length == 0 && ch == '0') return; // number comes without the leading 0
                    if (phone.Length >= PhoneLength) return;
                    phone += ch;
                }
            }
            Changed();
        }

        void Erase() {
            if (busy) return;

            if (OnCode) {
                if (codeDead) return;
                error = null;
                if (code.Length > 0) code = code.Substring(0, code.Length - 1);
            } else {
                error = null;
                // Erasing in an empty phone field moves focus back to the ID field instead of
                // deleting.
                if (onPhone) {
                    if (phone.Length > 0) phone = phone.Substring(0, phone.Length - 1);
                    else onPhone = false;
                } else if (id.Length > 0) {
                    id = id.Substring(0, id.Length - 1);
                }
            }
            Changed();
        }

        /// <summary>
        /// Buttons are refreshed before the repaint, so the painted state and the button state
        /// agree.
        /// </summary>
        void Changed() { Refresh(); Host.Invalidate(); }

        async void Submit() {
            if (busy) return;

            if (OnCode) {
                if (codeDead || code.Length != CodeLength) return;
                busy = true; error = null; Changed();

                // While awaiting, busy blocks all input. busy is cleared after the call even if
                // the view is no longer shown.
                LoginStep step = await app.LoginVerify(challengeId, code);
                busy = false;

                // Errors are applied only if this view is still current. A result without an error
                // leaves this screen unchanged.
                if (step.Error != null && Host.Current == this) {
                    error = step.Error;
                    // The wrong code is cleared so the next attempt starts empty.
                    code = "";
                    if (step.CodeDead) codeDead = true;
                    Changed();
                }
                return;
            }

            if (id.Length != IdLength || phone.Length != PhoneLength) return;
            // Only mobile numbers pass. "5321112245" goes on, while "2121112245" shows the example
            // error and sends nothing.
            if (phone[0] != '5') {
                error = "Cep telefonunu yazın: 5 ile başlayan 10 rakam, ör. 0532 111 22 45";
                Changed();
                return;
            }

            // On the first send lastChallenge is null. After a Back it carries the earlier
            // challenge.
            SendCode(lastChallenge);
        }

        async void SendCode(string previous) {
            busy = true; error = null; Changed();

            LoginStep step = await app.LoginStart("KASA-" + id, "0" + phone, previous);
            busy = false;
            // If another view replaced this one during the request, the result is dropped.
            if (Host.Current != this) return;

            if (step.Error != null) {
                error = step.Error;
                Changed();
                return;
            }

            // Setting challengeId switches the view to the code step. The new code starts empty
            // and live.
            challengeId = step.ChallengeId;
            lastChallenge = step.ChallengeId;
            maskedPhone = step.Phone;
            code = "";
            codeDead = false;
            // For example, ResendIn = 60 locks resend for one minute from now.
            resendAt = DateTime.UtcNow.AddSeconds(step.ResendIn);
            expiresAt = DateTime.UtcNow.AddSeconds(step.ExpiresIn);
            shownSeconds = -1;

            // The code step has a different set of buttons and positions, so a full layout is
            // needed rather than a repaint.
            Host.Relayout();     // the page changes shape around the code field
        }

        /// <summary>A new SMS for the same registration.</summary>
        void Resend() {
            // Guards against the button being pressed while disabled or while a request is
            // running.
            if (busy || resend == null || !resend.Enabled) return;
            // Passes the current challenge as the previous one, so the new SMS belongs to the same
            // registration.
            SendCode(challengeId);
        }

        void Back() {
            if (busy) return;
            // Returns to the identity step. The typed ID and phone are kept, and lastChallenge is
            // kept for the next send.
            challengeId = null;
            code = "";
            error = null;
            codeDead = false;
            onPhone = true;      // focus back on the phone field
            Host.Relayout();
        }

        public override void Tick() {
            // Countdowns pause while a request is running and do nothing on the identity step.
            if (!OnCode || busy) return;

            // The code's TTL and the resend cooldown both count down locally.
            if (!codeDead && DateTime.UtcNow >= expiresAt) {
                codeDead = true;
                code = "";
                error = "Kodun süresi doldu. \"Kodu yeniden gönder\"e basın.";
                Changed();
                return;
            }

            int s = ResendSeconds;
            // Repaints only when the displayed second changes, not on every tick.
            if (s == shownSeconds) return;
            shownSeconds = s;
            Changed();
        }

        /// <summary>
        /// Every character is reported as handled, including ignored ones.
        /// </summary>
        public override bool KeyChar(char ch) { Press(ch); return true; }
        public override bool KeyDown(Keys key) {
            if (key == Keys.Back || key == Keys.Delete) Erase();
            else if (key == Keys.Tab && !OnCode) { onPhone = !onPhone; Changed(); }
            else if (key == Keys.Return) {
                // Return on a complete ID moves to the phone field. In every other case it
                // submits.
                if (!OnCode && !onPhone && id.Length == IdLength) { onPhone = true; Changed(); }
                else Submit();
            }
            return true;
        }
    }
}
