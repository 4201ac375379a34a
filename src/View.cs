using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TelviVan
{
    /// <summary>A painted button of a view. PanelForm paints it and hit-tests it.</summary>
    internal sealed class Btn
    {
        public BtnStyle Style;
        public RectangleF Rect;
        public string Label;
        public Action OnClick;
        /// <summary>Drawn in place of the label, in the ink colour of the button's style.</summary>
        public Action<Graphics, RectangleF, Color> Icon;
        public bool Enabled = true;
        public float FontSize = 19;
    }

    /// <summary>One page of the panel: lays itself out under the header, paints itself and takes keys.</summary>
    internal abstract class View
    {
        public PanelForm Host;
        public readonly List<Btn> Buttons = new List<Btn>();

        /// <summary>Appends a button and returns it.</summary>
        public Btn Add(RectangleF rect, string label, BtnStyle style, Action onClick)
        {
            Btn b = new Btn { Rect = rect, Label = label, Style = style, OnClick = onClick };
            Buttons.Add(b);
            return b;
        }

        /// <summary>Adds the buttons and returns the height used below top.</summary>
        public abstract float Layout(Graphics g, float width, float top);
        public abstract void Paint(Graphics g, float width, float top);

        /// <summary>The header's second line.</summary>
        public virtual string Subtitle { get { return Host != null ? Host.CafeName : ""; } }

        /// <summary>Every 250 ms while the panel shows this view.</summary>
        public virtual void Tick() { }
        public virtual void Shown() { }
        public virtual bool KeyChar(char ch) { return false; }
        public virtual bool KeyDown(Keys key) { return false; }
    }
}
