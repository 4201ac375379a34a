/*
 * A code-entry screen: digits from the pad or the keyboard build a code of at most four
 * characters, and Verify passes a code to app.Verify while busy locks input. Layout places the
 * field and buttons and records the rows that Paint later draws text at, so Layout must run before
 * Paint. Every edit goes through Changed, which syncs button states in Refresh and repaints the
 * host. Tick counts idle ticks and asks the app to collapse once input has been idle long enough.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelviVan
{
	/// <summary>
	/// Ana giriş ekranı: 4 rakamlı kod hanesi ve rakam pedi.
	/// </summary>
	internal sealed class EntryView : View
	{
		private readonly App app;

		public string Code;
		private bool busy;
		/// <summary>
		/// Set only when Verify rejects a code that fails Codes.Valid; Paint then shows the warning
		/// hint, and the next digit or erase clears it.
		/// </summary>
		private bool showShape;
		/// <summary>
		/// Ticks since the last digit or erase; only Press and Erase reset it.
		/// </summary>
		private int idle;

		private RectangleF field;
		private float hintY, footerY, versionY;
		private Btn verify, erase;

		public EntryView(App app, string code)
		{
			this.app = app;
			// A starting code that is no beginning of a valid one becomes empty; a digit typed on a
			// result starts the new code.
			Code = Codes.Valid(code.PadRight(4, '0')) ? code : "";
		}

		/// <summary>
		/// Returns the height used below top, which is the sum of the fixed gaps plus the pad
		/// height.
		/// </summary>
		public override float Layout(Graphics g, float width, float top)
		{
			float pad = Theme.ToPixels(18);
			float x = pad, w = width - pad * 2;
			float y = top + Theme.ToPixels(18);

			field = new RectangleF(x, y, w, Theme.ToPixels(84));
			y += field.Height + Theme.ToPixels(8);
			hintY = y;
			y += Theme.ToPixels(20) + Theme.ToPixels(14);

			// NumPad returns its own height and hands back the erase and verify buttons, which
			// Refresh needs; until Layout runs they are null, so Refresh returns early.
			y += Ui.NumPad(this, x, y, w,
				delegate (char ch) { Press(ch); },
				delegate { Erase(); },
				"Doğrula", delegate { Verify(); },
				out erase, out verify) + Theme.ToPixels(12);

			footerY = y;
			y += Theme.ToPixels(20) + Theme.ToPixels(12);

			Btn panel = Add(new RectangleF(x, y, w, Theme.ToPixels(50)),
				"İşletme Panelini aç", BtnStyle.Outline,
				delegate { app.OpenPanel(); });
			panel.Icon = (gg, r, c) => Ui.ExternalIcon(gg, r, c, "İşletme Panelini aç");
			y += Theme.ToPixels(50) + Theme.ToPixels(12);

			versionY = y;
			y += Theme.ToPixels(34);

			Refresh();
			return y - top;
		}

		private void Refresh()
		{
			if (verify == null) return;
			// Verify is enabled only at exactly four digits.
			verify.Enabled = !busy && Code.Length == 4;
			verify.Label = busy ? "Doğrulanıyor…" : "Doğrula";
			verify.FontSize = busy ? 15 : 19;
			erase.Enabled = !busy;
			// The pad's digit keys are locked while a verify is running.
			foreach (Btn b in Buttons)
				if (b.Style == BtnStyle.Key) b.Enabled = !busy;
		}

		public override void Paint(Graphics g, float width, float top)
		{
			Ui.DigitBoxes(g, field, Code, 4, !busy, false, 40f);

			bool wrong = showShape && !Codes.Valid(Code);
			string hint = wrong
				? "Kod 4 rakamdır, ör. 4827"
				: "Müşterinin söylediği indirim ya da Fırsat kodu";
			Theme.Text(g, hint,
				Theme.Font(13, wrong ? Theme.Weight.Bold : Theme.Weight.Regular),
				wrong ? Theme.WarnInk : Theme.Muted,
				new RectangleF(field.X, hintY, field.Width, Theme.ToPixels(20)),
				StringAlignment.Center, StringAlignment.Center);

			// A negative count hides the line.
			string day = app.Today >= 0
				? "Bugün " + app.Today.ToString(System.Globalization.CultureInfo.InvariantCulture) + " kod doğrulandı"
				: "";
			Theme.Text(g, day, Theme.Font(12.5f, Theme.Weight.Regular), Theme.Muted,
				new RectangleF(field.X, footerY, field.Width / 2, Theme.ToPixels(20)),
				StringAlignment.Near, StringAlignment.Center);
			Theme.Text(g, "Dışarı dokununca küçülür", Theme.Font(12.5f, Theme.Weight.Regular), Theme.Muted,
				new RectangleF(field.X + field.Width / 2, footerY, field.Width / 2, Theme.ToPixels(20)),
				StringAlignment.Far, StringAlignment.Center);

			Ui.PaintVersion(g, field.X, field.Width, versionY);
		}

		private void Press(char ch)
		{
			if (busy || Code.Length >= 4) return;
			Code += ch;
			idle = 0;
			showShape = false;
			Changed();
		}

		private void Erase()
		{
			if (busy || Code.Length == 0) return;
			Code = Code.Substring(0, Code.Length - 1);
			idle = 0;
			showShape = false;
			Changed();
		}

		private void Changed()
		{
			Refresh();
			Host.Invalidate();
		}

		private async void Verify()
		{
			// The Return key reaches this method even while the button is disabled, so the guards
			// are repeated here; an invalid code only shows the hint.
			if (busy || Code.Length == 0) return;
			if (!Codes.Valid(Code)) { showShape = true; Changed(); return; }

			busy = true;
			Changed();
			await app.Verify(Code);
			busy = false;
			// If another view became current during the await, this view is not refreshed.
			if (!ReferenceEquals(Host.Current, this)) return;   // Araya girdi; artık bizim değiliz
			Changed();
		}

		public override bool KeyChar(char ch)
		{
			char n = Codes.Normalize(ch);
			if (n != '\0') Press(n);
			// Always reports the key as handled, even when Normalize yields '\0' and the key is
			// ignored.
			return true;
		}

		public override bool KeyDown(Keys key)
		{
			if (key == Keys.Back || key == Keys.Delete) Erase();
			else if (key == Keys.Return) Verify();
			return true;
		}

		public override void Tick()
		{
			// Collapse is requested only when idle reaches 360 ticks and no verify is running.
			if (++idle >= 360 && !busy) app.Collapse(true);
		}
	}
}
