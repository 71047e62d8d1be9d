/*
 * Captures a scrolling screen area by stitching successive frames into one tall image, with
 * command-line switches for off-screen rendering, icon export and self-tests. Selection lets the
 * user pick a screen rectangle, either by clicking a detected block or by dragging. Matcher.Find
 * measures how far the content moved between two frames. Append or AppendRegion then adds only the
 * newly revealed rows. FullScreenComposer pastes a finished content strip back into the original
 * frame, keeping the fixed parts above and below it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Automation;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace ScrollShot {
 static class Program {
  [STAThread] static int Main(string[] args) {
   // A pid that fails to parse skips the watch but still exits with 0; this mode and the next two
   // run before DPI awareness and visual styles are set.
   if (args.Length==3 && args[0]=="--cursor-watch") { int pid; if (int.TryParse(args[1],out pid)) CapturePointer.Watch(pid,args[2]); return 0; }
   if (args.Length==2 && args[0]=="--cursor-probe") { InteractionTests.Probe(args[1]); return 0; }
   // Returns the self-test's exit code directly: 0 on PASS and 1 on FAIL.
   if(args.Length>0 && args[0]=="--self-test") return Matcher.SelfTest();
   // Called before any form exists so that screen bounds and captures use physical pixels rather
   // than scaled ones.
   Native.SetProcessDPIAware();
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   if(args.Length==1 && args[0]=="--interaction-test") return InteractionTests.Run();
   if(args.Length==2 && args[0]=="--export-icon") { Theme.WriteIcon(args[1]); return 0; }
    if(args.Length==2 && (args[0]=="--render-preview" || args[0].StartsWith("--render-tutorial-") || args[0]=="--render-countdown")) {
     int step=0;
     // 18 is the length of the "--render-tutorial-" prefix, so "--render-tutorial-3" gives step 3;
     // a non-numeric suffix leaves step at 0.
     if(args[0].StartsWith("--render-tutorial-")) int.TryParse(args[0].Substring(18),out step);
     Form f = args[0]=="--render-countdown" ? new CountdownForm(new Rectangle(0,0,1280,720)) : (args[0].StartsWith("--render-tutorial-") ? (Form)new TutorialForm(step) : new CaptureForm(false));
      using(f) {
       // The form is placed past the bottom-right corner of the virtual screen so it stays out of
       // view, and DoEvents lets it lay out and paint before DrawToBitmap runs.
       f.ShowInTaskbar=false; f.StartPosition=FormStartPosition.Manual; f.Location=new Point(SystemInformation.VirtualScreen.Right+100,SystemInformation.VirtualScreen.Bottom+100); f.Show(); Application.DoEvents();
       using(var a=new Bitmap(f.Width,f.Height)) { f.DrawToBitmap(a,new Rectangle(Point.Empty,f.Size)); a.Save(args[1],ImageFormat.Png); }
      f.Hide();
     }
     return 0;
    }
    Application.Run(new CaptureForm(true)); return 0; 
  }
 }
 sealed class Selection : Form {
  /// <summary>
  /// start and end are client coordinates, while RegionResult is in screen coordinates and is set
  /// only when the dialog closes with OK.
  /// </summary>
  Point start,end; bool dragging; List<BlockCandidate> blocks; BlockCandidate hovered,clicked; string prompt; public Rectangle RegionResult;
  /// <summary>
  /// Covers the whole virtual screen at 30% opacity, so client coordinates plus Left and Top give
  /// screen coordinates; Escape closes with Cancel.
  /// </summary>
  public Selection(string instruction, List<BlockCandidate> candidates) { blocks=candidates; prompt=instruction; FormBorderStyle=FormBorderStyle.None; Bounds=SystemInformation.VirtualScreen; StartPosition=FormStartPosition.Manual; TopMost=true; BackColor=Color.Black; Opacity=.30; Cursor=Cursors.Cross; DoubleBuffered=true; KeyPreview=true; KeyDown+=(s,e)=>{ if(e.KeyCode==Keys.Escape){DialogResult=DialogResult.Cancel;Close();} }; }
  /// <summary>
  /// Holding Shift sets clicked to null, so a short press can only produce a drag rectangle.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e){ if(e.Button!=MouseButtons.Left)return; start=end=e.Location; var p=new Point(e.X+Left,e.Y+Top); clicked=(ModifierKeys&Keys.Shift)==0 ? BlockDetector.At(blocks,p,Screen.FromPoint(p).Bounds) : null; dragging=true; Capture=true; }
  protected override void OnMouseMove(MouseEventArgs e){ if(dragging)end=e.Location; else { var p=new Point(e.X+Left,e.Y+Top); hovered=(ModifierKeys&Keys.Shift)==0 ? BlockDetector.At(blocks,p,Screen.FromPoint(p).Bounds) : null; } Invalidate(); }
  /// <summary>
  /// A release within 8 pixels of the press on both axes counts as a click, and the clicked block's
  /// bounds replace the tiny drag rectangle. Results narrower than 80 or shorter than 160 show a
  /// message and keep the overlay open.
  /// </summary>
  protected override void OnMouseUp(MouseEventArgs e){ if(!dragging||e.Button!=MouseButtons.Left)return; end=e.Location; dragging=false; Capture=false; var r=GetRect(); if(clicked!=null && Math.Abs(end.X-start.X)<8 && Math.Abs(end.Y-start.Y)<8) r=new Rectangle(clicked.Bounds.X-Left,clicked.Bounds.Y-Top,clicked.Bounds.Width,clicked.Bounds.Height); if(r.Width<80||r.Height<160){ MessageBox.Show("幅80・高さ160ピクセル以上になるように選んでください。"); Invalidate(); return; } RegionResult=new Rectangle(r.X+Left,r.Y+Top,r.Width,r.Height);DialogResult=DialogResult.OK;Close(); }
  Rectangle GetRect(){ return Rectangle.FromLTRB(Math.Min(start.X,end.X),Math.Min(start.Y,end.Y),Math.Max(start.X,end.X),Math.Max(start.Y,end.Y)); }
  /// <summary>
  /// While dragging, the drag rectangle is drawn; otherwise the hovered block's screen bounds are
  /// shifted into client coordinates.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){ base.OnPaint(e); var r=dragging?GetRect():(hovered==null?Rectangle.Empty:new Rectangle(hovered.Bounds.X-Left,hovered.Bounds.Y-Top,hovered.Bounds.Width,hovered.Bounds.Height)); if(!r.IsEmpty) using(var selectPen=new Pen(Color.Lime,4)) e.Graphics.DrawRectangle(selectPen,r); using(var guide=new Font("Yu Gothic UI",14)) e.Graphics.DrawString(prompt+"\n検出枠をクリック / ドラッグで自由選択 / Shiftで検出を無効 / Escで戻る" + (hovered==null?"":"\n検出："+hovered.Name),guide,Brushes.White,30,30); }
 }
 /// <summary>
 /// Valid defaults to false, so a bare new Match() means no usable alignment.
 /// </summary>
 sealed class Match { public int Shift; public double Error; public bool Valid, Ambiguous; }
 static class Matcher {
  /// <summary>
  /// Copies row by row because Stride can exceed Width*4; the result is packed so that pixel (x,y)
  /// starts at (y*Width+x)*4, in blue, green, red, alpha byte order.
  /// </summary>
  static byte[] Pixels(Bitmap b){ var r=new Rectangle(0,0,b.Width,b.Height); var d=b.LockBits(r,ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb); try { byte[] a=new byte[b.Width*b.Height*4]; for(int y=0;y<b.Height;y++) Marshal.Copy(d.Scan0+(y*d.Stride),a,y*b.Width*4,b.Width*4); return a; } finally{b.UnlockBits(d);} }
  /// <summary>
  /// Compares row y+shift of a (previous frame) with row y of b (next frame), so a low score means
  /// the content scrolled up by shift pixels; 255 means no usable evidence.
  /// </summary>
  static double Score(byte[] a, byte[] b, int w, int h, int shift, bool dense=false) {
   // For h=600: margin=15, low=15, high=585-shift.
   int margin=Math.Max(2,h/40), low=margin, high=h-margin-shift;
   // Overlaps thinner than h/12 rows (50 for h=600) are rejected outright.
   if(high-low<h/12) return 255;
   double total=0; int count=0;
   // The coarse pass samples 120 rows; the dense pass samples every row of the overlap.
   int n=dense ? high-low : 120;
   for(int i=0;i<n;i++){ int y=low+((high-low-1)*i)/(n-1);
    // 40 columns from x=3 to x=w-4 (3 to 316 for w=320), so the ±2-pixel neighbours read below
    // stay inside the row.
    for(int x=0;x<40;x++){ int xx=3+((w-7)*x)/39; int ai=((y+shift)*w+xx)*4, bi=(y*w+xx)*4;
     // Only samples with an edge of at least 14 in either image count, so flat areas cannot make a
     // wrong shift look good. Each difference is capped at 60, so a small changing patch cannot
     // outweigh the rest.
     int dy=Math.Max(Math.Abs(a[ai]-a[ai-8])+Math.Abs(a[ai]-a[ai+8]), Math.Abs(b[bi]-b[bi-8])+Math.Abs(b[bi]-b[bi+8])); dy=Math.Max(dy,Math.Max(Math.Abs(a[ai]-a[ai-w*4])+Math.Abs(a[ai]-a[ai+w*4]),Math.Abs(b[bi]-b[bi-w*4])+Math.Abs(b[bi]-b[bi+w*4]))); if(dy<14) continue; double d=(Math.Abs(a[ai]-b[bi])+Math.Abs(a[ai+1]-b[bi+1])+Math.Abs(a[ai+2]-b[bi+2]))/3.0; total+=Math.Min(60,d); count++; }
   }
   // Fewer than 25 textured samples, as with a uniform image, gives 255.
   return count>=25 ? total/count : 255;
  }
  /// <summary>
  /// Samples every third pixel on both axes and counts the frames as equal only if at most 0.1% of
  /// samples differ by more than 24 and the mean difference is below 0.25.
  /// </summary>
  public static bool Same(Bitmap a,Bitmap b,Rectangle area){ if(a.Size!=b.Size) return false; using(var xa=a.Clone(area,PixelFormat.Format32bppArgb))using(var xb=b.Clone(area,PixelFormat.Format32bppArgb)){ var pa=Pixels(xa); var pb=Pixels(xb); int diff=0,count=0; double total=0; for(int y=0;y<area.Height;y+=3)for(int x=0;x<area.Width;x+=3){int i=(y*area.Width+x)*4; int d=Math.Abs(pa[i]-pb[i])+Math.Abs(pa[i+1]-pb[i+1])+Math.Abs(pa[i+2]-pb[i+2]); if(d>24)diff++; total+=d/3.0; count++; } return count>0 && diff<=count*0.001 && total/count<0.25; } }
  /// <summary>
  /// Shifts up to h*5/6 are tried (500 for h=600). unmoved is the zero-shift score used as a
  /// baseline, and an identical pair returns a valid shift of 0. Every coarse score is kept in all
  /// for the runner-up test.
  /// </summary>
  public static Match Find(Bitmap prev,Bitmap next){ if(prev.Size!=next.Size) return new Match(); int w=prev.Width,h=prev.Height,max=h*5/6; var pa=Pixels(prev); var pb=Pixels(next); double unmoved=Score(pa,pb,w,h,0); if(Same(prev,next,new Rectangle(Point.Empty,prev.Size))) return new Match{Valid=true,Shift=0,Error=0}; double best=255; int shift=0; double[] all=new double[max+1]; for(int i=1;i<=max;i++){ double m=Score(pa,pb,w,h,i); all[i]=m; if(m<best){best=m;shift=i;} }
  // 粗探索の最良位置の前後±4pxを密に走査する。
  int coarse=shift;
  // Reset so that only dense scores compete in the refinement; coarse and dense scores are not on
  // the same sample set.
  best=255;
  for(int i=Math.Max(1,coarse-4);i<=Math.Min(max,coarse+4);i++){ double m=Score(pa,pb,w,h,i,true); if(m<best){best=m;shift=i;} }
  // The runner-up ignores shifts within max(10,h/40) of the winner (15 for h=600), so neighbours
  // of the true peak do not count as rivals.
  double second=255; for(int i=1;i<=max;i++) if(Math.Abs(i-shift)>Math.Max(10,h/40)) second=Math.Min(second,all[i]);
  // Example: best=4 needs unmoved above 5 and second above 5.2. Ambiguous marks a near-perfect
  // match with a close rival, as in repeating patterns.
  bool ok=best<12 && unmoved>best+1 && second>best+Math.Max(1.2,best*0.25); return new Match{Valid=ok,Shift=shift,Error=best,Ambiguous=!ok && best<3 && second<=best+1.2}; }
  /// <summary>
  /// Both frames are cropped to the moving area, so the shift applies only to that region.
  /// </summary>
  public static Match Find(Bitmap prev,Bitmap next,Rectangle moving){ using(var a=prev.Clone(moving,PixelFormat.Format32bppArgb))using(var b=next.Clone(moving,PixelFormat.Format32bppArgb)) return Find(a,b); }
  /// <summary>
  /// oldBottom is where the moving area's bottom lies in the stitched image. Rows below it, such as
  /// a fixed footer, are pushed down by shift. The frame's last shift rows of the moving area fill
  /// the gap, and columns beside it stay white. Example: bottom 480, totalShift 0, shift 117 puts
  /// the footer at 597.
  /// </summary>
  public static Bitmap AppendRegion(Bitmap image,Bitmap frame,Rectangle moving,int shift,int totalShift){ long tall=(long)image.Height+shift; if(tall>30000 || tall*image.Width*4>256L*1024*1024) throw new InvalidOperationException("画像サイズの上限に達しました。ここまでを保存し、続きは別の撮影にしてください。"); int oldBottom=moving.Bottom+totalShift; var b=new Bitmap(image.Width,(int)tall,PixelFormat.Format32bppArgb); using(var g=Graphics.FromImage(b)){g.Clear(Color.White);g.DrawImage(image,new Rectangle(0,0,image.Width,oldBottom),new Rectangle(0,0,image.Width,oldBottom),GraphicsUnit.Pixel); if(oldBottom<image.Height) g.DrawImage(image,new Rectangle(0,oldBottom+shift,image.Width,image.Height-oldBottom),new Rectangle(0,oldBottom,image.Width,image.Height-oldBottom),GraphicsUnit.Pixel); g.DrawImage(frame,new Rectangle(moving.X,oldBottom,moving.Width,shift),new Rectangle(moving.X,moving.Bottom-shift,moving.Width,shift),GraphicsUnit.Pixel); } return b; }
  /// <summary>
  /// Full-width variant: the last shift rows of the frame go under the existing image. Both
  /// variants stop at 30000 rows or 256 MiB of pixels.
  /// </summary>
  public static Bitmap Append(Bitmap image,Bitmap frame,int shift){ long tall=(long)image.Height+shift; if(tall>30000 || tall*image.Width*4>256L*1024*1024) throw new InvalidOperationException("画像サイズの上限に達しました。ここまでを保存し、続きは別の撮影にしてください。"); Bitmap b=new Bitmap(image.Width,(int)tall,PixelFormat.Format32bppArgb); using(var g=Graphics.FromImage(b)){g.DrawImageUnscaled(image,0,0);g.DrawImage(frame,new Rectangle(0,image.Height,frame.Width,shift),new Rectangle(0,frame.Height-shift,frame.Width,shift),GraphicsUnit.Pixel);} return b; }
  static Bitmap Frame(Bitmap source,int y,int h){ return source.Clone(new Rectangle(0,y,source.Width,h),PixelFormat.Format32bppArgb); }
  public static int SelfTest(){ try {
   // The fixed seed makes the random rectangles, and so every expected shift, reproducible.
   using(var b=new Bitmap(320,2200,PixelFormat.Format32bppArgb)){ var r=new Random(193); using(var g=Graphics.FromImage(b)){ g.Clear(Color.White); for(int i=0;i<650;i++) using(var brush=new SolidBrush(Color.FromArgb(r.Next(256),r.Next(256),r.Next(256)))) g.FillRectangle(brush,r.Next(310),r.Next(2190),r.Next(10,80),r.Next(3,30)); }
    // Frames start at rows 0, 173 and 374, so the shifts must be 173 and 201, and the stitch must
    // equal rows 0 to 973 byte for byte. A uniform magenta frame has no edges, scores 255 and must
    // fail.
    using(var p=Frame(b,0,600))using(var q=Frame(b,173,600))using(var s2=Frame(b,374,600)){ var m=Find(p,q); var m2=Find(q,s2); var same=Find(p,p); if(!m.Valid||m.Shift!=173||!m2.Valid||m2.Shift!=201||!same.Valid||same.Shift!=0) throw new Exception("alignment failed"); using(var a=Append(p,q,m.Shift))using(var c=Append(a,s2,m2.Shift))using(var expected=Frame(b,0,974)){ var pa=Pixels(c); var pb=Pixels(expected); if(pa.Length!=pb.Length) throw new Exception("height failed"); for(int i=0;i<pb.Length;i++) if(pa[i]!=pb[i]) throw new Exception("pixel mismatch"); } using(var unrelated=new Bitmap(320,600,PixelFormat.Format32bppArgb)){ using(var ug=Graphics.FromImage(unrelated))ug.Clear(Color.Magenta); if(Find(p,unrelated).Valid) throw new Exception("unrelated accepted"); } }
    // The red square models content that changes between frames; the capped per-sample difference
    // must still let shift 173 win.
    using(var p=Frame(b,0,600))using(var next=Frame(b,173,600)){ using(var marker=Graphics.FromImage(next)) marker.FillRectangle(Brushes.Red,150,200,25,25); var patched=Find(p,next); if(!patched.Valid||patched.Shift!=173)throw new Exception("dynamic patch failed"); }
    // second is ambiguous shifted by 13 with a 40-row period, so shifts 13, 53, 93 and so on match
    // equally, and the runner-up rule must reject it.
    using(var ambiguous=new Bitmap(320,600,PixelFormat.Format32bppArgb))using(var second=new Bitmap(320,600,PixelFormat.Format32bppArgb)){ for(int y=0;y<600;y++)for(int x=0;x<320;x++){ ambiguous.SetPixel(x,y,Color.FromArgb((y%40)*6,(x%30)*8,80)); second.SetPixel(x,y,Color.FromArgb(((y+13)%40)*6,(x%30)*8,80)); } if(Find(ambiguous,second).Valid) throw new Exception("ambiguous accepted"); } }
   // Stripes every 17 rows scroll inside a 140x400 area at y=80 of a frame whose header and footer
   // stay fixed.
   using(var doc=new Bitmap(140,1500,PixelFormat.Format32bppArgb)){ var r=new Random(72); using(var g=Graphics.FromImage(doc)){g.Clear(Color.White);for(int y=0;y<1500;y+=17)using(var brush=new SolidBrush(Color.FromArgb(r.Next(200),r.Next(200),r.Next(200))))g.FillRectangle(brush,8,y,r.Next(30,125),9);} var moving=new Rectangle(0,80,140,400);
    // The second step is only 7 pixels, and comparing a frame with itself must give a valid shift
    // of 0, which marks the end of the scroll.
    using(var a=PanelFrame(doc,0,moving))using(var mid=PanelFrame(doc,117,moving))using(var b2=PanelFrame(doc,124,moving)){ var m1=Find(a,mid,moving); var m2=Find(mid,b2,moving); if(!m1.Valid||m1.Shift!=117||!m2.Valid||m2.Shift!=7) throw new Exception("sidebar / small final shift failed"); if(!Find(b2,b2,moving).Valid || Find(b2,b2,moving).Shift!=0) throw new Exception("bottom detection failed");
     // The column must match document rows 0 to 523 (124+400). At x=200: navy stays at y=100,
     // y=500 is the white gap AppendRegion leaves, and the green footer moved 124 rows down covers
     // y=640.
     using(var partial=AppendRegion(a,mid,moving,117,0))using(var joined=AppendRegion(partial,b2,moving,7,117)){ for(int y0=0;y0<524;y0++)for(int x0=0;x0<140;x0++)if(joined.GetPixel(x0,80+y0)!=doc.GetPixel(x0,y0)) throw new Exception("sidebar stitch mismatch"); if(joined.GetPixel(200,100)!=Color.FromArgb(Color.Navy.ToArgb())||joined.GetPixel(200,500)!=Color.FromArgb(Color.White.ToArgb())||joined.GetPixel(200,640)!=Color.FromArgb(Color.Green.ToArgb())) throw new Exception("fixed surroundings repeated"); } } }
  // The following self-tests signal failure by throwing, which the catch turns into exit code 1.
  AutoScroller.SelfTest();
  FullScreenComposer.SelfTest();
  Settings.SelfTest();
  ShortcutManager.SelfTest();
  ModernButton.SelfTest();
  CaptureForm.LayoutSelfTest();
  BlockDetector.SelfTest();
  PositionScroller.SelfTest();
  Console.WriteLine("PASS: full-screen composition, fixed-screen pixel preservation, aligned scroll column, single PNG round-trip, stitching pixels, forward-only scrolling with zero reverse inputs, intermediate coverage, changing speed, redraw delays, bottom detection."); return 0; } catch(Exception ex){Console.Error.WriteLine("FAIL: "+ex.Message);return 1;} }
  /// <summary>
  /// Builds a 700x560 frame with a red header (rows 0 to 79), a green footer (rows 480 to 559) and
  /// a navy body, and draws the document slice starting at offset into the moving rectangle.
  /// </summary>
  static Bitmap PanelFrame(Bitmap document,int offset,Rectangle moving){var f=new Bitmap(700,560,PixelFormat.Format32bppArgb);using(var g=Graphics.FromImage(f)){g.Clear(Color.Navy);g.FillRectangle(Brushes.Red,0,0,700,80);g.FillRectangle(Brushes.Green,0,480,700,80);g.DrawImage(document,moving,new Rectangle(0,offset,moving.Width,moving.Height),GraphicsUnit.Pixel);}return f;}
 }
 sealed class ScrollResult { public bool Cancelled,Limit,EverMoved; public int Splits,LargestAdvance; }
 // 全画面は原本の固定部に、スクロール部分のコンテンツ1帯を貼って作る。
 static class FullScreenComposer {
  // 戻り値は合成画像。原本は変更しない。
  public static Bitmap Compose(Bitmap original,Bitmap content,Rectangle moving) {
   // moving must lie inside the original, and content must be exactly as wide and at least as tall
   // as moving.
   if(!new Rectangle(Point.Empty,original.Size).Contains(moving) || content.Width!=moving.Width || content.Height<moving.Height) throw new ArgumentException("撮影範囲とスクロール部分が一致しません。");
   // 固定部 : コンテンツより上の原本と、コンテンツより下の原本
   long height=(long)original.Height+content.Height-moving.Height;
   // Example: a 500-row original, 900-row content and 300-row moving area give 1100 rows.
   if(height>30000 || height*original.Width*4>256L*1024*1024) throw new InvalidOperationException("1枚の画像サイズの上限に達しました。ここまでを保存してください。");
   var result=new Bitmap(original.Width,(int)height,PixelFormat.Format32bppArgb);
   using(var g=Graphics.FromImage(result)) {
    // The grey shows wherever the taller canvas is covered by neither the original nor the pasted
    // parts, for example beside the column below the original's height.
    g.Clear(Color.FromArgb(238,238,238));
    g.DrawImageUnscaled(original,0,0);
    // Content is drawn over the original's moving area and extends below it, covering whatever the
    // original had there.
    g.DrawImageUnscaled(content,moving.Left,moving.Top);
    // The original's rows below the moving area, only within its columns, are redrawn just under
    // the content; in the test the 130 footer rows land at y=970.
    int bottom=original.Height-moving.Bottom;
    if(bottom>0) g.DrawImage(original,new Rectangle(moving.Left,moving.Top+content.Height,moving.Width,bottom),new Rectangle(moving.Left,moving.Bottom,moving.Width,bottom),GraphicsUnit.Pixel);
   }
   return result;
  }
  // 固定部が原本と画素まで一致すること、直下の固定部が重複しないこと、
  // PNGへ保存して読み戻しても合成が変わらないことを確かめる。
  public static void SelfTest() {
   var moving=new Rectangle(30,70,120,300);
   using(var document=new Bitmap(700,500,PixelFormat.Format32bppArgb))
   using(var content=new Bitmap(120,900,PixelFormat.Format32bppArgb)) {
    // Red header above y=70, and a green block directly under the column that must reappear below
    // the content.
    using(var g=Graphics.FromImage(document)) { g.Clear(Color.Navy); g.FillRectangle(Brushes.Green,30,370,120,130); g.FillRectangle(Brushes.Red,0,0,700,70); }
    // Each content row gets its own colour, so a misplaced row shows up in the column check.
    for(int y=0;y<900;y++) using(var g=Graphics.FromImage(content)) using(var brush=new SolidBrush(Color.FromArgb(y%256,y*3%256,y*7%256))) g.FillRectangle(brush,0,y,120,1);
    using(var result=Compose(document,content,moving)) {
     if(result.Size!=new Size(700,500+900-300)) throw new Exception("full-screen dimensions");
     // Every pixel outside the column, or above its top, must match the original unchanged.
     for(int y=0;y<document.Height;y++) for(int x=0;x<document.Width;x++) if((x<moving.Left || x>=moving.Right || y<moving.Top) && result.GetPixel(x,y)!=document.GetPixel(x,y)) throw new Exception("fixed screen changed");
     for(int y=0;y<content.Height;y++) for(int x=0;x<content.Width;x++) if(result.GetPixel(x+moving.X,y+moving.Y)!=content.GetPixel(x,y)) throw new Exception("scroll column mismatch");
     // (60,1000) lies in the moved footer and must be green; (200,900) is beside the column past
     // the original's height and must be the grey background.
     if(result.GetPixel(60,1000)!=Color.FromArgb(Color.Green.ToArgb()) || result.GetPixel(200,900)!=Color.FromArgb(238,238,238)) throw new Exception("footer or background duplication");
     // 単一PNGから読み戻した画素を直接検証する。
     using(var memory=new MemoryStream()) {
      result.Save(memory,ImageFormat.Png);
      // Rewinds the stream so the Bitmap constructor reads the PNG from its start.
      memory.Position=0;
      using(var png=new Bitmap(memory)){ if(png.Size!=result.Size || png.GetPixel(60,800)!=result.GetPixel(60,800) || png.GetPixel(200,100)!=document.GetPixel(200,100)) throw new Exception("single PNG save changed composition"); }
     }
    }
   }
  }
 }
}
