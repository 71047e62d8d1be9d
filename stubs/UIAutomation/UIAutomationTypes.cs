// Stand-in for Windows' UIAutomationTypes.dll: Mono has no UI Automation. It holds only the
// identifiers that ScrollShot names. Built beside ScrollShot.exe on a non-Windows build.
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion("4.0.0.0")]
[assembly: InternalsVisibleTo("UIAutomationClient")]

namespace System.Windows.Automation {
  public class AutomationPattern {
    internal readonly string Name;
    internal AutomationPattern(string name) { Name = name; }
  }
  public class ControlType {
    internal readonly string Name;
    ControlType(string name) { Name = name; }
    public static readonly ControlType Window = new ControlType("Window"), Pane = new ControlType("Pane"),
      Group = new ControlType("Group"), Document = new ControlType("Document"), List = new ControlType("List"),
      Tree = new ControlType("Tree"), Table = new ControlType("Table"), DataGrid = new ControlType("DataGrid");
  }
}
