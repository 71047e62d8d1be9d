using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ScrollShot {
 // user32 calls of the window: DPI awareness and the start / stop hotkeys.
 static class Native {
  [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
  [DllImport("user32.dll",SetLastError=true)] public static extern bool RegisterHotKey(IntPtr hWnd,int id,uint fsModifiers,uint vk);
  [DllImport("user32.dll",SetLastError=true)] public static extern bool UnregisterHotKey(IntPtr hWnd,int id);
 }
 // user32 calls of the capture: window geometry for block detection, the pointer and the wheel fallback.
 static class CaptureNative {
  [StructLayout(LayoutKind.Sequential)] public struct Rect { public int Left,Top,Right,Bottom; public Rectangle Bounds=>Rectangle.FromLTRB(Left,Top,Right,Bottom); }
  public delegate bool EnumWindowsProc(IntPtr window,IntPtr parameter);
  [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd,out Rect rect);
  [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr hWnd,out Rect rect);
  [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr hWnd,ref Point point);
  [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
  [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr parent,EnumWindowsProc callback,IntPtr parameter);
  [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(Point point);
  [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd,uint message,IntPtr wParam,IntPtr lParam);
  [DllImport("user32.dll",SetLastError=true)] public static extern bool SystemParametersInfo(uint action,uint param,IntPtr data,uint winIni);
  [DllImport("user32.dll",SetLastError=true)] public static extern IntPtr CreateCursor(IntPtr instance,int xHotSpot,int yHotSpot,int width,int height,byte[] andPlane,byte[] xorPlane);
  [DllImport("user32.dll",SetLastError=true)] public static extern bool SetSystemCursor(IntPtr cursor,uint id);
  [DllImport("user32.dll")] public static extern bool DestroyCursor(IntPtr cursor);
  [DllImport("user32.dll")] public static extern IntPtr LoadCursor(IntPtr instance,IntPtr name);
  [DllImport("user32.dll")] public static extern bool DrawIconEx(IntPtr hdc,int x,int y,IntPtr icon,int width,int height,uint step,IntPtr brush,uint flags);
 }
}
