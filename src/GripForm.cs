/*
 * Acts as a small borderless, topmost square resize handle for another window, whose handle is
 * fetched from the finder delegate on each press and move. On mouse down it records that window's
 * current size and the cursor's screen position, then captures the mouse. Each move multiplies the
 * cursor offset by the factor, floors the result at 240 by 150, and resizes the window in place,
 * keeping its top-left corner. The new size goes to the callback so a caller can mirror it, and
 * mouse up ends the drag.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class GripForm : Form {
	[StructLayout(LayoutKind.Sequential)]
	private struct RECT {
		public int L;
		public int T;
		public int R;
		public int B;
	}

	[DllImport("user32.dll")]
	private static extern bool GetWindowRect(IntPtr h, out RECT r);

	[DllImport("user32.dll")]
	private static extern bool SetWindowPos(IntPtr h, IntPtr a, int x, int y, int cx, int cy, uint f);

	public bool Dragging = false;
	private Point startCursor;
	private Size startSize;
	private Func<IntPtr> target;
	private Action<Size> onResize;

	/// <summary>
	/// Multiplier on cursor movement; SetFactor clamps it to 1..4.
	/// </summary>
	private int factor = 2;

	public GripForm(Func<IntPtr> targetFinder, Action<Size> resizeCallback) {
		target = targetFinder;
		onResize = resizeCallback;
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		TopMost = true;
		StartPosition = FormStartPosition.Manual;
		Size = new Size(28, 28);
		BackColor = Color.FromArgb(40, 40, 40);
		Cursor = Cursors.SizeNWSE;
		DoubleBuffered = true;
	}

	public void SetFactor(int k) {
		factor = Math.Max(1, Math.Min(4, k));
	}

	protected override bool ShowWithoutActivation { get { return true; } }

	protected override CreateParams CreateParams {
		get {
			CreateParams cp = base.CreateParams;
			cp.ExStyle |= 0x08000000 | 0x00000080;
			return cp;
		}
	}

	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);
		e.Graphics.Clear(Color.FromArgb(40, 40, 40));
		using (Pen p = new Pen(Color.White, 2)) {
			e.Graphics.DrawLine(p, 6, 22, 22, 6);
			e.Graphics.DrawLine(p, 12, 22, 22, 12);
		}
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		IntPtr h = target();
		if (h == IntPtr.Zero) return;
		RECT r;
		GetWindowRect(h, out r);
		startSize = new Size(r.R - r.L, r.B - r.T);
		// Screen coordinates are used, so the offset does not depend on where this small form
		// itself sits.
		startCursor = Cursor.Position;
		Dragging = true;
		// Capture keeps move and up events coming here after the cursor leaves the 28-pixel
		// square.
		Capture = true;
		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		if (!Dragging) return;
		IntPtr h = target();
		if (h == IntPtr.Zero) return;
		Point cur = Cursor.Position;
		int dx = (cur.X - startCursor.X) * factor;
		int dy = (cur.Y - startCursor.Y) * factor;
		// Example: factor 2, start width 800, cursor 50 pixels left gives 800 - 100 = 700; 400
		// pixels left would give 0 and is floored to 240.
		int w = Math.Max(240, startSize.Width + dx);
		int hh = Math.Max(150, startSize.Height + dy);
		RECT r;
		GetWindowRect(h, out r);
		SetWindowPos(h, IntPtr.Zero, r.L, r.T, w, hh, SizerForm.SWP_NOSENDCHANGING | SizerForm.SWP_NOZORDER | SizerForm.SWP_NOACTIVATE);
		if (onResize != null) {
			onResize(new Size(w, hh));
		}
		base.OnMouseMove(e);
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		Dragging = false;
		Capture = false;
		base.OnMouseUp(e);
	}
}
