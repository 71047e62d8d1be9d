using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace ScrollShot {
 /// <summary>
 /// Moves the chosen part down. The scroll position is changed directly when UI Automation or the
 /// browser extension offers one, so no wheel event, pointer move or hover reaches the page; only
 /// without either is wheel input posted to the window under the point, and frame matching measures it.
 /// </summary>
 sealed class PositionScroller : IDisposable {
  ScrollPattern target; BrowserCaptureSession browser; Point point; int visible; int wheelRest;
  /// <summary>
  /// The first element from the point upward whose ScrollPattern scrolls vertically is the target, so
  /// a horizontal carousel under the point is passed, as is one that denies access to its pattern.
  /// UI Automation runs off the UI thread.
  /// </summary>
  public static Task<PositionScroller> Create(Point point,Rectangle area){
   return Task.Run(()=>{var scroller=new PositionScroller{point=point,visible=area.Height};
    try{var element=AutomationElement.FromPoint(new System.Windows.Point(point.X,point.Y));
     for(int depth=0;element!=null&&depth<64;depth++){object pattern;
      try{if(element.TryGetCurrentPattern(ScrollPattern.Pattern,out pattern)&&((ScrollPattern)pattern).Current.VerticallyScrollable){scroller.target=(ScrollPattern)pattern;break;}}catch{}
      element=TreeWalker.RawViewWalker.GetParent(element);}}
    catch{scroller.target=null;}
    return scroller;});
  }
  public static PositionScroller FromBrowser(BrowserCaptureSession session,int height){return new PositionScroller{browser=session,visible=height};}
  /// <summary>
  /// delta is negative, meaning down; with a target -delta is the move in screen pixels.
  /// </summary>
  public async Task Send(int delta){
   if(browser!=null){await browser.Scroll(-delta);return;}
   var pattern=target;
   if(pattern!=null){await Task.Run(()=>{var current=pattern.Current;pattern.SetScrollPercent(ScrollPattern.NoScroll,Percent(current.VerticalScrollPercent,current.VerticalViewSize,visible,-delta));});return;}
   // WM_MOUSEWHEEL takes whole notches of 120; smaller steps are kept until they add up to one.
   wheelRest+=delta;int notches=wheelRest/120;if(notches==0)return;wheelRest-=notches*120;
   CaptureNative.PostMessage(CaptureNative.WindowFromPoint(point),0x020A,(IntPtr)((notches*120)<<16),(IntPtr)((point.Y<<16)|(point.X&0xFFFF)));
  }
  /// <summary>
  /// The position in screen pixels, or null with the wheel fallback.
  /// </summary>
  public async Task<int?> ReadPosition(){
   if(browser!=null)return await browser.Position();
   var pattern=target;if(pattern==null)return null;
   return await Task.Run(()=>{var current=pattern.Current;return (int?)Position(current.VerticalScrollPercent,current.VerticalViewSize,visible);});
  }
  public void Dispose(){target=null;browser=null;}
  /// <summary>
  /// VerticalViewSize is the visible share of the content in percent, so the content is
  /// visible*100/viewSize pixels and the percent runs over the content less the visible height.
  /// Example: 350 visible at 35 % is 1000 of content, 650 of range, and 120 pixels are 18.46 %.
  /// </summary>
  static double Range(double viewSize,int visible){return viewSize<=0||viewSize>=100?0:visible*100.0/viewSize-visible;}
  static int Position(double percent,double viewSize,int visible){return (int)Math.Round(Math.Max(0,percent)/100*Range(viewSize,visible));}
  static double Percent(double percent,double viewSize,int visible,int pixels){double range=Range(viewSize,visible);if(range<=0)return Math.Max(0,percent);
   return Math.Max(0,Math.Min(range,Math.Max(0,percent)/100*range+pixels))*100/range;}
  public static void SelfTest(){
   if(Math.Abs(Percent(0,35,350,120)-120*100.0/650)>1e-9||Position(Percent(0,35,350,120),35,350)!=120) throw new Exception("scroll percent conversion failed");
   if(Position(Percent(Percent(0,35,350,120),35,350,120),35,350)!=240) throw new Exception("scroll steps do not add up");
   if(Percent(92,35,350,120)!=100||Percent(10,35,350,-500)!=0) throw new Exception("scroll percent not clamped");
   if(Position(ScrollPattern.NoScroll,100,350)!=0) throw new Exception("unscrollable position");
  }
 }
}
