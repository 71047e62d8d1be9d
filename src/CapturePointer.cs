/*
 * Hides the mouse pointer by replacing the standard system cursors with blank ones, and makes sure
 * they come back. Before hiding anything, the constructor starts a second copy of the executable
 * as a watcher and waits until it signals ready. The watcher polls this process and reloads the
 * cursors if the process exits before Dispose signals the shared event.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace ScrollShot {
  sealed class CapturePointer : IDisposable {
    const uint SPI_SETCURSORS = 0x0057;
    const uint OCR_NORMAL = 32512, OCR_IBEAM = 32513, OCR_WAIT = 32514, OCR_CROSS = 32515, OCR_UP = 32516,
      OCR_SIZE = 32640, OCR_ICON = 32641, OCR_SIZENWSE = 32642, OCR_SIZENESW = 32643, OCR_SIZEWE = 32644,
      OCR_SIZENS = 32645, OCR_SIZEALL = 32646, OCR_NO = 32648, OCR_HAND = 32649, OCR_APPSTARTING = 32650,
      OCR_HELP = 32651;

    EventWaitHandle completed;
    bool hidden;
    /// <summary>
    /// With SPI_SETCURSORS, SystemParametersInfo reloads the system cursors, which undoes every
    /// SetSystemCursor replacement.
    /// </summary>
    public static void Restore() { CaptureNative.SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 0); }

    public CapturePointer() {
      // A new GUID gives each instance its own event pair in the session namespace.
      var name = @"Local\ScrollShot-Cursor-" + Guid.NewGuid().ToString("N");
      completed = new EventWaitHandle(false, EventResetMode.ManualReset, name);
      try {
        using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, name + "-Ready")) {
          var info = new ProcessStartInfo(Application.ExecutablePath,
            "--cursor-watch " + Process.GetCurrentProcess().Id + " " + name);
          info.UseShellExecute = false; info.CreateNoWindow = true;
          info.WindowStyle = ProcessWindowStyle.Hidden;
          using (var watchdog = Process.Start(info)) {
            if (watchdog == null) throw new InvalidOperationException("ポインター復元の準備ができませんでした。");
          }
          // The cursors are replaced only after the watcher has opened both events and set the
          // ready event.
          if (!ready.WaitOne(3000)) throw new InvalidOperationException("ポインター復元の準備がタイムアウトしました。");
        }
        // Each mask has 128 bytes, one bit per pixel of a 32 by 32 cursor.
        var transparent = new byte[128];
        for (var i = 0; i < transparent.Length; i++) transparent[i] = 0xFF;
        foreach (var id in new uint[] { OCR_NORMAL, OCR_IBEAM, OCR_WAIT, OCR_CROSS, OCR_UP, OCR_SIZE, OCR_ICON,
          OCR_SIZENWSE, OCR_SIZENESW, OCR_SIZEWE, OCR_SIZENS, OCR_SIZEALL, OCR_NO, OCR_HAND, OCR_APPSTARTING, OCR_HELP }) {
          var handle = CaptureNative.CreateCursor(IntPtr.Zero, 0, 0, 32, 32, transparent, new byte[128]);
          if (handle == IntPtr.Zero) continue;
          // If any cursor was replaced, hidden is set so Dispose restores them all. A handle that
          // failed to install is destroyed here.
          if (CaptureNative.SetSystemCursor(handle, id)) hidden = true;
          else CaptureNative.DestroyCursor(handle);
        }
      }
      catch { Dispose(); throw; }
    }

    /// <summary>
    /// Runs in the watcher process. If the event is set, the loop ends without restoring because
    /// the owner has already done so.
    /// </summary>
    public static void Watch(int pid, string name) {
      try {
        using (var completed = EventWaitHandle.OpenExisting(name))
        using (var process = Process.GetProcessById(pid)) {
          using (var ready = EventWaitHandle.OpenExisting(name + "-Ready")) ready.Set();
          while (!completed.WaitOne(250)) if (process.HasExited) { Restore(); break; }
        }
      }
      catch (ArgumentException) { Restore(); }
      catch (WaitHandleCannotBeOpenedException) {}
      catch { Restore(); }
    }

    /// <summary>
    /// Corners are inset so they stay on the monitor, since Right and Bottom are exclusive. If the
    /// body covers all four, the top-left pixel is used.
    /// </summary>
    public static Point ParkingPoint(Rectangle screen, Rectangle body) {
      var corners = new[] {
        new Point(screen.Left + 1, screen.Top + 1), new Point(screen.Right - 2, screen.Top + 1),
        new Point(screen.Left + 1, screen.Bottom - 2), new Point(screen.Right - 2, screen.Bottom - 2)
      };
      for (var i = 0; i < corners.Length; i++) if (!body.Contains(corners[i])) return corners[i];
      return new Point(screen.Left, screen.Top);
    }
    public static void Park(Rectangle screen, Rectangle body) { Cursor.Position = ParkingPoint(screen, body); }

    /// <summary>
    /// Restoring comes before the event is set, so the watcher only stands down once the cursors
    /// are back.
    /// </summary>
    public void Dispose() {
      if (hidden) { Restore(); hidden = false; }
      if (completed != null) { completed.Set(); completed.Dispose(); completed = null; }
    }
  }
}
