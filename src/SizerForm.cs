/*
 * Drives a target window's size from a width slider, with height at 64% of width. A 30 ms timer
 * finds the window each tick and holds it at the slider size. When a left-button drag that started
 * outside the tool's own windows ends with the window narrower, the timer can multiply the shrink
 * by the chosen factor. A 60 ms timer keeps a GripForm at the window's bottom-right corner; grip
 * drags resize the window directly and call back into SyncSlider. The syncing flag lets code move
 * the slider without its ValueChanged handler applying the size again.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class SizerForm : Form {
	[DllImport("user32.dll")]
	private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

	[DllImport("user32.dll")]
	private static extern bool GetWindowRect(IntPtr h, out RECT r);

	[DllImport("user32.dll")]
	private static extern short GetAsyncKeyState(int vk);

	[DllImport("user32.dll")]
	private static extern bool IsWindow(IntPtr h);

	[DllImport("user32.dll")]
	private static extern IntPtr FindWindow(string cls, string title);

	internal const uint SWP_NOSENDCHANGING = 0x0400;
	internal const uint SWP_NOZORDER = 0x0004;
	internal const uint SWP_NOACTIVATE = 0x0010;
	private const int VK_LBUTTON = 0x01;

	[StructLayout(LayoutKind.Sequential)]
	private struct RECT { public int L, T, R, B; }

	/// <summary>
	/// Returns the main window of the first process with this name that has one; otherwise a window
	/// found by title, which is not tied to that process. Returns zero if neither is found.
	/// </summary>
	private static IntPtr FindRoblox() {
		foreach (Process p in Process.GetProcessesByName("RobloxPlayerBeta")) {
			IntPtr m = p.MainWindowHandle;
			// The timers look up every 30 and 60 ms, so each Process is let go at once.
			p.Dispose();
			if (m != IntPtr.Zero) {
				return m;
			}
			// Where the process has no main window handle (as under Mono), its window is found by title.
			IntPtr w = FindWindow(null, "Roblox");
			if (w != IntPtr.Zero) {
				return w;
			}
		}
		return IntPtr.Zero;
	}

	private static bool IsValid(IntPtr h) {
		return h != IntPtr.Zero && IsWindow(h);
	}

	private static Size SizeOf(IntPtr h) {
		RECT r;
		GetWindowRect(h, out r);
		return new Size(r.R - r.L, r.B - r.T);
	}

	private static void Fit(IntPtr h, int w, int hh) {
		RECT r;
		GetWindowRect(h, out r);
		SetWindowPos(h, IntPtr.Zero, r.L, r.T, w, hh, SWP_NOSENDCHANGING | SWP_NOZORDER | SWP_NOACTIVATE);
	}

	private IntPtr tracked = IntPtr.Zero;
	private Size original = Size.Empty;
	private Size lastSize = Size.Empty;
	private Size dragStart = Size.Empty;
	private int TargetWidth { get { return slider.Value; } }
	/// <summary>
	/// Example: width 560 gives (int)358.4 = 358.
	/// </summary>
	private int TargetHeight { get { return (int)(slider.Value * 0.64); } }
	private int DragFactor {
		get {
			if (!amplify.Checked) return 1;
			int k;
			// If parsing fails, k stays 0 and is raised to 1.
			int.TryParse(Convert.ToString(factor.SelectedItem), out k);
			return Math.Max(1, Math.Min(4, k));
		}
	}
	private TrackBar slider;
	private Label valueLabel;
	private Label status;
	private CheckBox keep;
	private CheckBox amplify;
	private ComboBox factor;
	private Timer timer;
	private Timer follow;
	private NotifyIcon tray;
	private GripForm grip;
	/// <summary>
	/// Button state from the previous tick, so a press is noticed only on its first tick.
	/// </summary>
	private bool wasDragging = false;
	/// <summary>
	/// Consecutive ticks on which a fit landed more than 8 pixels off target.
	/// </summary>
	private int fights = 0;
	private bool syncing = false;

	public SizerForm() {
		Text = "Bypassing Roblox window size";
		ClientSize = new Size(370, 236);
		FormBorderStyle = FormBorderStyle.FixedSingle;
		MaximizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		TopMost = true;

		string icon = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"RoundedWindows", "sizer.ico");
		try {
			if (File.Exists(icon)) Icon = new Icon(icon);
		} catch {
		}

		Controls.Add(new Label() { Text = "Ширина окна Roblox", Left = 14, Top = 12, AutoSize = true });
		valueLabel = new Label() { Left = 250, Top = 12, AutoSize = true };
		Controls.Add(valueLabel);

		slider = new TrackBar() { Minimum = 240, Maximum = 1600, Value = 560, TickFrequency = 80, SmallChange = 10, LargeChange = 80 };
		slider.SetBounds(14, 36, 340, 45);
		Controls.Add(slider);

		keep = new CheckBox() { Text = "Удерживать размер", Left = 14, Top = 84, AutoSize = true, Checked = true };
		Controls.Add(keep);

		amplify = new CheckBox() { Text = "Ускорять уменьшение, ×", Left = 180, Top = 84, AutoSize = true, Checked = true };
		Controls.Add(amplify);
		factor = new ComboBox() { Left = 14, Top = 108, Width = 60, DropDownStyle = ComboBoxStyle.DropDownList };
		factor.Items.AddRange(new object[] { "2", "3", "4" });
		factor.SelectedIndex = 0;
		Controls.Add(factor);

		status = new Label() { Left = 84, Top = 112, AutoSize = true, Text = "" };
		Controls.Add(status);

		Button reset = new Button() { Text = "Сброс", Left = 14, Top = 146, Width = 90, Height = 30 };
		Controls.Add(reset);
		Button hide = new Button() { Text = "В трей", Left = 114, Top = 146, Width = 90, Height = 30 };
		Controls.Add(hide);
		Button exit = new Button() { Text = "Выход", Left = 214, Top = 146, Width = 90, Height = 30 };
		Controls.Add(exit);

		tray = new NotifyIcon() { Visible = true, Text = "Bypassing Roblox window size" };
		try {
			if (File.Exists(icon)) tray.Icon = new Icon(icon);
		} catch {
			tray.Icon = SystemIcons.Application;
		}
		if (tray.Icon == null) tray.Icon = SystemIcons.Application;
		ContextMenuStrip menu = new ContextMenuStrip();
		ToolStripItem open = menu.Items.Add("Открыть");
		ToolStripItem resetItem = menu.Items.Add("Сброс");
		ToolStripItem exitItem = menu.Items.Add("Выход");
		tray.ContextMenuStrip = menu;
		tray.DoubleClick += (o, e) => { Show(); Activate(); };

		// While syncing is set, a slider change made by code updates nothing else and applies no
		// size.
		slider.ValueChanged += (o, e) => { if (!syncing) { UpdateText(); Apply(); } };
		reset.Click += (o, e) => ResetAll();
		hide.Click += (o, e) => Hide();
		exit.Click += (o, e) => { tray.Visible = false; Close(); };
		open.Click += (o, e) => { Show(); Activate(); };
		resetItem.Click += (o, e) => ResetAll();
		exitItem.Click += (o, e) => { tray.Visible = false; Close(); };

		timer = new Timer() { Interval = 30 };
		timer.Tick += (o, e) => Tick();
		timer.Start();

		// Grip drags resize the window themselves, so the callback only moves the slider to match.
		grip = new GripForm(FindRoblox, s => SyncSlider(s.Width));
		grip.Location = new Point(100, 100);
		grip.Show();

		follow = new Timer() { Interval = 60 };
		follow.Tick += (o, e) => {
			IntPtr h = FindRoblox();
			// With a valid window and a grip drag in progress, the grip is left where it is; with
			// no valid window, it is hidden.
			if (!IsValid(h) || grip.Dragging) {
				if (IsValid(h)) return;
				grip.Visible = false;
				return;
			}
			grip.Visible = true;
			RECT r;
			GetWindowRect(h, out r);
			// Places the grip 2 pixels inside the window's bottom-right corner.
			grip.Location = new Point(r.R - grip.Width - 2, r.B - grip.Height - 2);
		};
		follow.Start();

		UpdateText();
	}

	private void UpdateText() {
		valueLabel.Text = TargetWidth + " x " + TargetHeight;
	}

	private void SyncSlider(int width) {
		// Clamped to the slider's 240..1600 range; an unchanged value returns early.
		int v = Math.Max(slider.Minimum, Math.Min(slider.Maximum, width));
		if (slider.Value == v) {
			return;
		}
		syncing = true;
		slider.Value = v;
		valueLabel.Text = v + " x " + (int)(v * 0.64);
		syncing = false;
	}

	/// <summary>
	/// Whether the point lies on the tool's own windows: this form, its tray menu or the grip.
	/// </summary>
	private bool IsOwn(Point p) {
		return (Visible && Bounds.Contains(p)) || grip.Bounds.Contains(p)
			|| (tray.ContextMenuStrip.Visible && tray.ContextMenuStrip.Bounds.Contains(p));
	}

	private void Tick() {
		IntPtr h = FindRoblox();
		if (!IsValid(h)) {
			tracked = IntPtr.Zero;
			fights = 0;
			lastSize = Size.Empty;
			return;
		}

		Size cur = SizeOf(h);
		// A new handle resets the baseline; original is what ResetAll restores.
		if (h != tracked) {
			tracked = h;
			original = cur;
			lastSize = cur;
			fights = 0;
		}

		// A drag is taken to be any time the left button is held down; the window is only observed
		// until release. A press on the tool's own windows (the slider, Сброс, the grip) has set the
		// size itself, so its shrink is not multiplied again.
		bool drag = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
		if (drag && !wasDragging && !IsOwn(Cursor.Position)) {
			dragStart = cur;
		}
		wasDragging = drag;
		if (drag) {
			if (dragStart != Size.Empty) {
				status.Text = "Тянешь: " + cur.Width + "x" + cur.Height + " (было " + dragStart.Width + ")";
			}
			// During a drag the window is only watched, and the slider follows its width.
			lastSize = cur;
			SyncSlider(cur.Width);
			return;
		}

		if (dragStart != Size.Empty) {
			int k = DragFactor;
			int want = cur.Width;
			// Example: a drag from 1000 to 800 with factor 2 gives 1000 - 200*2 = 600. A shrink of
			// 12 pixels or less, or any growth, keeps the dragged width. The 200 floor is lifted
			// to 240 by the slider clamp.
			if (k > 1 && cur.Width < dragStart.Width - 12) {
				want = Math.Max(200, dragStart.Width - (dragStart.Width - cur.Width) * k);
			}
			// With keep off, the window is always fitted to the slider result; with keep on, a
			// width within 2 pixels is left alone.
			if (Math.Abs(want - cur.Width) > 2 || !keep.Checked) {
				// Taken before the fit: afterwards cur is the new size and no longer tells a multiplied shrink.
				bool shrunk = k > 1 && want != cur.Width;
				SyncSlider(want);
				Fit(h, TargetWidth, TargetHeight);
				cur = SizeOf(h);
				status.Text = (shrunk ? "Уменьшено ×" + k + ": " : "Размер: ") + cur.Width + "x" + cur.Height;
			} else {
				SyncSlider(cur.Width);
				status.Text = "Размер: " + cur.Width + "x" + cur.Height;
			}
			dragStart = Size.Empty;
		}

		lastSize = cur;

		if (!keep.Checked) {
			SyncSlider(cur.Width);
			return;
		}

		// Within 2 pixels on both sides counts as held, and no call is made.
		if (Math.Abs(cur.Width - TargetWidth) <= 2 && Math.Abs(cur.Height - TargetHeight) <= 2) {
			fights = 0;
			return;
		}

		Fit(h, TargetWidth, TargetHeight);
		Size after = SizeOf(h);
		// A miss of more than 8 pixels means the window did not take the size.
		bool clamped = Math.Abs(after.Width - TargetWidth) > 8
			|| Math.Abs(after.Height - TargetHeight) > 8;
		if (clamped) {
			fights++;
			// After 25 refusals in a row the slider stops following and the limit is shown, though
			// Fit is still tried every tick.
			if (fights > 25) {
				status.Text = "Roblox не даёт меньше " + after.Width + "x" + after.Height;
				return;
			}
		} else {
			fights = 0;
			status.Text = "Удерживаю: " + TargetWidth + "x" + TargetHeight;
		}
		// The slider shows the width actually reached.
		SyncSlider(after.Width);
	}

	private void ResetAll() {
		keep.Checked = true;
		IntPtr h = FindRoblox();
		if (IsValid(h)) {
			// Until a window has been tracked, original is Size.Empty with width 0, so the fixed
			// size is used.
			if (original.Width > 100) {
				Fit(h, original.Width, original.Height);
			} else {
				Fit(h, 1004, 789);
			}
			lastSize = SizeOf(h);
			SyncSlider(lastSize.Width);
			status.Text = "Сброшено: " + lastSize.Width + "x" + lastSize.Height;
		} else {
			status.Text = "Roblox не запущен";
		}
	}

	private void Apply() {
		IntPtr h = FindRoblox();
		if (!IsValid(h)) {
			status.Text = "Roblox не запущен";
			return;
		}
		// If Apply runs before Tick has seen the window, this records a size for Reset, and the
		// window counts as seen so that Tick does not record the applied size over it.
		if (tracked == IntPtr.Zero) {
			original = SizeOf(h);
			tracked = h;
		}
		if (grip != null) {
			// The grip's multiplier is updated only here, so it follows the checkbox and combo
			// when the slider applies.
			grip.SetFactor(DragFactor);
		}
		Fit(h, TargetWidth, TargetHeight);
		fights = 0;
		lastSize = SizeOf(h);
		status.Text = "Применено: " + lastSize.Width + "x" + lastSize.Height;
	}

	[STAThread]
	private static void Main() {
		Application.EnableVisualStyles();
		Application.Run(new SizerForm());
	}
}
