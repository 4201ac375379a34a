using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelviVan
{
    /// <summary>The expanded panel. Custom-painted, opaque, shadowed, always on top, with rounded corners.</summary>
    internal sealed class PanelForm : Form
    {
        /// <summary>
        /// Logical width; Theme.ToPixels turns it into window pixels, so every other width here is
        /// measured from the scaled value.
        /// </summary>
        public const float LogicalWidth = 480f;    // the window scales with DPI
        private const float HeaderHeight = 66f;

        public event EventHandler CollapseRequested;

        public View Current;
        public string CafeName = "";

        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread. It runs for the form's
        /// whole life, even while the panel is hidden.
        /// </summary>
        private readonly Timer ticker = new Timer();
        private Btn pressed;
        private Btn minimize;
        private bool layingOut;
        public bool OpenWithoutFocus;   // true when the panel is to be shown without taking focus
        public bool AllowClose;         // only Exit may really close it

        public PanelForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            Text = "İndirim Onay Programı";
            BackColor = Color.White;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            ClientSize = new Size(Theme.ToPixels(LogicalWidth), Theme.ToPixels(560));

            ticker.Interval = 250; // drives the current view's live updates
            // Ticks are skipped while hidden or with no view, so a hidden panel does no per-view
            // work.
            ticker.Tick += delegate { if (Current != null && Visible) Current.Tick(); };
            ticker.Start();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // WS_EX_TOOLWINDOW keeps the panel out of the taskbar and Alt+Tab. Topmost is set
                // when the window is created, not only through the TopMost property.
                p.ExStyle |= Native.WS_EX_TOOLWINDOW | 0x00000008; // WS_EX_TOPMOST
                p.ClassStyle |= Native.CS_DROPSHADOW;
                return p;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.RoundCorners(Handle);
        }

        /// <summary>
        /// This is read when the window is shown, so set OpenWithoutFocus before calling Show.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return OpenWithoutFocus; } }

        /// <summary>
        /// The order matters. Host is set before layout in case the view needs it. A press on the
        /// old view is dropped so its button is never clicked on mouse-up. Shown runs only after
        /// the final size is set.
        /// </summary>
        public void Display(View view)
        {
            Current = view;
            view.Host = this;
            pressed = null;
            Relayout();
            view.Shown();
        }

        /// <summary>Re-measures the current view against the panel width and resizes the window to fit.</summary>
        public void Relayout()
        {
            // The flag ignores re-entrant calls, such as a resize or the view asking for layout
            // while this pass runs.
            if (Current == null || layingOut) return;
            layingOut = true;
            try
            {
                using (Graphics g = CreateGraphics())
                {
                    Theme.Prepare(g);
                    float W = Theme.ToPixels(LogicalWidth), H = Theme.ToPixels(HeaderHeight);
                    // Layout adds the view's own buttons, so the list is emptied first. Minimize
                    // is added last, so it paints on top and wins hit tests.
                    Current.Buttons.Clear();
                    float bodyH = Current.Layout(g, W, H);
                    minimize = new Btn
                    {
                        Style = BtnStyle.Header,
                        Rect = new RectangleF(W - Theme.ToPixels(54), Theme.ToPixels(14), Theme.ToPixels(38), Theme.ToPixels(38)),
                        OnClick = RequestCollapse,
                        Icon = delegate(Graphics gg, RectangleF r, Color c)
                        {
                            using (Pen pen = new Pen(c, Theme.Scale * 2.4f)) { pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; // dash
                                float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
                                gg.DrawLine(pen, cx - Theme.ToPixels(8), cy, cx + Theme.ToPixels(8), cy); }
                        },
                    };
                    Current.Buttons.Add(minimize);
                    // Ceiling keeps a fractional height from cutting off the last pixel row. For
                    // example, a 99 px header plus a 300.4 px body gives 400.
                    int targetH = (int)Math.Ceiling(H + bodyH);
                    // The size is set only when it changes, which avoids a needless resize and
                    // repaint.
                    if (ClientSize.Height != targetH) ClientSize = new Size((int)W, targetH);
                }
            }
            finally { layingOut = false; }
            Invalidate();
        }

        public void RequestCollapse()
        {
            if (CollapseRequested != null) CollapseRequested(this, EventArgs.Empty);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close with AllowClose unset collapses the panel instead. Other close reasons,
            // such as shutdown or Application.Exit, go ahead.
            if (e.CloseReason == CloseReason.UserClosing && !AllowClose)
            {
                e.Cancel = true;
                RequestCollapse();
            }
            base.OnFormClosing(e);
        }

        // ---- painting ----

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Prepare(g);
            // W is the real client width, not the constant, so painting follows the current window
            // size.
            float W = ClientSize.Width, H = Theme.ToPixels(HeaderHeight);

            // header band
            using (LinearGradientBrush dark = new LinearGradientBrush(new RectangleF(0, 0, W, H), Theme.Strong, Theme.Primary, 0f))
                g.FillRectangle(dark, 0, 0, W, H);

            float logoSize = Theme.ToPixels(38);
            RectangleF logoRect = new RectangleF(Theme.ToPixels(16), (H - logoSize) / 2f, logoSize, logoSize);
            using (GraphicsPath clip = Theme.Round(logoRect, Theme.ToPixels(10))) { g.SetClip(clip); Theme.DrawLogo(g, logoRect); g.ResetClip(); }

            float tx = logoRect.Right + Theme.ToPixels(12);
            // The 70 logical units leave room for the minimize button, which starts 54 units from
            // the right edge.
            float tw = W - tx - Theme.ToPixels(70); // stops short of the minimize button
            Theme.Text(g, "İndirim Onay Programı", Theme.Font(17f, Theme.Weight.Bold), Color.White, new RectangleF(tx, Theme.ToPixels(12), tw, Theme.ToPixels(24)), StringAlignment.Near, StringAlignment.Center);
            string sub = Current != null ? Current.Subtitle : "";
            Theme.Text(g, sub ?? "", Theme.Font(12.5f), Color.FromArgb(225, 255, 255, 255), new RectangleF(tx, Theme.ToPixels(35), tw, Theme.ToPixels(19)), StringAlignment.Near, StringAlignment.Center);

            // The header is painted even when no view is set.
            if (Current == null) return;
            Current.Paint(g, W, H);
            foreach (Btn b in Current.Buttons) Ui.PaintButton(g, b, b == pressed);

            // The border is drawn last so nothing covers it. The -1 keeps the 1 px pen inside the
            // client area on the right and bottom.
            using (Pen border = new Pen(Theme.Hex("#D8CBC1"), 1f)) g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        // ---- mouse ----

        private Btn Hit(Point point)
        {
            if (Current == null) return null;
            // The list is walked backwards so the button added last, which is painted on top,
            // takes the click.
            for (int i = Current.Buttons.Count - 1; i >= 0; i--)
            {
                Btn b = Current.Buttons[i];
                // Disabled buttons never catch a press, so a click falls through to anything under
                // them.
                if (b.Enabled && b.Rect.Contains(point)) return b;
            }
            return null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            pressed = Hit(e.Location);
            // Only the button area is repainted, grown by 2 px so antialiased edges are redrawn
            // too.
            if (pressed != null) Invalidate(Rectangle.Inflate(Rectangle.Round(pressed.Rect), 2, 2));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            Btn was = pressed;
            // The press is cleared before OnClick, so a handler that calls Display starts with no
            // stale press.
            pressed = null;
            if (was == null) return;
            Invalidate();
            // A click counts only when the release lands inside the button that was pressed.
            if (was.Rect.Contains(e.Location) && was.OnClick != null) was.OnClick();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the window cancels the press, so a later release elsewhere cannot click it.
            if (pressed != null) { pressed = null; Invalidate(); }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (Current != null && Current.KeyChar(e.KeyChar)) e.Handled = true;
        }

        // Escape is a shortcut of the close button: it collapses to the pill, it never exits.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { RequestCollapse(); return true; }
            // These keys are handled here because dialog-key processing can take them before
            // OnKeyPress. A true result from the view stops that default handling.
            if (Current != null && (keyData == Keys.Return || keyData == Keys.Back || keyData == Keys.Tab || keyData == Keys.Delete))
                if (Current.KeyDown(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
