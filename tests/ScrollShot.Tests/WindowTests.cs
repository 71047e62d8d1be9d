/*
 * Drives ScrollShot's windows and helpers end to end. The tests cover the first-run tutorial and
 * the start key across two CaptureForm runs, the fallback for an unreadable settings file, the
 * launcher file ShortcutManager writes, and the images and icon the program writes when started
 * with its render and export options. UI tests run through TestHost.Ui on the shared UI thread and
 * look up the windows a form opens through Application.OpenForms. Key presses come from xdotool,
 * so they reach whichever window has focus, and tests that touch settings.json run inside
 * SetAside.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ScrollShot.Tests {
  public class WindowTests {
    /// <summary>
    /// This returns the first open form of type T, or null when none is open.
    /// </summary>
    static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().FirstOrDefault(); }
    static T Find<T>(Control parent) where T : Control {
      // The search is depth first: a child is tested before its own children, and the first match
      // wins.
      foreach (Control child in parent.Controls) { var found = child as T ?? Find<T>(child); if (found != null) return found; }
      return null;
    }
    /// <summary>
    /// Waiting for xdotool to exit means the key has been sent before the test goes on.
    /// </summary>
    static void Key(string key) { using (var p = TestHost.Start("xdotool", "key " + key)) p.WaitForExit(); }

    // First start shows the tutorial; the chosen start key and the tutorial flag outlive the window,
    // and after a restart the key opens the selection, which Esc closes.
    [Fact]
    public void StartKeyAndTutorialFlagSurviveARestartAndTheKeyOpensTheSelection() {
      // Both runs share one settings file that SetAside removes first, so the first run sees a
      // first start and the second sees what the first left behind.
      TestHost.SetAside(Path.Combine(Settings.Folder, "settings.json"), () => {
        TestHost.Ui(() => new CaptureForm(true), async form => {
          await TestHost.Until(() => Open<TutorialForm>() != null, "tutorial at first start");
          Open<TutorialForm>().Close();
          await TestHost.Until(() => Open<TutorialForm>() == null && Settings.Load().TutorialSeen, "tutorial closed and remembered");
          // The second run expects index 1 back, so this choice must be in the settings file by
          // the time this form closes.
          Find<ComboBox>(form).SelectedIndex = 1;
        });
        TestHost.Ui(() => new CaptureForm(true), async form => {
          // The half-second pause gives a tutorial time to appear, so the Null check shows that it
          // stays closed.
          await Task.Delay(500);
          Assert.Null(Open<TutorialForm>());
          Assert.Equal(1, Find<ComboBox>(form).SelectedIndex);
          Key("ctrl+shift+s");
          await TestHost.Until(() => Open<Selection>() != null, "selection opened by the start key");
          await Task.Delay(300);
          Key("Escape");
          await TestHost.Until(() => Open<Selection>() == null, "selection closed by Esc");
        });
      });
    }

    [Fact]
    public void UnreadableSettingsStartWithTheDefaults() {
      var file = Path.Combine(Settings.Folder, "settings.json");
      TestHost.SetAside(file, () => {
        Directory.CreateDirectory(Settings.Folder);
        // This text cannot be read as settings, so Load must fall back to the defaults: shortcut
        // 0, tutorial not seen and an empty update URL.
        File.WriteAllText(file, "Shortcut=2 TutorialSeen");
        var settings = Settings.Load();
        Assert.Equal(0, settings.Shortcut); Assert.False(settings.TutorialSeen); Assert.Equal("", settings.UpdateUrl);
      });
    }

    [Fact]
    public void LauncherCarriesTheTargetAndTheLaunchKey() {
      // A fresh GUID name keeps parallel or repeated runs from sharing a file.
      var lnk = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lnk");
      var exe = Path.Combine(TestHost.Output, "ScrollShot.exe");
      try {
        ShortcutManager.Create(lnk, exe);
        var data = File.ReadAllBytes(lnk);
        Assert.Equal(0x4C, BitConverter.ToInt32(data, 0));
        // Ctrl + Alt + Shift + S in the header's HotKey field.
        Assert.Equal(0x0753, BitConverter.ToUInt16(data, 0x40));
        // UTF-16 strings may start at an odd offset.
        var text = System.Text.Encoding.Unicode.GetString(data) + System.Text.Encoding.Unicode.GetString(data, 1, data.Length - 1);
        // The trailing NUL makes the target match a whole terminated string rather than the start
        // of a longer path.
        Assert.Contains(exe + "\0", text);
        Assert.Contains(Path.GetDirectoryName(exe), text);
      } finally { File.Delete(lnk); }
    }

    static Bitmap Render(string option) {
      var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
      // The run gets one minute, and a nonzero exit code fails the test before the file is read.
      using (var run = TestHost.Program(option + " \"" + file + "\"")) { Assert.True(run.WaitForExit(60000)); Assert.Equal(0, run.ExitCode); }
      // Loading from a copy in memory lets the file be deleted straight away, since a Bitmap made
      // from a path keeps that file open.
      var picture = new Bitmap(new MemoryStream(File.ReadAllBytes(file)));
      File.Delete(file);
      return picture;
    }
    static bool Drawn(Bitmap picture) {
      // This compares every fourth pixel in each direction with the top-left one, so a 1280 by 720
      // picture gives 320 by 180 samples, and a single-colour image counts as not drawn.
      var first = picture.GetPixel(0, 0);
      for (int y = 0; y < picture.Height; y += 4) for (int x = 0; x < picture.Width; x += 4) if (picture.GetPixel(x, y) != first) return true;
      return false;
    }

    [Fact]
    public void EachRenderStartWritesItsWindow() {
      // The countdown must be exactly 1280 by 720, while the tutorial only has lower bounds.
      using (var countdown = Render("--render-countdown")) { Assert.Equal(new Size(1280, 720), countdown.Size); Assert.True(Drawn(countdown)); }
      using (var tutorial = Render("--render-tutorial-3")) { Assert.True(tutorial.Width >= 620 && tutorial.Height >= 380); Assert.True(Drawn(tutorial)); }
      // Mono's DrawToBitmap leaves child controls out, so only the size of the main window is checked here.
      using (var preview = Render("--render-preview")) Assert.True(preview.Width >= 916 && preview.Height >= 849);
    }

    [Fact]
    public void ExportedIconLoadsAtSeveralSizes() {
      var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ico");
      try {
        using (var run = TestHost.Program("--export-icon \"" + file + "\"")) { Assert.True(run.WaitForExit(60000)); Assert.Equal(0, run.ExitCode); }
        // Icon picks the entry closest to the requested size, so matching widths show that the
        // file holds images at both 16 and 48 pixels.
        using (var small = new Icon(file, 16, 16)) Assert.Equal(16, small.Width);
        using (var large = new Icon(file, 48, 48)) Assert.Equal(48, large.Width);
      } finally { File.Delete(file); }
    }
  }
}
