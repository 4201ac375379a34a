/*
 * Shows the result of checking a code: a success screen built from the response dictionary (user,
 * discount rate, optional deal), or an error screen chosen by an error-kind string. Layout
 * measures the text and fixes every position. It stores one drawing closure per section in
 * painters and registers buttons through Add. Paint replays those closures and draws a countdown
 * rail at barY. Tick advances a counter and asks the app to collapse once ticksTotal is reached,
 * and typed keys send the user back to code entry. Layout must run before Paint, because only
 * Layout fills painters and barY.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace TelviVan
{
    internal sealed class ResultView : View
    {
        readonly App app;
        readonly Dictionary<string, object> code; // verildi ise geçerli kod cevabı
        readonly string entered;
        /// <summary>
        /// Picks the error screen's title, body, icon and buttons; it stays null in the success
        /// constructor.
        /// </summary>
        readonly string errorKind;
        readonly string usedAt;
        /// <summary>
        /// When set, a repeat warning is placed above the success box.
        /// </summary>
        readonly bool again;
        /// <summary>
        /// Number of ticks before the view collapses: 120 for a success with a deal, 80 for a plain
        /// success, 180 for any error screen.
        /// </summary>
        readonly int ticksTotal;
        int ticks;
        /// <summary>
        /// Filled later by the photo-loading callback; the painter reads it at paint time, so a
        /// late photo needs only a repaint, not a new layout.
        /// </summary>
        Image photo;
        /// <summary>
        /// Top of the countdown rail. It is 0 until Layout runs and -1 on error screens, and Paint
        /// and Tick only draw it when it is above 0.
        /// </summary>
        float barY;
        /// <summary>
        /// Drawing steps recorded by Layout and replayed in order by Paint, so later sections draw
        /// over earlier ones.
        /// </summary>
        readonly List<Action<Graphics>> painters = new List<Action<Graphics>>();

        /// <summary>
        /// A non-null code is what makes Layout take the success branch.
        /// </summary>
        public ResultView(App app, Dictionary<string, object> code, bool again)
        {
            this.app = app;
            this.code = code;
            this.again = again;
            var deal = Json.Obj(code, "deal");
            // A deal adds more to read, so the view stays up longer: 120 ticks against 80.
            ticksTotal = deal != null ? 120 : 80;
            var user = Json.Obj(code, "user");
            string url = Json.Str(user, "photoUrl");
            // The photo is requested only for a non-empty URL. The callback repaints only while
            // this view is still the host's current view.
            if (!string.IsNullOrEmpty(url)) app.LoadPhoto(url, delegate(Image image)
            {
                photo = image;
                if (Host != null && Host.Current == this) Host.Invalidate();
            });
        }

        /// <summary>
        /// code stays null here, so Layout builds the error screen and the success-only fields keep
        /// their defaults.
        /// </summary>
        public ResultView(App app, string entered, string errorKind, string usedAt)
        {
            this.app = app;
            this.entered = entered;
            this.errorKind = errorKind;
            this.usedAt = usedAt;
            ticksTotal = 180;
        }

        public override float Layout(Graphics g, float width, float top)
        {
            // Cleared first so that a second layout, for example after a resize, does not draw
            // every section twice.
            painters.Clear();
            float pad = Theme.ToPixels(18f);
            float inner = width - pad * 2;
            float y = top + Theme.ToPixels(20f);
            if (code != null) y = LayoutSuccess(g, pad, inner, y);
            else y = LayoutError(g, pad, inner, y);

            float footerY = y;
            // footerY is its own local because C# closures capture variables: capturing y would
            // draw at whatever y held later.
            painters.Add(delegate(Graphics gg) { Ui.PaintVersion(gg, pad, inner, footerY); });
            y += Theme.ToPixels(34f);
            // Returns the height used, measured from top rather than as an absolute position.
            return y - top;
        }

        /// <summary>
        /// Stacks the sections from top to bottom: an optional repeat warning, a tinted box with
        /// badge, user card and rate text, an optional deal box, the code line, the countdown rail,
        /// the new-code button and a hint. It returns the y just below the hint.
        /// </summary>
        float LayoutSuccess(Graphics g, float pad, float inner, float y)
        {
            long rate = Json.Num(code, "rate");
            var deal = Json.Obj(code, "deal");
            var user = Json.Obj(code, "user");
            // An empty username makes the avatar fall back to "?" and the handle show as just "@".
            string username = Json.Str(user, "username") ?? "";

            if (again)
            {
                // Clock returns "" when usedAt is missing or unparseable, and then the time in
                // brackets is left out.
                string time = Clock(Json.Str(code, "usedAt"));
                string warn = "Bu kod az önce bu kasada doğrulandı"
                              + (time != "" ? " (saat " + time + ")" : "")
                              + ". İndirimi ikinci kez uygulamayın.";
                var warnFont = Theme.Font(14.5f, Theme.Weight.Bold);
                // Measured 32 px narrower than the box, matching the 16 px side insets in the
                // painter. warnH then adds 12 px above and 12 px below the text.
                float warnTextH = Theme.Measure(g, warn, warnFont, inner - Theme.ToPixels(32f));
                float warnY = y;
                float warnH = warnTextH + Theme.ToPixels(24f);
                painters.Add(delegate(Graphics gg)
                {
                    Theme.Fill(gg, new RectangleF(pad, warnY, inner, warnH), Theme.ToPixels(14f), Theme.WarnSoft);
                    Theme.Wrap(gg, warn, warnFont, Theme.WarnInk,
                               new RectangleF(pad + Theme.ToPixels(16f), warnY + Theme.ToPixels(12f),
                                              inner - Theme.ToPixels(32f), warnTextH), StringAlignment.Center);
                });
                y += warnH + Theme.ToPixels(12f);
            }

            float boxTop = y;
            /* Yüzey içindeki yazılar yüzeyin kendi yazı renginden okunur. */
            Color text = Theme.MintInk;

            float badge = Theme.ToPixels(46);
            // The badge is 46 px and starts 16 px below the box top; the user card follows 14 px
            // under it.
            float badgeY = y + Theme.ToPixels(16);
            y = badgeY + badge + Theme.ToPixels(14);

            float cardY = y;
            float cardH = Theme.ToPixels(66);
            y += cardH + Theme.ToPixels(14);

            float rateY = y;
            // A rate of 0 or less reserves no space, and the painter skips the rate block too.
            // Without a deal the block takes 62 + 28 = 90 px; with a deal it takes only the 28 px
            // line.
            if (rate > 0)
            {
                if (deal == null) y += Theme.ToPixels(62f); /* büyük yüzde rakamı */
                y += Theme.ToPixels(28f);                   /* satır: ürüne göre hesap/geneli uyarı */
            }
            // Four px of padding below the last row closes the tinted box.
            float boxBottom = y + Theme.ToPixels(4);

            painters.Add(delegate(Graphics gg)
            {
                Theme.Fill(gg, new RectangleF(pad, boxTop, inner, boxBottom - boxTop),
                           Theme.ToPixels(18), Theme.Hex("#EEF8F3"));
                Ui.Badge(gg, new RectangleF(pad + (inner - badge) / 2, badgeY, badge, badge),
                         Theme.Mint, Color.White, 'v');

                RectangleF card = new RectangleF(pad + Theme.ToPixels(16), cardY, inner - Theme.ToPixels(32), cardH);
                Theme.Fill(gg, card, Theme.ToPixels(14), Color.White);
                float ph = Theme.ToPixels(46);
                // The 46 px avatar is centred in the 66 px card, so it sits (66 - 46) / 2 = 10 px
                // from the card's top.
                RectangleF ava = new RectangleF(card.X + Theme.ToPixels(10), card.Y + (cardH - ph) / 2, ph, ph);
                if (photo != null)
                {
                    // The photo is clipped to a circle, and ResetClip runs before the path is
                    // disposed so later drawing is not clipped.
                    using (var clip = new GraphicsPath())
                    {
                        clip.AddEllipse(ava);
                        gg.SetClip(clip);
                        gg.DrawImage(photo, ava);
                        gg.ResetClip();
                    }
                }
                else
                {
                    using (var gradient = new LinearGradientBrush(ava, Theme.Hex("#C98656"), Theme.Strong, 45))
                        gg.FillEllipse(gradient, ava);
                    // Takes up to two letters and uppercases them with Turkish casing, so "iz"
                    // becomes "İZ" rather than "IZ".
                    string initials = username.Length > 0
                        ? username.Substring(0, Math.Min(2, username.Length)).ToUpper(new CultureInfo("tr-TR"))
                        : "?";
                    Theme.Text(gg, initials, Theme.Font(16, Theme.Weight.Bold), Color.White, ava,
                               StringAlignment.Center, StringAlignment.Center);
                }
                float cx = ava.Right + Theme.ToPixels(12);
                // The text column runs from cx to 10 px inside the card's right edge.
                float tw = card.Right - cx - Theme.ToPixels(10);
                Theme.Text(gg, "@" + username, Theme.Font(18, Theme.Weight.Bold), Theme.Ink,
                           new RectangleF(cx, card.Y + Theme.ToPixels(11), tw, Theme.ToPixels(24)),
                           StringAlignment.Near, StringAlignment.Center);
                long num = Json.Num(code, "customerNumber");
                long here = Json.Num(code, "codesHere");
                // The per-venue count is added only when codesHere is positive; the customer
                // number is always shown.
                string note = "Müşteri no " + num + (here > 0 ? " · bu mekanda " + here + ". kodu" : "");
                Theme.Text(gg, note, Theme.Font(12.5f, Theme.Weight.Regular), Theme.Muted,
                           new RectangleF(cx, card.Y + Theme.ToPixels(36), tw, Theme.ToPixels(18)),
                           StringAlignment.Near, StringAlignment.Center);

                if (rate > 0)
                {
                    // Starts at the reserved rate position and moves down 62 px past the large
                    // percentage, the same offset Layout reserved.
                    float lineY = rateY;
                    if (deal == null)
                    {
                        Theme.Text(gg, "%" + rate, Theme.Font(54, Theme.Weight.Bold), text,
                                   new RectangleF(pad, lineY - Theme.ToPixels(4), inner, Theme.ToPixels(66)),
                                   StringAlignment.Center, StringAlignment.Center);
                        lineY += Theme.ToPixels(62);
                    }
                    string line = deal == null
                        ? "Hesaba %" + rate + " indirim uygulayın"
                        : "Diğer ürünlerde %" + rate + " TorroVo indirimi uygulayın";
                    Theme.Text(gg, line, Theme.Font(deal == null ? 17f : 14.5f, Theme.Weight.Bold),
                               text, new RectangleF(pad, lineY, inner, Theme.ToPixels(26f)),
                               StringAlignment.Center, StringAlignment.Center);
                }
            });

            // The deal box, when present, starts 12 px below the tinted box and pushes everything
            // after it down.
            y = boxBottom + Theme.ToPixels(12);
            if (deal != null) y = LayoutDeal(g, pad, inner, y, deal);

            string codeText = Json.Str(code, "code") ?? "";
            string usedTime = Clock(Json.Str(code, "usedAt"));
            float metaY = y;
            painters.Add(delegate(Graphics gg)
            {
                Theme.Text(gg, "Kod " + codeText + (usedTime != "" ? " · " + usedTime : "") + " · tek kullanımlık, artık geçmez",
                           Theme.Font(12.5f, Theme.Weight.Regular), Theme.Muted,
                           new RectangleF(pad, metaY, inner, Theme.ToPixels(18)), StringAlignment.Center, StringAlignment.Center);
            });
            y += Theme.ToPixels(18) + Theme.ToPixels(10);

            // Records the rail's top for Paint and Tick. The rail is 5 px tall and sits 14 px
            // above the button.
            barY = y;
            y += Theme.ToPixels(5) + Theme.ToPixels(14);
            // The new-code button opens entry with an empty field.
            Add(new RectangleF(pad, y, inner, Theme.ToPixels(54)), "Yeni kod", BtnStyle.Secondary,
                delegate { app.ShowEntry(""); });
            y += Theme.ToPixels(54) + Theme.ToPixels(10);

            float footY = y;
            painters.Add(delegate(Graphics gg)
            {
                Theme.Text(gg, "Kasaya geçince de açık kalır, birkaç saniye sonra küçülür",
                           Theme.Font(12.5f, Theme.Weight.Regular), Theme.Muted,
                           new RectangleF(pad, footY, inner, Theme.ToPixels(18)), StringAlignment.Center, StringAlignment.Center);
            });
            return y + Theme.ToPixels(18) + Theme.ToPixels(14);
        }

        /// <summary>
        /// Lists the deal's items grouped by name in first-seen order. Items A, B, A become "2× A"
        /// then "1× B". quantity is at least 1, so a missing or zero value shows no multiplier in
        /// the heading.
        /// </summary>
        float LayoutDeal(Graphics g, float pad, float inner, float y, Dictionary<string, object> deal)
        {
            string name = Json.Str(deal, "name") ?? "Fırsat";
            long quantity = Math.Max(1, Json.Num(deal, "quantity"));
            long total = Json.Num(deal, "total");
            long normal = Json.Num(deal, "normalTotal");
            string payment = Json.Str(deal, "payment");
            // Only the exact value "wallet" switches the payment line's wording and its mint
            // colours; anything else, including null, uses the collect-at-till wording.
            bool wallet = payment == "wallet";

            var names = new List<string>();
            var counts = new Dictionary<string, int>();
            // Each element of items is cast to a dictionary by the foreach, so an element of any
            // other type throws here.
            foreach (Dictionary<string, object> it in Json.Arr(deal, "items"))
            {
                string n = Json.Str(it, "name") ?? "";
                // names keeps the display order, while counts holds how many items share each
                // name.
                if (!counts.ContainsKey(n)) { counts[n] = 0; names.Add(n); }
                counts[n]++;
            }

            string head = "Fırsat: " + name + (quantity > 1 ? " × " + quantity : "");
            float boxTop = y;
            float x = pad + Theme.ToPixels(16f);
            float w = inner - Theme.ToPixels(32f);

            float titleY = y + Theme.ToPixels(12f);
            y = titleY + Theme.ToPixels(24f) + Theme.ToPixels(4f);
            float listY = y;
            // Each distinct name takes a 22 px row, plus 6 px below the list.
            y += names.Count * Theme.ToPixels(22f) + Theme.ToPixels(6f);
            float priceY = y;
            y += Theme.ToPixels(20f) + Theme.ToPixels(10f);

            string pay = wallet ? "Cüzdanla ödendi · " + Theme.Price(total) + " · fırsat için kasada ödeme ALMAYIN"
                                : "Kasada alınacak: " + Theme.Price(total);
            float payY = y;
            var payFont = Theme.Font(16f, Theme.Weight.Bold);
            // The pay box is at least 44 px tall, or the wrapped text height plus 20 px if that is
            // taller. The text is measured 24 px narrower to match the 12 px inflate used when
            // drawing.
            float payH = Math.Max(Theme.ToPixels(44f), Theme.Measure(g, pay, payFont, w - Theme.ToPixels(24f)) + Theme.ToPixels(20f));
            y += payH + Theme.ToPixels(14f);
            float boxBottom = y;

            painters.Add(delegate(Graphics gg)
            {
                RectangleF box = new RectangleF(pad, boxTop, inner, boxBottom - boxTop);
                Theme.Fill(gg, box, Theme.ToPixels(16), Color.White);
                Theme.Stroke(gg, box, Theme.ToPixels(16), Theme.Line, Theme.Scale * 1.2f);
                Theme.Text(gg, head, Theme.Font(16f, Theme.Weight.Bold), Theme.Ink,
                           new RectangleF(x, titleY, w, Theme.ToPixels(24f)), StringAlignment.Near, StringAlignment.Center);
                float itemY = listY;
                foreach (var nm in names)
                {
                    Theme.Text(gg, counts[nm] + "× " + nm, Theme.Font(14.5f, Theme.Weight.Regular), Theme.Ink,
                               new RectangleF(x, itemY, w, Theme.ToPixels(22f)), StringAlignment.Near, StringAlignment.Center);
                    itemY += Theme.ToPixels(22f);
                }
                string fine = "Fırsat fiyatı " + Theme.Price(total)
                              + (normal > total ? " (normal " + Theme.Price(normal) + ")" : "");
                Theme.Text(gg, fine, Theme.Font(13f, Theme.Weight.Regular), Theme.Muted,
                           new RectangleF(x, priceY, w, Theme.ToPixels(20f)), StringAlignment.Near, StringAlignment.Center);
                RectangleF payBox = new RectangleF(x, payY, w, payH);
                Theme.Fill(gg, payBox, Theme.ToPixels(12), wallet ? Theme.MintSoft : Theme.WarnSoft);
                using (var payFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (var br = new SolidBrush(wallet ? Theme.MintInk : Theme.WarnInk))
                    gg.DrawString(pay, payFont, br, RectangleF.Inflate(payBox, -Theme.ToPixels(12), 0), payFormat);
            });
            return y;
        }

        /// <summary>
        /// Maps errorKind to a title, body, badge icon, badge colour and whether a retry button is
        /// offered. Any unlisted kind, including null, gets the not-found text.
        /// </summary>
        float LayoutError(Graphics g, float pad, float inner, float y)
        {
            string title;
            string body;
            char icon = '!';
            Color fill = Theme.Danger;
            bool retry = false;
            switch (errorKind)
            {
                case "used":      title = "Bu kod kullanılmış";            body = (Clock(usedAt) != "" ? "Doğrulandığı saat: " + Clock(usedAt) + ". " : "") + "Aynı kod ikinci kez geçmez."; break;
                case "expired":   title = "Kodun süresi dolmuş";           body = "Müşteri uygulamadan yeni kod oluşturabilir."; break;
                case "other_cafe":title = "Bu kod başka bir mekanın";      body = "Kod yalnızca oluşturulduğu mekanda geçer."; break;
                case "left":      title = "Müşteri mekandan ayrılmış";     body = "Uygulamada mekandan çıkmış görünüyor; kod geçmez."; break;
                case "on_duty":   title = "Kod sahibi şu an mesaide";       body = "Çalışanın kendi mekanında kodu geçmez."; break;
                // Offline is the only case with the 'x' icon and the neutral surface, muted body
                // and ink title in place of the danger colours.
                case "offline":   title = "İnternet bağlantısı yok";       body = "Kod doğrulanamadı. Bağlantı gelince yeniden deneyin."; icon = 'x'; fill = Theme.Muted; retry = true; break;
                case "too_many":  title = "Çok fazla yanlış kod";          body = "Birkaç dakika bekleyip yeniden deneyin."; fill = Theme.Hex("#E08A00"); break;
                case "failed":    title = "Kod doğrulanamadı";              body = "Bir sorun oldu. Biraz sonra yeniden deneyin."; retry = true; break;
                default:          title = "Kod bulunamadı";                body = "Müşteriden uygulamadaki kodu yeniden okumasını isteyin."; break;
            }

            float boxTop = y;
            float badge = Theme.ToPixels(46);
            float badgeY = y + Theme.ToPixels(16);
            float titleY = badgeY + badge + Theme.ToPixels(12);
            var bodyFont = Theme.Font(14.5f, Theme.Weight.Regular);
            // Measured 40 px narrower, matching the 20 px side insets used when the body is
            // wrapped.
            float bodyH = Theme.Measure(g, body, bodyFont, inner - Theme.ToPixels(40));
            float bodyY = titleY + Theme.ToPixels(28f) + Theme.ToPixels(4);
            float codeY = bodyY + bodyH + Theme.ToPixels(10);
            // The box ends 18 px below the 20 px entered-code line.
            float boxBottom = codeY + Theme.ToPixels(20) + Theme.ToPixels(18f);
            bool offline = errorKind == "offline";

            painters.Add(delegate(Graphics gg)
            {
                RectangleF box = new RectangleF(pad, boxTop, inner, boxBottom - boxTop);
                Theme.Fill(gg, box, Theme.ToPixels(18), offline ? Theme.Surface : Theme.DangerSoft);
                Ui.Badge(gg, new RectangleF(pad + (inner - badge) / 2, badgeY, badge, badge), fill, Color.White, icon);
                Theme.Text(gg, title, Theme.Font(19, Theme.Weight.Bold), offline ? Theme.Ink : Theme.DangerInk,
                           new RectangleF(pad, titleY, inner, Theme.ToPixels(28)), StringAlignment.Center, StringAlignment.Center);
                Theme.Wrap(gg, body, bodyFont, offline ? Theme.Muted : Theme.DangerInk,
                           new RectangleF(pad + Theme.ToPixels(20), bodyY, inner - Theme.ToPixels(40), bodyH), StringAlignment.Center);
                Theme.Text(gg, "Girilen kod: " + entered, Theme.Font(13, Theme.Weight.SemiBold), Theme.Muted,
                           new RectangleF(pad, codeY, inner, Theme.ToPixels(20)), StringAlignment.Center, StringAlignment.Center);
            });
            y = boxBottom + Theme.ToPixels(16);

            if (retry)
            {
                // Two buttons split the width with a 10 px gap: for an inner width of 300, each is
                // (300 - 10) / 2 = 145 px.
                float bw = (inner - Theme.ToPixels(10)) / 2;
                Add(new RectangleF(pad, y, bw, Theme.ToPixels(56)), "Yeniden yaz", BtnStyle.Secondary,
                    delegate { app.ShowEntry(entered); });
                // This must be the second button added, because Retry finds it as Buttons[1].
                Add(new RectangleF(pad + bw + Theme.ToPixels(10), y, bw, Theme.ToPixels(56)), "Yeniden dene", BtnStyle.Primary,
                    delegate { Retry(); });
            }
            else
                Add(new RectangleF(pad, y, inner, Theme.ToPixels(56)), "Yeniden yaz", BtnStyle.Primary,
                    delegate { app.ShowEntry(errorKind == "used" || errorKind == "too_many" ? "" : entered); });
            barY = -1; /* hatalarda sayaç çubuğu yok */
            return y + Theme.ToPixels(56) + Theme.ToPixels(18);
        }

        /// <summary>
        /// Disables and relabels the retry button so it cannot be pressed twice, repaints, then
        /// verifies the same entered code again.
        /// </summary>
        async void Retry()
        {
            var button = Buttons.Count > 1 ? Buttons[1] : null;
            if (button != null)
            {
                button.Enabled = false;
                button.Label = "Deneniyor…";
                Host.Invalidate();
            }
            await app.Verify(entered);
        }

        /// <summary>
        /// Reads the timestamp as UTC and converts it to local time, returning "HH:mm". A null,
        /// empty or unparseable value gives "". For example, 09:30 UTC in a UTC+3 zone gives
        /// "12:30".
        /// </summary>
        static string Clock(string iso)
        {
            DateTime t;
            if (string.IsNullOrEmpty(iso) ||
                !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
                return "";
            return t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        public override void Paint(Graphics g, float width, float top)
        {
            // Replays the drawing steps in the order Layout recorded them.
            foreach (var paint in painters) paint(g);
            if (barY > 0)
            {
                float pad = Theme.ToPixels(18);
                float w = width - pad * 2;
                RectangleF rail = new RectangleF(pad, barY, w, Theme.ToPixels(5));
                Theme.Fill(g, rail, Theme.ToPixels(3), Theme.SurfaceStrong);
                // The remaining fraction of the rail: with 80 total and 20 ticks, 1 - 20/80 = 0.75
                // of its width is filled. It is clamped at 0 once ticks pass the total.
                float left = Math.Max(0f, 1f - (float)ticks / ticksTotal);
                if (left > 0) Theme.Fill(g, new RectangleF(rail.X, rail.Y, rail.Width * left, rail.Height), Theme.ToPixels(3), Theme.Mint);
            }
        }

        public override void Tick()
        {
            ticks++;
            // Repaints only a 10 px strip starting 2 px above the 5 px rail, not the whole view.
            if (barY > 0)
                Host.Invalidate(new Rectangle(0, (int)barY - 2, Host.ClientSize.Width, Theme.ToPixels(10)));
            // Error screens have no rail but still count toward their 180-tick collapse.
            if (ticks >= ticksTotal) app.Collapse(true);
        }

        /* Sonuç ekranındayken yazmaya başlamak yeni kod girmek demektir */
        public override bool KeyChar(char ch)
        {
            // Normalize returns 0 for characters it does not accept, and those are ignored. Any
            // other character starts a new entry that already holds it. The key is reported as
            // handled either way.
            char c = Codes.Normalize(ch);
            if (c != 0) app.ShowEntry(c.ToString());
            return true;
        }

        public override bool KeyDown(Keys key)
        {
            // Enter on an error screen, except for used, reopens entry with the same code; on
            // success or used it opens an empty entry.
            if (key == Keys.Return) app.ShowEntry(code == null && errorKind != "used" ? entered : "");
            return true;
        }
    }
}
