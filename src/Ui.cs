using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TelviVan
{
    /// <summary>The painted controls the views share: the number pad, digit boxes, buttons and badges.</summary>
    internal static class Ui
    {
        /// <summary>Adds keys 1–9 and 0, an erase key and a full-width submit button to the view;
        /// returns the height used.</summary>
        public static float NumPad(View view, float x, float y, float width, Action<char> press, Action erase,
                                   string submitLabel, Action submit, out Btn eraseButton, out Btn submitButton)
        {
            float gap = Theme.ToPixels(8), keyH = Theme.ToPixels(54);
            float keyW = (width - gap * 2) / 3;
            for (int i = 0; i < 10; i++)
            {
                char ch = i == 9 ? '0' : (char)('1' + i);
                int row = i / 3, col = i % 3;
                // 0 takes the two left places of the last row; erase takes the third.
                float w = i == 9 ? keyW * 2 + gap : keyW;
                Btn key = view.Add(new RectangleF(x + col * (keyW + gap), y + row * (keyH + gap), w, keyH),
                                   ch.ToString(), BtnStyle.Key, delegate { press(ch); });
                key.FontSize = 22;
            }
            eraseButton = view.Add(new RectangleF(x + 2 * (keyW + gap), y + 3 * (keyH + gap), keyW, keyH),
                                   "Sil", BtnStyle.Secondary, erase);
            eraseButton.FontSize = 17;
            float sy = y + 4 * (keyH + gap);
            submitButton = view.Add(new RectangleF(x, sy, width, Theme.ToPixels(58)), submitLabel, BtnStyle.Primary, submit);
            return sy + Theme.ToPixels(58) - y;
        }

        /// <summary>count boxes holding the typed digits; the next one is marked while active.</summary>
        public static void DigitBoxes(Graphics g, RectangleF rect, string digits, int count, bool active, bool warn, float fontSize)
        {
            float gap = Theme.ToPixels(10);
            float w = (rect.Width - gap * (count - 1)) / count;
            for (int i = 0; i < count; i++)
            {
                RectangleF box = new RectangleF(rect.X + i * (w + gap), rect.Y, w, rect.Height);
                bool next = active && i == digits.Length;
                Theme.Fill(g, box, Theme.ToPixels(12), next ? Color.White : Theme.Surface);
                Color edge = warn ? Theme.Danger : next ? Theme.Primary : Theme.Line;
                Theme.Stroke(g, box, Theme.ToPixels(12), edge, Theme.Scale * (next || warn ? 2f : 1.2f));
                if (i < digits.Length)
                    Theme.Text(g, digits[i].ToString(), Theme.Font(fontSize, Theme.Weight.Bold), Theme.Ink, box,
                               StringAlignment.Center, StringAlignment.Center);
            }
        }

        public static void PaintButton(Graphics g, Btn b, bool pressed)
        {
            Color fill, ink;
            switch (b.Style)
            {
                case BtnStyle.Key: fill = pressed ? Theme.SurfaceStrong : Theme.Surface; ink = Theme.Ink; break;
                case BtnStyle.Primary: fill = pressed ? Theme.Strong : Theme.Primary; ink = Color.White; break;
                case BtnStyle.Secondary: fill = pressed ? Theme.SurfaceStrong : Theme.Soft; ink = Theme.Strong; break;
                case BtnStyle.Header: fill = pressed ? Color.FromArgb(60, 255, 255, 255) : Color.Empty; ink = Color.White; break;
                case BtnStyle.Outline: fill = pressed ? Theme.Surface : Color.White; ink = Theme.Ink; break;
                default: fill = Color.Empty; ink = pressed ? Theme.Strong : Theme.Primary; break;
            }
            if (!b.Enabled)
            {
                if (fill != Color.Empty) fill = Theme.Surface;
                ink = Theme.Hex("#B5A9A1");
            }
            float radius = Theme.ToPixels(12);
            if (fill != Color.Empty) Theme.Fill(g, b.Rect, radius, fill);
            if (b.Style == BtnStyle.Outline) Theme.Stroke(g, b.Rect, radius, Theme.Line, Theme.Scale * 1.2f);
            if (b.Icon != null) b.Icon(g, b.Rect, ink);
            else Theme.Text(g, b.Label, Theme.Font(b.FontSize, Theme.Weight.Bold), ink, b.Rect, StringAlignment.Center, StringAlignment.Center);
        }

        /// <summary>A round badge with a tick ('v'), an exclamation mark ('!') or a cross ('x').</summary>
        public static void Badge(Graphics g, RectangleF rect, Color fill, Color ink, char icon)
        {
            using (SolidBrush brush = new SolidBrush(fill)) g.FillEllipse(brush, rect);
            float s = rect.Width, x = rect.X, y = rect.Y;
            using (Pen pen = new Pen(ink, s * 0.09f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                if (icon == 'v')
                    g.DrawLines(pen, new[] { new PointF(x + s * 0.29f, y + s * 0.52f), new PointF(x + s * 0.44f, y + s * 0.66f), new PointF(x + s * 0.72f, y + s * 0.36f) });
                else if (icon == 'x')
                {
                    g.DrawLine(pen, x + s * 0.34f, y + s * 0.34f, x + s * 0.66f, y + s * 0.66f);
                    g.DrawLine(pen, x + s * 0.66f, y + s * 0.34f, x + s * 0.34f, y + s * 0.66f);
                }
                else
                {
                    g.DrawLine(pen, x + s * 0.5f, y + s * 0.27f, x + s * 0.5f, y + s * 0.56f);
                    g.DrawLine(pen, x + s * 0.5f, y + s * 0.72f, x + s * 0.5f, y + s * 0.73f);
                }
            }
        }

        /// <summary>The label followed by an arrow that says it opens outside the program.</summary>
        public static void ExternalIcon(Graphics g, RectangleF rect, Color color, string label)
        {
            Font font = Theme.Font(16, Theme.Weight.Bold);
            float arrow = Theme.ToPixels(12), gap = Theme.ToPixels(8);
            float textW = g.MeasureString(label, font).Width;
            float x = rect.X + (rect.Width - textW - gap - arrow) / 2;
            Theme.Text(g, label, font, color, new RectangleF(x, rect.Y, textW, rect.Height), StringAlignment.Near, StringAlignment.Center);
            float ax = x + textW + gap, ay = rect.Y + (rect.Height - arrow) / 2;
            using (Pen pen = new Pen(color, Theme.Scale * 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(pen, ax, ay + arrow, ax + arrow, ay);
                g.DrawLine(pen, ax + arrow * 0.4f, ay, ax + arrow, ay);
                g.DrawLine(pen, ax + arrow, ay, ax + arrow, ay + arrow * 0.6f);
            }
        }

        /// <summary>A small muted line with the program's name and version.</summary>
        public static void PaintVersion(Graphics g, float x, float width, float y)
        {
            Theme.Text(g, BuildInfo.Name + " · sürüm " + BuildInfo.Version, Theme.Font(11.5f), Theme.Muted,
                       new RectangleF(x, y, width, Theme.ToPixels(20)), StringAlignment.Center, StringAlignment.Center);
        }
    }
}
