/*
 * Runs the capture pipeline against real WinForms windows on the screen. Each test builds a form
 * through TestHost.Ui, then drives BlockDetector, PositionScroller, AutoScroller and Matcher
 * against it in the async body. Frames come from Grab, which copies the live screen, so each form
 * must be shown and painted before the first frame is taken. Two tests scroll a panel that reports
 * a scroll position. The third scrolls a window that only answers wheel input, so AutoScroller has
 * to measure each shift by matching frames.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ScrollShot.Tests {
  public class CaptureTests {
    // The interaction test's first part: the scrolling panel is detected, and a scroller made at the
    // nested horizontal carousel moves the panel by position alone.
    [Fact]
    public void PositionScrollingPassesTheCarouselWithoutWheelOrPointer() {
      // Declared outside the builder so the async body can reach the controls the builder made.
      Panel panel = null, carousel = null;
      TestHost.Ui(() => {
        var form = new Form { Width = 600, Height = 500, StartPosition = FormStartPosition.Manual, Location = new Point(40, 40) };
        panel = new Panel { Bounds = new Rectangle(20, 20, 220, 350), AutoScroll = true };
        panel.Controls.Add(new Label { Bounds = new Rectangle(0, 0, 160, 1000), Text = "body" });
        // A minimum width of 1200 in a 180-wide panel gives the carousel a horizontal range, so if
        // the scroller moved the carousel instead of the outer panel, HorizontalScroll would leave
        // zero.
        carousel = new Panel { Bounds = new Rectangle(10, 130, 180, 120), AutoScroll = true, AutoScrollMinSize = new Size(1200, 0) };
        carousel.Controls.Add(new Label { Bounds = new Rectangle(0, 0, 1100, 50), Text = "carousel" });
        panel.Controls.Add(carousel); carousel.BringToFront(); form.Controls.Add(panel);
        return form;
      }, async form => {
        var blocks = await BlockDetector.Detect(form.Handle);
        // Panel point (50,170) lies inside the carousel's bounds (x 10..190, y 130..250), so the
        // detector has to return the enclosing scrolling block and not the carousel.
        var point = panel.PointToScreen(new Point(50, 170));
        var block = BlockDetector.At(blocks, point, new Rectangle(form.Location, form.Size));
        Assert.NotNull(block);
        Assert.True(block.Bounds.Contains(point));
        int wheel = 0;
        // Counts wheel messages that reach either panel; the scroller must move by position alone,
        // so the count has to stay at zero.
        panel.MouseWheel += delegate { wheel++; }; carousel.MouseWheel += delegate { wheel++; };
        var scroller = await PositionScroller.Create(point, new Rectangle(panel.PointToScreen(Point.Empty), panel.Size));
        var pointer = Cursor.Position;
        // By the asserts below, each -120 step moves the panel 120 pixels: two steps give 240, and
        // ReadPosition must report that same value.
        await scroller.Send(-120); await scroller.Send(-120);
        Assert.Equal(240, panel.VerticalScroll.Value);
        Assert.Equal(240, await scroller.ReadPosition());
        Assert.Equal(0, carousel.HorizontalScroll.Value);
        Assert.Equal(0, wheel);
        Assert.Equal(pointer, Cursor.Position);
      });
    }

    // Frames from the screen, as CaptureForm.Grab takes them.
    static Func<Bitmap> Grab(Rectangle screen) {
      // Each call copies the screen rectangle into a new bitmap that the caller owns.
      return () => {
        var bitmap = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
        return bitmap;
      };
    }

    /// <summary>
    /// Each row's colour comes from y mod 251, so any 251 consecutive rows differ; for example, row
    /// 300 is (49, 92, 135).
    /// </summary>
    static Bitmap Rows(int width, int height) {
      var doc = new Bitmap(width, height, PixelFormat.Format32bppArgb);
      using (var g = Graphics.FromImage(doc))
        for (int y = 0; y < height; y++)
          using (var brush = new SolidBrush(Color.FromArgb(y % 251, y * 7 % 251, y * 13 % 251))) g.FillRectangle(brush, 0, y, width, 1);
      return doc;
    }

    // The capture as CaptureForm joins it, behind the pointer step: frames from the screen, the
    // panel's PositionScroller, AutoScroller's position path and Matcher.Append. The strip must be
    // the panel's whole content, row for row.
    [Fact]
    public void CaptureOfAScrollingPanelStitchesItsWholeContent() {
      Panel panel = null; var doc = Rows(160, 1500);
      TestHost.Ui(() => {
        var form = new Form { Width = 400, Height = 520, StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), FormBorderStyle = FormBorderStyle.None };
        panel = new Panel { Bounds = new Rectangle(10, 10, 200, 400), AutoScroll = true };
        panel.Controls.Add(new PictureBox { Bounds = new Rectangle(0, 0, 160, 1500), Image = doc });
        form.Controls.Add(panel);
        return form;
      }, async form => {
        var screen = panel.RectangleToScreen(panel.ClientRectangle);
        // Keeps only the picture's 160-pixel column, which leaves out the panel's vertical
        // scrollbar on the right.
        var area = new Rectangle(0, 0, 160, screen.Height);
        var grab = Grab(screen);
        // Gives the form time to appear and paint before the first frame is grabbed.
        await Task.Delay(300);
        var scroller = await PositionScroller.Create(new Point(screen.X + 20, screen.Y + 200), screen);
        var first = grab();
        var combined = first.Clone(area, PixelFormat.Format32bppArgb);
        // The delay callback pumps messages so the panel repaints between steps, and ReadPosition
        // is passed in so that each shift comes from the scroll position.
        var result = await new AutoScroller().Run(first, area, scroller.Send, grab, (frame, shift, uncertain) => {
          Assert.False(uncertain);
          // Matcher.Append returns a new bitmap, so the old strip is disposed and replaced and
          // only one strip is held at a time.
          using (var moving = frame.Clone(area, PixelFormat.Format32bppArgb)) { var appended = Matcher.Append(combined, moving, shift); combined.Dispose(); combined = appended; }
        }, () => false, async ms => { await Task.Delay(ms); Application.DoEvents(); }, scroller.ReadPosition);
        Assert.True(result.EverMoved && !result.Limit && !result.Cancelled);
        // 1500 is the PictureBox height, so the strip must hold the whole content with no gap or
        // overlap, checked row by row at column 10.
        Assert.Equal(1500, combined.Height);
        for (int y = 0; y < 1500; y++) Assert.Equal(doc.GetPixel(10, y).ToArgb(), combined.GetPixel(10, y).ToArgb());
      });
    }

    // Without a scroll position the scroller posts wheel input to the window under the point, and
    // AutoScroller measures the movement by frame matching.
    [Fact]
    public void WheelFallbackIsMeasuredByFrameMatching() {
      var doc = new Bitmap(160, 1400, PixelFormat.Format32bppArgb);
      var random = new Random(5);
      // A fixed seed of 5 gives the same bars on every run; a bar every 13 rows with a random
      // width gives the frames enough detail to match.
      using (var g = Graphics.FromImage(doc)) { g.Clear(Color.White); for (int y = 0; y < 1400; y += 13) using (var b = new SolidBrush(Color.FromArgb(random.Next(200), random.Next(200), random.Next(200)))) g.FillRectangle(b, 4, y, random.Next(40, 150), 6); }
      int offset = 0;
      TestHost.Ui(() => {
        var form = new Form { Width = 160, Height = 300, StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), FormBorderStyle = FormBorderStyle.None };
        // A window that scrolls itself on the wheel, with no scroll position to report.
        form.Paint += (s, e) => e.Graphics.DrawImage(doc, new Rectangle(0, 0, 160, 300), new Rectangle(0, offset, 160, 300), GraphicsUnit.Pixel);
        // One notch (delta -120) moves the offset 40 pixels down, and the offset is clamped to
        // 0..1100, where 1100 is 1400 minus the 300 visible rows.
        form.MouseWheel += (s, e) => { offset = Math.Max(0, Math.Min(1100, offset - e.Delta / 120 * 40)); form.Invalidate(); };
        return form;
      }, async form => {
        var screen = form.RectangleToScreen(form.ClientRectangle);
        var grab = Grab(screen);
        await Task.Delay(300);
        var scroller = await PositionScroller.Create(new Point(screen.X + 20, screen.Y + 150), screen);
        // A null position sends the scroller down its wheel path.
        Assert.Null(await scroller.ReadPosition());
        int total = 0;
        // No ReadPosition is passed, so each shift is measured by frame matching.
        var result = await new AutoScroller().Run(grab(), new Rectangle(Point.Empty, screen.Size), scroller.Send, grab, (frame, shift, uncertain) => { Assert.False(uncertain); total += shift; },
          () => false, async ms => { await Task.Delay(ms); Application.DoEvents(); });
        Assert.True(result.EverMoved);
        Assert.Equal(1100, offset);
        // Twenty-seven notches reach 1080 and the next is clamped at 1100, a 20-pixel step; the
        // matched shifts must add up exactly to the final offset.
        Assert.Equal(1100, total);
      });
    }
  }
}
