/*
 * Drives SizerForm through each of its jobs on a live X display. Run gives every test its own STA
 * thread that can start the stubs/RobloxPlayerBeta process, shows the form and passes it to the
 * test body, then disposes all open forms and kills the process. Tests move the game window with
 * SetWindowPos or xdotool mouse events and read its real bounds through GetWindowRect, while Until
 * and Pump keep the message loop turning so the form's timers can react. Expected heights follow
 * 358/560 of the width, e.g. 640 gives 409.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each job driven through the form as Main builds it, against the game stand-in from stubs/ on the
/// X display. One class, so the tests run one after another and never fight over the game window.
/// </summary>
public class JobTests {
	[DllImport("user32.dll")]
	private static extern IntPtr FindWindow(string cls, string title);

	[DllImport("user32.dll")]
	private static extern bool GetWindowRect(IntPtr h, out RECT r);

	[DllImport("user32.dll")]
	private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

	private struct RECT { public int L, T, R, B; }

	/// <summary>
	/// Shared by StartGame and StopGame, so only one game process exists at a time; null means none
	/// is running.
	/// </summary>
	private static Process game;

	private static void StartGame() {
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/RobloxPlayerBeta");
		game = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
		// Waits for the window so the form finds it; Until gives up after 3 s without throwing, so
		// a late window shows up as a later assert failure.
		Until(() => FindWindow(null, "Roblox") != IntPtr.Zero);
	}

	private static void StopGame() {
		// Makes StopGame harmless in Run's finally when the test never started the game.
		if (game == null) return;
		game.Kill();
		game.WaitForExit();
		game = null;
		// Waits until the window is gone so the next test cannot find a window left over from this
		// one.
		Until(() => FindWindow(null, "Roblox") == IntPtr.Zero);
	}

	private static Rectangle Game() {
		return Rect(FindWindow(null, "Roblox"));
	}

	// Where the window stands on the X display, which Mono updates later than the form's Location.
	private static Rectangle Rect(IntPtr h) {
		RECT r;
		GetWindowRect(h, out r);
		return Rectangle.FromLTRB(r.L, r.T, r.R, r.B);
	}

	private static void Resize(int w, int h) {
		SetWindowPos(FindWindow(null, "Roblox"), IntPtr.Zero, 20, 20, w, h, 0);
	}

	// The form's timers fire only while its own thread pumps, so each test gets a thread of its own
	// and nothing is left ticking when it ends.
	private static void Run(Action<SizerForm> body, bool withGame = true) {
		// Filled on the worker thread and read after Join, which orders the write before the read.
		ExceptionDispatchInfo err = null;
		Thread t = new Thread(() => {
			try {
				if (withGame) StartGame();
				SizerForm f = new SizerForm();
				f.Show();
				body(f);
			} catch (Exception e) {
				// Capture keeps the original stack trace when the exception is rethrown on the
				// test thread.
				err = ExceptionDispatchInfo.Capture(e);
			} finally {
				// ToList copies the collection first, because disposing a form removes it from
				// OpenForms; this also disposes the GripForm.
				foreach (Form x in Application.OpenForms.Cast<Form>().ToList()) x.Dispose();
				StopGame();
			}
		});
		// WinForms controls need a single-threaded apartment.
		t.SetApartmentState(ApartmentState.STA);
		t.Start();
		t.Join();
		if (err != null) err.Throw();
	}

	private static bool Until(Func<bool> done, int ms = 3000) {
		Stopwatch w = Stopwatch.StartNew();
		while (!done() && w.ElapsedMilliseconds < ms) {
			Application.DoEvents();
			Thread.Sleep(5);
		}
		// Checked once more after the loop, so a condition met right at the deadline still counts
		// as done.
		return done();
	}

	private static void Pump(int ms) {
		// The condition is never true, so this pumps messages for the full time.
		Until(() => false, ms);
	}

	// Not waited for, the event comes while the form pumps, so the form's timer does not fire ahead of it.
	private static void Xdotool(string args, bool wait = true) {
		Process x = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false });
		if (wait) x.WaitForExit();
	}

	// The left button held on the empty screen while the game window is resized from outside.
	private static void DragGameTo(int w) {
		// The press lands away from the form and the game window, so the form sees a held button
		// that it did not get.
		Xdotool("mousemove 1200 1000 mousedown 1");
		Pump(300);
		Resize(w, 300);
		Pump(300);
		Xdotool("mouseup 1");
		Pump(300);
	}

	private static T Find<T>(Form f, string text = null) where T : Control {
		// First throws when no control matches, which fails the test at the lookup.
		return f.Controls.OfType<T>().First(c => text == null || c.Text == text);
	}

	private static string Status(Form f) {
		// Takes the status text from the last Label in the form's control collection.
		return f.Controls.OfType<Label>().Last().Text;
	}

	private static NotifyIcon Tray(Form f) {
		// Reads the private field named tray, so renaming that field breaks this lookup.
		return (NotifyIcon)typeof(SizerForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
	}

	private static ToolStripItem TrayItem(Form f, string text) {
		return Tray(f).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
	}

	[Fact]
	public void StartHoldsTheGameWindowAndPutsTheGripAtItsCorner() {
		Run(f => {
			Assert.Equal("Bypassing Roblox window size", f.Text);
			Assert.Equal(560, Find<TrackBar>(f).Value);
			// The second Label shows the current width x height.
			Assert.Equal("560 x 358", f.Controls.OfType<Label>().ElementAt(1).Text);
			Find<TrackBar>(f).Value = 600;
			Assert.Equal("Roblox не запущен", Status(f));
			Find<TrackBar>(f).Value = 560;

			StartGame();
			GripForm grip = Application.OpenForms.OfType<GripForm>().Single();
			// The grip should sit at 20+560-28-2 = 550 and 20+358-28-2 = 348.
			Until(() => Game().Size == new Size(560, 358) && grip.Visible && Rect(grip.Handle).Location == new Point(550, 348));
			Assert.Equal(new Rectangle(20, 20, 560, 358), Game());
			Assert.True(grip.Visible);
			Assert.Equal(new Point(20 + 560 - 28 - 2, 20 + 358 - 28 - 2), Rect(grip.Handle).Location);
		}, false);
	}

	[Fact]
	public void SliderResizesTheGameWindow() {
		Run(f => {
			Find<TrackBar>(f).Value = 640;
			Assert.Equal(new Size(640, 409), Game().Size);
			Assert.Equal("Применено: 640x409", Status(f));
		});
	}

	[Fact]
	public void HoldPutsTheSizeBackAndUncheckedTheSliderFollows() {
		Run(f => {
			Until(() => Game().Size == new Size(560, 358));
			Resize(700, 500);
			Assert.True(Until(() => Game().Size == new Size(560, 358)));

			Find<CheckBox>(f, "Удерживать размер").Checked = false;
			Resize(700, 500);
			Until(() => Find<TrackBar>(f).Value == 700);
			Assert.Equal(700, Find<TrackBar>(f).Value);
			Assert.Equal(new Size(700, 500), Game().Size);
		});
	}

	[Fact]
	public void ShrinkMadeByDraggingIsMultiplied() {
		Run(f => {
			Find<TrackBar>(f).Value = 800;
			DragGameTo(700);
			// Shrinking from 800 to 700 takes off 100, which is doubled, giving 600 wide and
			// 600*358/560 ≈ 384 high.
			Assert.Equal(new Size(600, 384), Game().Size);
			Assert.Equal("Уменьшено ×2: 600x384", Status(f));
		});
	}

	[Fact]
	public void ShrinkIsMultipliedOnlyPast12PxWhenCheckedAndByTheChosenFactor() {
		Run(f => {
			Find<TrackBar>(f).Value = 800;
			// A 12 px shrink is left as it is, not multiplied.
			DragGameTo(788);
			Assert.Equal(788, Game().Width);

			Find<CheckBox>(f, "Ускорять уменьшение, ×").Checked = false;
			DragGameTo(700);
			Assert.Equal(700, Game().Width);

			Find<CheckBox>(f, "Ускорять уменьшение, ×").Checked = true;
			Find<ComboBox>(f).SelectedItem = "3";
			DragGameTo(650);
			// From 700 to 650 is 50 px, times the chosen 3 gives 150 off, so 550.
			Assert.Equal(700 - 50 * 3, Game().Width);
		});
	}

	[Fact]
	public void GripResizesByCursorTravelTimesFactor() {
		Run(f => {
			GripForm grip = Application.OpenForms.OfType<GripForm>().Single();
			Until(() => grip.Visible && Rect(grip.Handle).Location == new Point(550, 348));
			// Presses inside the grip at 550,348, then moves by -20,-20; the window loses 40 each
			// way, twice the cursor travel.
			Xdotool("mousemove 564 362 mousedown 1");
			Pump(150);
			Xdotool("mousemove 544 342");
			Until(() => Game().Width == 520);
			Assert.Equal(new Rectangle(20, 20, 560 - 40, 358 - 40), Game());
			Assert.Equal(520, Find<TrackBar>(f).Value);
			// Let go, the grip's shrink is not taken for a window drag and multiplied again.
			Xdotool("mouseup 1");
			Pump(300);
			Assert.Equal(520, Game().Width);
		});
	}

	[Fact]
	public void ResetGivesBackTheFirstSeenSize() {
		Run(f => {
			Until(() => Game().Size == new Size(560, 358));
			CheckBox keep = Find<CheckBox>(f, "Удерживать размер");
			keep.Checked = false;
			Find<Button>(f, "Сброс").PerformClick();
			Assert.Equal(new Size(800, 600), Game().Size);
			Assert.True(keep.Checked);
			Assert.Equal("Сброшено: 800x600", Status(f));

			Resize(500, 320);
			TrayItem(f, "Сброс").PerformClick();
			Assert.Equal(new Size(800, 600), Game().Size);

			// Pressed with the mouse from a larger size: the press is not a window drag whose shrink is multiplied.
			Find<TrackBar>(f).Value = 1000;
			Point p = Find<Button>(f, "Сброс").PointToScreen(new Point(45, 15));
			Xdotool("mousemove " + p.X + " " + p.Y + " mousedown 1");
			Pump(150);
			// The release is not waited for, so it arrives while Pump is running.
			Xdotool("mouseup 1", false);
			Pump(300);
			Assert.Equal(800, Game().Width);
		});
	}

	[Fact]
	public void TrayHidesAndShowsTheWindow() {
		Run(f => {
			Find<Button>(f, "В трей").PerformClick();
			Assert.False(f.Visible);
			TrayItem(f, "Открыть").PerformClick();
			Assert.True(f.Visible);

			f.Hide();
			// OnDoubleClick is protected, so it is called through reflection to raise the tray
			// icon's DoubleClick.
			typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(Tray(f), new object[] { EventArgs.Empty });
			Assert.True(f.Visible);
		}, false);
	}

	[Fact]
	public void ExitRemovesTheTrayIconAndCloses() {
		// Runs the same checks twice, each time with a fresh form and thread, once for the button
		// and once for the tray item.
		foreach (bool fromTray in new[] { false, true }) {
			Run(f => {
				NotifyIcon tray = Tray(f);
				if (fromTray) TrayItem(f, "Выход").PerformClick();
				else Find<Button>(f, "Выход").PerformClick();
				Assert.False(tray.Visible);
				Assert.True(f.IsDisposed);
			}, false);
		}
	}

	[Fact]
	public void ResetWithoutGameWindowSaysNotRunning() {
		Run(f => {
			Find<Button>(f, "Сброс").PerformClick();
			Assert.Equal("Roblox не запущен", Status(f));
		}, false);
	}
}
