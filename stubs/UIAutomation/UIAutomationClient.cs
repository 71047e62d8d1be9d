// Stand-in for Windows' UIAutomationClient.dll: Mono has no UI Automation. It answers from the
// Windows Forms controls of the calling process only (windows of other processes have no elements
// here), with just the members that ScrollShot names. Built beside ScrollShot.exe on a non-Windows build.
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation {
  public sealed class AutomationElement {
    readonly Control control;
    AutomationElement(Control control) { this.control = control; }
    internal static AutomationElement Of(Control control) { return control == null ? null : new AutomationElement(control); }
    // Controls belong to their UI thread, so every read and change runs there.
    internal static T OnUi<T>(Control control, Func<T> read) { return control.InvokeRequired ? (T)control.Invoke(read) : read(); }

    public static AutomationElement FromHandle(IntPtr hwnd) {
      var control = Control.FromHandle(hwnd) ?? Control.FromChildHandle(hwnd);
      if (control == null) throw new ArgumentException("No element for this window handle.");
      return Of(control);
    }
    /// <summary>The deepest visible control under the screen point among the open forms, or null.</summary>
    public static AutomationElement FromPoint(Point pt) {
      var point = new System.Drawing.Point((int)pt.X, (int)pt.Y);
      var forms = new Form[Application.OpenForms.Count];
      ((System.Collections.ICollection)Application.OpenForms).CopyTo(forms, 0);
      foreach (var form in forms) {
        var found = OnUi(form, () => {
          if (!form.Visible || !form.Bounds.Contains(point)) return null;
          Control current = form;
          for (var child = Child(current, point); child != null; child = Child(current, point)) current = child;
          return current;
        });
        if (found != null) return Of(found);
      }
      return null;
    }
    static Control Child(Control parent, System.Drawing.Point screen) {
      foreach (Control child in parent.Controls)
        if (child.Visible && parent.RectangleToScreen(child.Bounds).Contains(screen)) return child;
      return null;
    }

    public AutomationElementInformation Current { get { return new AutomationElementInformation(control); } }
    public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
      var scrollable = control as ScrollableControl;
      patternObject = pattern == ScrollPattern.Pattern && scrollable != null && OnUi(control, () => scrollable.AutoScroll) ? new ScrollPattern(scrollable)
        : pattern == ValuePattern.Pattern && IsDocument(control) ? (object)new ValuePattern(control) : null;
      return patternObject != null;
    }
    internal static bool IsDocument(Control control) { return OnUi(control, () => control.AccessibleRole == AccessibleRole.Document); }
    internal Control Control { get { return control; } }

    public static bool operator ==(AutomationElement left, AutomationElement right) {
      if (ReferenceEquals(left, right)) return true;
      if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return false;
      return left.control == right.control;
    }
    public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }
    public override bool Equals(object obj) { return this == obj as AutomationElement; }
    public override int GetHashCode() { return control.GetHashCode(); }

    public struct AutomationElementInformation {
      readonly Control control;
      internal AutomationElementInformation(Control control) { this.control = control; }
      public bool IsOffscreen { get { var c = control; return OnUi(c, () => !c.Visible); } }
      public Rect BoundingRectangle {
        get {
          var c = control;
          var r = OnUi(c, () => c.Parent == null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds));
          return new Rect(r.X, r.Y, r.Width, r.Height);
        }
      }
      /// <summary>A form is a Window, a control with the Document role a Document and a scrolling
      /// control a Pane; other controls have no type here.</summary>
      public ControlType ControlType {
        get {
          var c = control;
          return c is Form ? ControlType.Window : IsDocument(c) ? ControlType.Document
            : c is ScrollableControl && OnUi(c, () => ((ScrollableControl)c).AutoScroll) ? ControlType.Pane : null;
        }
      }
    }
  }

  /// <summary>The control view and the raw view are the same tree of controls here.</summary>
  public sealed class TreeWalker {
    public static readonly TreeWalker ControlViewWalker = new TreeWalker(), RawViewWalker = new TreeWalker();
    public AutomationElement GetParent(AutomationElement element) {
      var c = element.Control; return AutomationElement.Of(AutomationElement.OnUi(c, () => c.Parent));
    }
    public AutomationElement GetFirstChild(AutomationElement element) {
      var c = element.Control; return AutomationElement.Of(AutomationElement.OnUi(c, () => c.Controls.Count > 0 ? c.Controls[0] : null));
    }
    public AutomationElement GetNextSibling(AutomationElement element) {
      var c = element.Control;
      return AutomationElement.Of(AutomationElement.OnUi(c, () => {
        if (c.Parent == null) return null;
        var index = c.Parent.Controls.IndexOf(c);
        return index + 1 < c.Parent.Controls.Count ? c.Parent.Controls[index + 1] : null;
      }));
    }
  }

  /// <summary>The scroll position of a control with AutoScroll, in percent of its scrollable range.</summary>
  public class ScrollPattern {
    public static readonly AutomationPattern Pattern = new AutomationPattern("ScrollPatternIdentifiers.Pattern");
    public const double NoScroll = -1;
    readonly ScrollableControl control;
    internal ScrollPattern(ScrollableControl control) { this.control = control; }
    public ScrollPatternInformation Current { get { return new ScrollPatternInformation(control); } }
    public void SetScrollPercent(double horizontalPercent, double verticalPercent) {
      AutomationElement.OnUi(control, () => {
        var position = control.AutoScrollPosition;
        int x = -position.X, y = -position.Y;
        if (horizontalPercent != NoScroll) x = (int)Math.Round(horizontalPercent / 100 * (control.DisplayRectangle.Width - control.ClientSize.Width));
        if (verticalPercent != NoScroll) y = (int)Math.Round(verticalPercent / 100 * (control.DisplayRectangle.Height - control.ClientSize.Height));
        control.AutoScrollPosition = new System.Drawing.Point(x, y);
        return true;
      });
    }
    public struct ScrollPatternInformation {
      readonly ScrollableControl control;
      internal ScrollPatternInformation(ScrollableControl control) { this.control = control; }
      int Range { get { var c = control; return AutomationElement.OnUi(c, () => c.DisplayRectangle.Height - c.ClientSize.Height); } }
      public bool VerticallyScrollable { get { return Range > 0; } }
      public double VerticalScrollPercent {
        get { var c = control; var range = Range; return range <= 0 ? NoScroll : AutomationElement.OnUi(c, () => -c.AutoScrollPosition.Y) * 100.0 / range; }
      }
      public double VerticalViewSize {
        get { var c = control; return AutomationElement.OnUi(c, () => Math.Min(100, c.ClientSize.Height * 100.0 / c.DisplayRectangle.Height)); }
      }
    }
  }

  /// <summary>A document's value is its accessible value, where a browser reports the page's address.</summary>
  public class ValuePattern {
    public static readonly AutomationPattern Pattern = new AutomationPattern("ValuePatternIdentifiers.Pattern");
    readonly Control control;
    internal ValuePattern(Control control) { this.control = control; }
    public ValuePatternInformation Current { get { return new ValuePatternInformation(control); } }
    public struct ValuePatternInformation {
      readonly Control control;
      internal ValuePatternInformation(Control control) { this.control = control; }
      public string Value { get { var c = control; return AutomationElement.OnUi(c, () => c.AccessibilityObject.Value); } }
    }
  }
}
