/*
 * Finds on-screen rectangles inside a window that a capture could target, and picks one of them
 * for a screen point. Detect gathers visible child window client areas natively and runs a UI
 * Automation walk on the thread pool. The automation results are put first only if the walk
 * finishes within 1.5 seconds. Usable filters both sources by size and overlap, and At chooses
 * among the results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace ScrollShot {
  /// <summary>
  /// Bounds are in screen pixels. Scrollable is set only by the automation walk, and Name is a
  /// fixed display label.
  /// </summary>
  sealed class BlockCandidate {
    public Rectangle Bounds;
    public bool Scrollable;
    public string Name;
  }

  static class BlockDetector {
    public static async Task<List<BlockCandidate>> Detect(IntPtr window) {
      var native = new List<BlockCandidate>();
      Rectangle bounds;
      CaptureNative.Rect rect;
      // Without a handle or a window rectangle, an empty list is returned and no automation walk
      // starts.
      if (window == IntPtr.Zero || !CaptureNative.GetWindowRect(window, out rect)) return native;
      bounds = rect.Bounds;
      // Returning false from the callback stops the enumeration, so at most 250 native candidates
      // are collected.
      CaptureNative.EnumChildWindows(window, (child, parameter) => {
        CaptureNative.Rect childRect;
        var point = Point.Empty;
        // GetClientRect yields a size with origin 0,0, and ClientToScreen moves the zero point to
        // the client area's screen corner, so the candidate is the client area in screen
        // coordinates.
        if (CaptureNative.IsWindowVisible(child) &&
            CaptureNative.GetClientRect(child, out childRect) &&
            CaptureNative.ClientToScreen(child, ref point)) {
          var candidate = new Rectangle(point, childRect.Bounds.Size);
          if (Usable(candidate, bounds)) native.Add(new BlockCandidate { Bounds = candidate, Name = "アプリの領域" });
        }
        return native.Count < 250;
      }, IntPtr.Zero);
      var detection = Task.Run(() => DetectAutomation(window, bounds));
      // If the walk is still running after 1.5 seconds, its result is ignored and only native
      // candidates are returned.
      var completed = await Task.WhenAny(detection, Task.Delay(1500));
      // Automation blocks go in front, and At keeps the earlier block on exact ties, so they win
      // those ties.
      if (completed == detection) native.InsertRange(0, await detection);
      return native;
    }

    /// <summary>
    /// For example, in a 1000 by 800 window the area limit is 776000, so a 990 by 790 rectangle
    /// (782100) is rejected as the window itself.
    /// </summary>
    static bool Usable(Rectangle rect, Rectangle window) {
      return rect.Width >= 80 && rect.Height >= 160 &&
        (long)rect.Width * rect.Height < (long)window.Width * window.Height * 0.97 &&
        window.IntersectsWith(rect);
    }
    /// <summary>
    /// Any failure, including one creating the root element, ends the walk quietly and returns the
    /// blocks found so far.
    /// </summary>
    static List<BlockCandidate> DetectAutomation(IntPtr window, Rectangle bounds) {
      var blocks = new List<BlockCandidate>();
      try {
        var root = AutomationElement.FromHandle(window);
        var pending = new Queue<AutomationElement>();
        pending.Enqueue(root);
        var walker = TreeWalker.ControlViewWalker; var visited = 0;
        // Breadth-first search over at most 300 elements. An offscreen element is skipped together
        // with its whole subtree. An element that vanishes or denies access while it is read is
        // skipped, and the walk goes on with the rest.
        while (pending.Count > 0 && visited++ < 300) try {
          var item = pending.Dequeue(); var current = item.Current;
          if (current.IsOffscreen) continue;
          var r = current.BoundingRectangle;
          if (!r.IsEmpty && !double.IsInfinity(r.Width) && !double.IsInfinity(r.Height)) {
            // Edges are rounded inward so the rectangle stays inside the element. Left 10.4 and
            // right 200.6 become 11 and 200.
            var rect = Rectangle.FromLTRB((int)Math.Ceiling(r.Left), (int)Math.Ceiling(r.Top),
              (int)Math.Floor(r.Right), (int)Math.Floor(r.Bottom));
            object pattern;
            var scrollable = item.TryGetCurrentPattern(ScrollPattern.Pattern, out pattern) &&
              ((ScrollPattern)pattern).Current.VerticallyScrollable;
            var type = current.ControlType;
            // Container-like control types count as blocks even when they report no vertical
            // scrolling.
            var candidate = type == ControlType.Pane || type == ControlType.Group ||
              type == ControlType.Document || type == ControlType.List ||
              type == ControlType.Tree || type == ControlType.Table || type == ControlType.DataGrid;
            if ((scrollable || candidate) && Usable(rect, bounds)) {
              blocks.Add(new BlockCandidate { Bounds = rect, Scrollable = scrollable,
                Name = scrollable ? "スクロール領域" : "アプリのブロック" });
            }
          }
          var child = walker.GetFirstChild(item); var childCount = 0;
          // At most 80 children per element are queued, and the queue never grows past 300.
          while (child != null && childCount++ < 80 && pending.Count < 300) {
            pending.Enqueue(child); child = walker.GetNextSibling(child);
          }
        }
        catch {}
      }
      catch {}
      return blocks;
    }
    /// <summary>
    /// Only blocks that contain the point and lie wholly inside the screen count. A scrollable
    /// block beats any non-scrollable one, and otherwise the smaller area wins.
    /// </summary>
    public static BlockCandidate At(List<BlockCandidate> blocks, Point point, Rectangle screen) {
      BlockCandidate found = null;
      foreach (var block in blocks) {
        if (!block.Bounds.Contains(point) || !screen.Contains(block.Bounds)) continue;
        if (found == null || (block.Scrollable && !found.Scrollable) ||
            block.Scrollable == found.Scrollable &&
            (long)block.Bounds.Width * block.Bounds.Height < (long)found.Bounds.Width * found.Bounds.Height) found = block;
      }
      return found;
    }
    public static void SelfTest() {
      var screen = new Rectangle(-1920, 0, 1920, 1080);
      var scrollBlock = new Rectangle(-1850, 200, 300, 700);
      var blocks = new List<BlockCandidate> {
        new BlockCandidate { Bounds = scrollBlock, Scrollable = true },
        new BlockCandidate { Bounds = new Rectangle(-1840, 250, 150, 200) }
      };
      // Both blocks contain the point, and the larger one wins because it is scrollable.
      if (At(blocks, new Point(-1800, 300), screen) != blocks[0]) throw new Exception("scroll block priority failed");
      if (At(blocks, new Point(30, 30), screen) != null) throw new Exception("block outside monitor selected");
      // The top-left corner (-1919, 1) lies outside the body, so ParkingPoint returns it.
      if (scrollBlock.Contains(CapturePointer.ParkingPoint(screen, scrollBlock)))
        throw new Exception("pointer parked inside capture body");
    }
  }
}
