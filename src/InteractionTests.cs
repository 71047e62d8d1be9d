/*
 * Runs a self-test of scrolling and pointer handling against a scrollable panel on a form placed
 * past the bottom-right of the virtual screen, and drives a browser capture session over a bridge.
 * The test's Shown handler runs block detection, then position scrolling, then pointer replacement
 * and restoration, then crash recovery in a child process. Run returns 0 only if every check
 * passes; any exception prints the failure, restores the pointer and leaves the exit code at 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScrollShot {
  static class InteractionTests {
    /// <summary>
    /// Renders the system cursor returned by LoadCursor into a 32×32 bitmap over a magenta
    /// background, so pixels the cursor does not cover stay magenta.
    /// </summary>
    static Bitmap Arrow() {
      Bitmap bitmap = new Bitmap(32, 32);
      using (Graphics g = Graphics.FromImage(bitmap)) {
        g.Clear(Color.Magenta);
        IntPtr hdc = g.GetHdc();
        try { CaptureNative.DrawIconEx(hdc, 0, 0, CaptureNative.LoadCursor(IntPtr.Zero, (IntPtr)0x7F00), 32, 32, 0, IntPtr.Zero, 0x0003); }
        finally { g.ReleaseHdc(hdc); }
      }
      return bitmap;
    }
    /// <summary>
    /// Compares every pixel of the 32×32 area, so both bitmaps must be at least that size.
    /// </summary>
    static bool Equal(Bitmap a, Bitmap b) {
      for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) if (a.GetPixel(x, y) != b.GetPixel(x, y)) return false;
      return true;
    }
    public static int Run() {
      int exit = 1;
      using (Form form = new Form { Width = 600, Height = 500, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new Point(SystemInformation.VirtualScreen.Right + 100, SystemInformation.VirtualScreen.Bottom + 100) }) {
        Panel panel = new Panel { Bounds = new Rectangle(20, 20, 220, 350), AutoScroll = true };
        panel.Controls.Add(new Label { Bounds = new Rectangle(0, 0, 160, 1000), Text = "Scrollable test body" });
        form.Controls.Add(panel);
        // The carousel sits inside the panel under the probe point and only scrolls sideways, so a
        // real wheel message at that point would be captured by it rather than scroll the panel.
        Panel carousel = new Panel { Bounds = new Rectangle(10, 130, 180, 120), AutoScroll = true, AutoScrollMinSize = new Size(1200, 0) };
        carousel.Controls.Add(new Label { Bounds = new Rectangle(0, 0, 1100, 50), Text = "Horizontal wheel trap" });
        panel.Controls.Add(carousel);
        carousel.BringToFront();
        form.Shown += async delegate {
          string marker = Path.Combine(Path.GetTempPath(), "ScrollShot-probe-" + Guid.NewGuid().ToString("N"));
          try {
            List<BlockCandidate> candidates = await BlockDetector.Detect(form.Handle);
            // Panel point (50,170) falls inside the carousel's 10–190 by 130–250 rectangle, so the
            // test deliberately targets the trap.
            Point point = panel.PointToScreen(new Point(50, 170));
            if (BlockDetector.At(candidates, point, new Rectangle(form.Location, form.Size)) == null) throw new Exception("native application block detection failed");
            int hoverChanges = 0;
            panel.MouseMove += delegate { hoverChanges++; };
            panel.MouseEnter += delegate { hoverChanges++; };
            int wheelEvents = 0;
            panel.MouseWheel += delegate { wheelEvents++; };
            carousel.MouseWheel += delegate { wheelEvents++; };
            // The scroller is bound to a screen point and the panel's screen rectangle; the checks
            // below require that it neither emit wheel events nor move the cursor.
            PositionScroller scroller = await PositionScroller.Create(point, new Rectangle(panel.PointToScreen(Point.Empty), panel.Size));
            Point before = Cursor.Position;
            await scroller.Send(-120);
            await scroller.Send(-120);
            // Two sends of -120 must add up to a vertical offset of 240, with the carousel left at
            // 0 and no wheel handler fired.
            if (panel.VerticalScroll.Value != 240 || carousel.HorizontalScroll.Value != 0 || wheelEvents != 0) throw new Exception("direct position scrolling failed / wheel event emitted");
            if (Cursor.Position != before || hoverChanges != 0) throw new Exception("position scroll moved pointer or triggered hover: before=" + before + " after=" + Cursor.Position + " hover=" + hoverChanges);
            Bitmap normal = Arrow();
            try {
              using (CapturePointer hidden = new CapturePointer()) {
                Bitmap replaced = Arrow();
                try {
                  // While the replacement is active, every rendered pixel must equal magenta,
                  // meaning the cursor draws nothing.
                  for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) if (replaced.GetPixel(x, y).ToArgb() != Color.Magenta.ToArgb()) throw new Exception("system pointer is not transparent");
                } finally { replaced.Dispose(); }
              }
              Bitmap restored = Arrow();
              try { if (!Equal(normal, restored)) throw new Exception("pointer restoration failed"); } finally { restored.Dispose(); }
              // Simulate a crash after replacement and verify the durable marker protocol.
              ProcessStartInfo startInfo = new ProcessStartInfo(Application.ExecutablePath, "--cursor-probe \"" + marker + "\"");
              startInfo.UseShellExecute = false;
              startInfo.CreateNoWindow = true;
              startInfo.WindowStyle = ProcessWindowStyle.Hidden;
              using (Process probe = Process.Start(startInfo))
                try {
                  // Waits up to 160 × 50 ms, about 8 seconds, for the child to write its marker,
                  // stopping early if the child exits.
                  for (int attempt = 0; attempt < 160 && !File.Exists(marker) && !probe.HasExited; attempt++) await Task.Delay(50);
                  if (!File.Exists(marker)) throw new Exception("crash recovery probe failed to start");
                  probe.Kill();
                  probe.WaitForExit();
                  bool restoredByWatchdog = false;
                  // After killing the child, polls up to 60 × 50 ms, about 3 seconds, for
                  // something outside that process to bring the normal cursor back.
                  for (int attempt = 0; attempt < 60 && !restoredByWatchdog; attempt++) {
                    await Task.Delay(50);
                    Bitmap watchdog = Arrow();
                    try { restoredByWatchdog = Equal(normal, watchdog); } finally { watchdog.Dispose(); }
                  }
                  if (!restoredByWatchdog) throw new Exception("crash watchdog did not restore cursor");
                } finally {
                  if (!probe.HasExited) probe.Kill();
                }
            } finally { normal.Dispose(); }
            Console.WriteLine("PASS: native block detection, position scrolling past a nested horizontal carousel without wheel events, cursor movement or hover, transparent cursor, normal restoration, crash watchdog restoration.");
            exit = 0;
          } catch (Exception exception) {
            Console.WriteLine("FAIL: " + exception);
            // Puts the pointer back after any failure, since a throw inside the replacement checks
            // could leave it replaced.
            CapturePointer.Restore();
          } finally {
            if (File.Exists(marker)) File.Delete(marker);
            form.Close();
          }
        };
        Application.Run(form);
      }
      return exit;
    }
    /// <summary>
    /// Child side of the crash test: replaces the pointer, signals readiness through the marker
    /// file, then sleeps so the parent can kill it before the dispose runs.
    /// </summary>
    public static void Probe(string marker) {
      using(new CapturePointer()) {
        File.WriteAllText(marker, "ready");
        // Simulate a force-terminated capturing process while its pointers are replaced.
        System.Threading.Thread.Sleep(15000);
      }
    }
  }
  /// <summary>
  /// Routes scroll, position and restore commands for one session through the bridge, converting
  /// between device pixels and the page's units by the stored scale.
  /// </summary>
  sealed class BrowserCaptureSession : IDisposable {
    readonly BrowserBridge bridge;
    readonly string client, session;
    readonly double scale;
    public string Summary;
    public bool Restored=true;

    public BrowserCaptureSession(BrowserBridge owner, string clientId, string sessionId, double pixelScale, string summary) {
      bridge=owner;
      client=clientId;
      session=sessionId;
      scale=pixelScale;
      Summary=summary;
    }
    public async Task Scroll(int pixels) {
      // Device pixels are divided by the scale; with a scale of 1.5, a 300-pixel scroll sends 200.
      await bridge.Command(client, "scroll", new { session, pixels=pixels/scale });
    }
    public async Task<int?> Position() {
      Dictionary<string, object> value=await bridge.Command(client, "position", new { session });
      // Converts back to device pixels and rounds; a reported position of 200 at scale 1.5 returns
      // 300.
      return (int)Math.Round(Convert.ToDouble(value["position"])*scale);
    }
    public void Dispose() {
      // Waits at most 2.5 seconds for the restore command; a timeout or a thrown error leaves
      // Restored false.
      try { Restored=bridge.Command(client, "restore", new { session }).Wait(2500); }
      catch { Restored=false; }
    }
  }
}
