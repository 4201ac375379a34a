using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelviVan
{
    /// <summary>The collapsed pill. A layered, always-on-top window: rounded, translucent and
    /// click-through over the parts outside the pill. Dragging it keeps it on screen. Owns the global
    /// hotkey, held by this one persistent window so it lives for the whole session.</summary>
    internal sealed class PillForm : Form
    {
        /// <summary>
        /// This id names the registration in WM_HOTKEY. Application hotkey ids must lie in
        /// 0x0000–0xBFFF.
        /// </summary>
        private const int HotkeyId = 0x4D46;
        private const float Shadow = 10f;      // logical padding around the pill for the drawn shadow
        private const float BodyWidth = 214f;
        private const float BodyHeight = 58f;

        public event EventHandler Clicked;
        public event EventHandler HotkeyPressed;
        public event EventHandler Moved; // fires after a drag so the caller can persist the spot

        /// <summary>
        /// The key and modifiers are read only when RegisterHotkey actually registers. A change
        /// takes effect only at the next registration.
        /// </summary>
        public static int Hotkey = (int)Keys.K;

        public static int HotkeyModifiers = Native.MOD_CONTROL | Native.MOD_SHIFT;

        private string title = "Kod gir";
        private string subtitle = "";
        private bool warning;

        private Point downAt, startLocation;
        private bool down, dragging;
        private bool hotkeyRegistered;
        public bool AllowClose;

        public PillForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "İndirim Onay Programı";
            Size = PixelSize;
        }

        public static Size PixelSize
        {
            // The window includes the shadow margin on every side.
            get { return new Size(Theme.ToPixels(BodyWidth + Shadow * 2), Theme.ToPixels(BodyHeight + Shadow * 2)); }
        }

        public static int ShadowMargin
        {
            get { return Theme.ToPixels(Shadow); }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // WS_EX_NOACTIVATE keeps clicks from taking focus away from the app the cashier is
                // using. WS_EX_LAYERED is needed for the per-pixel alpha bitmap set in Render.
                p.ExStyle |= Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_LAYERED | 0x00000008; // WS_EX_TOPMOST
                return p;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A hotkey belongs to one window handle. A recreated handle registers again, and
            // OnHandleDestroyed releases the old one.
            RegisterHotkey();
            Render();
        }

        /// <summary>Whether the global hotkey is held. False while something else owns that combination.</summary>
        public bool HotkeyRegistered { get { return hotkeyRegistered; } }

        public void RegisterHotkey()
        {
            // This does nothing while the hotkey is held or before a handle exists. A failed
            // attempt leaves the flag false, so it can be called again later.
            if (hotkeyRegistered || !IsHandleCreated) return;
            // MOD_NOREPEAT stops a held combination from firing repeatedly. The call returns false
            // while another program owns the combination.
            hotkeyRegistered = Native.RegisterHotKey(Handle, HotkeyId, HotkeyModifiers | Native.MOD_NOREPEAT, Hotkey);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The hotkey is unregistered before base runs, while Handle still refers to the
            // registered window.
            if (hotkeyRegistered) Native.UnregisterHotKey(Handle, HotkeyId);
            hotkeyRegistered = false;
            base.OnHandleDestroyed(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close requested by the user is refused unless AllowClose is set.
            if (e.CloseReason == CloseReason.UserClosing && !AllowClose) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0021) { m.Result = (IntPtr)3; return; } // WM_MOUSEACTIVATE -> MA_NOACTIVATE
            // WParam carries the id given at registration.
            if (m.Msg == Native.WM_HOTKEY && m.WParam.ToInt32() == HotkeyId)
            {
                if (HotkeyPressed != null) HotkeyPressed(this, EventArgs.Empty);
                return;
            }
            base.WndProc(ref m);
        }

        public void SetState(string newTitle, string newSubtitle, bool newWarning)
        {
            // Nothing is rendered when the state is unchanged, because each render rebuilds the
            // whole bitmap.
            if (newTitle == title && newSubtitle == subtitle && newWarning == warning) return;
            title = newTitle; subtitle = newSubtitle; warning = newWarning;
            if (IsHandleCreated) Render();
        }

        public void MoveTo(Point location)
        {
            Location = location;
            // The bitmap is pushed again together with the new Location.
            if (IsHandleCreated) Render();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            down = true; dragging = false;
            // Screen coordinates are used because the window moves under the cursor during a drag,
            // which would shift client coordinates.
            downAt = Cursor.Position; startLocation = Location;
            // Capture keeps mouse moves coming when the cursor outruns the window.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!down) return;
            Point now = Cursor.Position;
            int dx = now.X - downAt.X, dy = now.Y - downAt.Y;
            // Below this Manhattan distance the gesture stays a click. At 100% scale, 4 right plus
            // 3 down is 7, which is over 6, so it becomes a drag.
            if (!dragging && Math.Abs(dx) + Math.Abs(dy) > Theme.ToPixels(6)) dragging = true;
            if (dragging) MoveTo(Clamp(new Point(startLocation.X + dx, startLocation.Y + dy)));
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Something stole the capture mid-drag; finish the move so the new spot is still reported.
            if (!down || Capture) return;
            // Clearing down here stops a later MouseUp from also raising Clicked.
            down = false;
            if (dragging)
            {
                dragging = false;
                if (Moved != null) Moved(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!down) return;
            // Down is cleared before the capture is released. The capture-change handler then
            // returns early, so Moved fires only once.
            down = false;
            Capture = false;
            if (dragging)
            {
                dragging = false;
                if (Moved != null) Moved(this, EventArgs.Empty);
            }
            else if (Clicked != null) Clicked(this, EventArgs.Empty);
        }

        public Point Clamp(Point location)
        {
            // The monitor is chosen by the pill's centre, so a drag across monitors clamps to the
            // screen it is mostly on.
            Rectangle area = Screen.FromPoint(new Point(location.X + Width / 2, location.Y + Height / 2)).WorkingArea;
            int m = ShadowMargin;
            // The shadow margin may go past the working area, so the visible pill can touch the
            // edge. At m = 10, x can reach area.Left − 10.
            int x = Math.Max(area.Left - m, Math.Min(location.X, area.Right - Width + m));
            int y = Math.Max(area.Top - m, Math.Min(location.Y, area.Bottom - Height + m));
            return new Point(x, y);
        }

        // ---- rendering ----

        private void Render()
        {
            Size size = PixelSize;
            using (Bitmap bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    Theme.Prepare(g);
                    // ClearType needs an opaque background, so grayscale antialiasing is used on
                    // this alpha bitmap.
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    float m = Theme.ToPixels(Shadow);
                    RectangleF pill = new RectangleF(m, m, size.Width - m * 2, size.Height - m * 2);
                    // A radius of half the height gives fully round ends.
                    float r = pill.Height / 2;

                    for (int i = 6; i >= 1; i--) // stacked translucent layers read as a soft drop shadow
                    {
                        // Each layer grows by 1.4 scaled units and drops 3, and their alpha adds
                        // up. The outermost layer spreads 6 × 1.4 = 8.4 units.
                        float e = i * Theme.Scale * 1.4f;
                        RectangleF sr = new RectangleF(pill.X - e, pill.Y - e + Theme.Scale * 3f, pill.Width + e * 2, pill.Height + e * 2);
                        Theme.Fill(g, sr, r + e, Color.FromArgb(7, 60, 30, 10));
                    }
                    Theme.Fill(g, pill, r, Color.White);
                    Theme.Stroke(g, pill, r, Theme.Hex("#E3D6CC"), Theme.Scale * 1.2f);

                    float logoSize = Theme.ToPixels(38);
                    RectangleF logoRect = new RectangleF(pill.X + Theme.ToPixels(10), pill.Y + (pill.Height - logoSize) / 2f, logoSize, logoSize);
                    using (GraphicsPath clip = Theme.Round(logoRect, Theme.ToPixels(10))) { g.SetClip(clip); Theme.DrawLogo(g, logoRect); g.ResetClip(); }

                    float tx = logoRect.Right + Theme.ToPixels(10);
                    // The 30 units keep the text clear of the grip, which starts 22 units from the
                    // pill's right edge.
                    float tw = pill.Right - Theme.ToPixels(30) - tx;
                    Theme.Text(g, title, Theme.Font(16f, Theme.Weight.Bold), Theme.Ink, new RectangleF(tx, pill.Y + Theme.ToPixels(9), tw, Theme.ToPixels(22)), StringAlignment.Near, StringAlignment.Center);
                    float x = tx;
                    if (warning)
                    {
                        float dot = Theme.ToPixels(7);
                        using (SolidBrush amber = new SolidBrush(Theme.Hex("#E08A00"))) g.FillEllipse(amber, x, pill.Y + Theme.ToPixels(35) - dot / 2f, dot, dot);
                        // The subtitle moves right past the dot, and its width shrinks by the same
                        // amount.
                        x += dot + Theme.ToPixels(5);
                    }
                    Theme.Text(g, subtitle, Theme.Font(12f), warning ? Theme.WarnInk : Theme.Muted, new RectangleF(x, pill.Y + Theme.ToPixels(27), tw - (x - tx), Theme.ToPixels(17)), StringAlignment.Near, StringAlignment.Center);

                    // grip
                    using (SolidBrush dots = new SolidBrush(Theme.Hex("#C9B8AC")))
                    {
                        float gx = pill.Right - Theme.ToPixels(22), gy = pill.Y + pill.Height / 2 - Theme.ToPixels(7), s = Theme.ToPixels(3.2f);
                        for (int row = 0; row < 3; row++) for (int col = 0; col < 2; col++) g.FillEllipse(dots, gx + col * Theme.ToPixels(6), gy + row * Theme.ToPixels(6), s, s);
                    }
                }
                Native.SetLayeredBitmap(Handle, bitmap, Location);
            }
        }
    }
}
