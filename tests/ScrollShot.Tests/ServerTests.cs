/*
 * Tests the networked parts against helper processes started through TestHost: the update feed
 * check and its URL rule, licence activation and free-capture claims, and the local browser bridge
 * with a scripted extension. The servers and the extension are stopped either in finally blocks or
 * by a class fixture's Dispose. Static state that a test changes is restored or rebuilt so that
 * later tests start from the same state. This covers the license server address, the loaded
 * licence and the shared bridge.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ScrollShot.Tests {
  public class UpdateTests {
    /// <summary>
    /// Writes the JSON into the file the server rereads, then checks synchronously, so each case is
    /// one file write plus one request.
    /// </summary>
    static Release CheckWith(string feed, string json) { File.WriteAllText(feed, json); return Updates.Check("https://localhost:18443/feed.json").GetAwaiter().GetResult(); }

    // The feed stand-in rereads its file, so one server serves every case.
    [Fact]
    public void CheckReadsTheFeedAndTellsANewerVersion() {
      var feed = Path.GetTempFileName();
      // Port 18443 matches the feed address that CheckWith requests.
      var server = TestHost.Serve("update-feed/server.py", "\"" + feed + "\" 18443", "localhost", 18443);
      try {
        var release = CheckWith(feed, "{\"version\":\"2.1.0\",\"notes\":\"保存が速くなりました。\",\"downloadUrl\":\"https://localhost/ScrollShot.zip\"}");
        // ToString(3) keeps major.minor.build, so the parsed version prints as it was written.
        Assert.Equal("2.1.0", release.Version.ToString(3));
        Assert.Equal("保存が速くなりました。", release.Notes);
        Assert.Equal("https://localhost/ScrollShot.zip", release.DownloadUrl);
        Assert.True(release.Version > Updates.ParseVersion("2.0.3"));
        // An equal version still parses, but it does not compare as newer.
        Assert.False(CheckWith(feed, "{\"version\":\"2.0.3\",\"notes\":\"\",\"downloadUrl\":\"https://localhost/a.zip\"}").Version > Updates.ParseVersion("2.0.3"));
        // A download address over plain http makes the check throw.
        Assert.ThrowsAny<Exception>(() => CheckWith(feed, "{\"version\":\"2.1.0\",\"notes\":\"\",\"downloadUrl\":\"http://localhost/a.zip\"}"));
        // A feed missing its notes and download address also makes the check throw.
        Assert.ThrowsAny<Exception>(() => CheckWith(feed, "{\"version\":\"2.1.0\"}"));
      } finally { TestHost.Stop(server); File.Delete(feed); }
    }

    [Fact]
    public void OnlyAbsoluteHttpsUrlsAreAccepted() {
      // Plain http, a bare relative name, a rooted path and another scheme each throw
      // ArgumentException.
      foreach (var url in new[] { "http://localhost/feed.json", "feed.json", "/feed.json", "ftp://localhost/feed.json" })
        Assert.Throws<ArgumentException>(() => Updates.ValidateUrl(url));
      // Must return without throwing.
      Updates.ValidateUrl("https://localhost/feed.json");
    }
  }

  public sealed class LicenseServer : IDisposable {
    /// <summary>
    /// Started once for the LicenseTests class through IClassFixture, and stopped when xUnit
    /// disposes the fixture after the class's tests.
    /// </summary>
    readonly Process server = TestHost.Serve("license-server/server.py", "", "license.example", 443);
    public void Dispose() { TestHost.Stop(server); }
  }

  public class LicenseTests : IClassFixture<LicenseServer> {
    [Fact]
    public void EveryKeyIsRefusedWithTheServersReason() {
      // A licence stored for the user is set aside, so the refusal starts from none.
      try {
        // After SetAside returns, the finally block reloads, so the user's stored licence counts
        // again for the tests that follow.
        TestHost.SetAside(Path.Combine(Settings.Folder, "license.json"), () => {
          LicenseState.Load();
          // The exception message carries the server's reason, which must mention the licence key.
          var refused = Assert.Throws<InvalidOperationException>(() => LicenseState.Activate("AAAA-BBBB-CCCC").GetAwaiter().GetResult());
          Assert.Contains("ライセンスキー", refused.Message);
          Assert.False(LicenseState.ProAccess);
        });
      } finally { LicenseState.Load(); }
    }

    [Fact]
    public void NoFreeCaptureIsLeft() {
      // The server reports no free captures left, so Claim throws FreeLimitException and Remaining
      // reads 0.
      Assert.Throws<FreeLimitException>(() => FreeUsage.Claim().GetAwaiter().GetResult());
      Assert.Equal(0, FreeUsage.Remaining);
    }

    [Fact]
    public void WithoutTheServerTheClaimFailsAsAConnectionFault() {
      // Server is static, so the address is saved and then restored in finally for the other
      // tests.
      var address = LicenseState.Server;
      LicenseState.Server = "https://localhost:1";
      try {
        var fault = Assert.ThrowsAny<Exception>(() => FreeUsage.Claim().GetAwaiter().GetResult());
        // A connection failure must not be reported as an exhausted free allowance.
        Assert.IsNotType<FreeLimitException>(fault);
      } finally { LicenseState.Server = address; }
    }
  }

  public class BrowserTests {
    // The main window disposes the shared bridge when it closes, so a closed one is made anew.
    static BrowserBridge Bridge() {
      // When the shared bridge is no longer Available, reflection clears its private static field
      // so that the next read of Shared does not return the disposed bridge.
      if (!BrowserBridge.Shared.Available) typeof(BrowserBridge).GetField("shared", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
      return BrowserBridge.Shared;
    }
    /// <summary>
    /// Sends a GET to the bridge's hello endpoint on local port 32189 and returns only the status
    /// code, adding the client header and the Origin header only when they are given.
    /// </summary>
    static HttpStatusCode Hello(string client, string origin) {
      using (var http = new HttpClient()) {
        var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost:32189/hello");
        if (client != null) request.Headers.Add("X-ScrollShot-Client", client);
        if (origin != null) request.Headers.Add("Origin", origin);
        using (var response = http.SendAsync(request).GetAwaiter().GetResult()) return response.StatusCode;
      }
    }

    [Fact]
    public void BridgeRefusesRequestsWithoutTheClientHeaderOrFromAPage() {
      Bridge();
      // No client header gets Forbidden, a client header with a page Origin gets Forbidden, and
      // only the header without an Origin gets OK.
      Assert.Equal(HttpStatusCode.Forbidden, Hello(null, null));
      Assert.Equal(HttpStatusCode.Forbidden, Hello("v1", "https://page.example"));
      Assert.Equal(HttpStatusCode.OK, Hello("v1", null));
    }

    // TryPrepare as a capture reaches it: the document under the point, found through UI Automation,
    // is matched by its address to the extension's stand-in, simulating a 3000-pixel page in an
    // 800-pixel viewport; then position scrolling to the page's end by reported positions, and restore.
    [Fact]
    public void CaptureThroughTheExtensionReachesThePageEndAndRestores() {
      var bridge = Bridge();
      const string url = "https://example.com/long-page";
      // The script is given the page address and sizes, plus counts of sticky, fixed, moving and
      // video elements that the session summary must echo.
      var extension = TestHost.Start("python3", "\"" + Path.Combine(TestHost.Stubs, "browser-extension", "extension.py") + "\" --url " + url + " --page-height 3000 --viewport-height 800 --sticky 2 --fixed 1 --moving 1 --video 1", true);
      try {
        string line;
        // Reads output until the connected line; if the process ends first, line is null and the
        // next assert fails.
        while ((line = extension.StandardOutput.ReadLine()) != null && !line.StartsWith("hello: connected as ")) {}
        Assert.NotNull(line);
        // A 320 x 400 document: 400 screen pixels show the 800-pixel viewport, so one page pixel is half a screen pixel.
        TestHost.Ui(() => {
          var form = new Form { FormBorderStyle = FormBorderStyle.None, ClientSize = new Size(320, 400), StartPosition = FormStartPosition.Manual, Location = new Point(60, 30) };
          // The Document-role panel fills the form, so UI Automation finds a document under the
          // point, and its Value is compared with the page address.
          form.Controls.Add(new Panel { Dock = DockStyle.Fill, AccessibleRole = AccessibleRole.Document });
          return form;
        }, async form => {
          var page = form.Controls[0];
          var bounds = page.RectangleToScreen(page.ClientRectangle);
          var point = new Point(bounds.Left + 80, bounds.Top + 300);
          var area = new Rectangle(bounds.Left, bounds.Top + 100, 240, 200);
          // A page at another address has no client.
          page.AccessibilityObject.Value = "https://example.com/other-page";
          // Returns null and sets LastStatus to the not-connected text.
          Assert.Null(await Task.Run(() => bridge.TryPrepare(point, area)));
          Assert.Equal("ブラウザー自動補正：未接続（「ブラウザー連携」で設定）", bridge.LastStatus);
          page.AccessibilityObject.Value = url;
          await Task.Run(() => {
            var session = bridge.TryPrepare(point, area).GetAwaiter().GetResult();
            // The counts match the command line: 2 sticky, 1 fixed, 1 moving and 1 video.
            Assert.Equal("自動補正：追従 2 / 固定 1 / 横の動き 1 / 動画 1", session.Summary);
            // The point and the area reach the page as fractions of the document.
            while ((line = extension.StandardOutput.ReadLine()) != null && !line.StartsWith("prepare ")) {}
            // The point gives x 80/320 = 0.25 and y 300/400 = 0.75; the area gives width 240/320 =
            // 0.75 and height 200/400 = 0.5.
            Assert.Matches("\"height\": 0.5, \"id\": \"\\w+\", \"width\": 0.75, \"x\": 0.25, \"y\": 0.75", line);
            var scroller = PositionScroller.FromBrowser(session, area.Height);
            int total = 0;
            using (var first = new Bitmap(8, 200)) {
              // The frames are blank and the delay returns at once, because every shift comes from
              // ReadPosition.
              var result = new AutoScroller().Run(first, new Rectangle(0, 0, 8, 200), scroller.Send, () => new Bitmap(8, 200),
                (frame, shift, uncertain) => total += shift, () => false, ms => Task.FromResult(0), scroller.ReadPosition).GetAwaiter().GetResult();
              Assert.True(result.EverMoved && !result.Limit);
            }
            // The page scrolls 3000 minus 800 = 2200 page pixels, which at half a screen pixel
            // each makes 1100 screen pixels of shift.
            Assert.Equal(2200 / 2, total);
            session.Dispose();
            // Disposing the session must leave it marked Restored.
            Assert.True(session.Restored);
          });
        });
      } finally { TestHost.Stop(extension); }
    }
  }
}
