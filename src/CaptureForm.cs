/*
 * Builds the main window for a scrolling screen capture and runs each capture from region choice
 * to PNG save. The user picks a scrolling part inside one monitor. StartCapture registers stop
 * keys, checks the license or free quota, counts down and grabs the whole monitor. It then hands
 * scrolling, grabbing and frame commits to AutoScroller through callbacks, and CommitFrame grows
 * one strip bitmap. EndCapture is the single exit for every run: it releases helpers, restores the
 * cursor and recomposes the preview. The flags running, selecting, dialogOpen and busy are shared
 * by every handler and keep captures, selection and dialogs from overlapping.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScrollShot {
sealed class CaptureForm:Form {
/// <summary>
/// region is the bounds of the whole monitor and movingRegion is the chosen scrolling part, both in
/// screen coordinates. capturedMoving keeps MovingLocal as it was when the current image was taken.
/// </summary>
Rectangle region,movingRegion,capturedMoving;
/// <summary>
/// previous is the last full-monitor frame and is used as the comparison base. combined is the
/// growing strip built from the scrolling part only.
/// </summary>
Bitmap previous,combined;
/// <summary>
/// The first frame of a run; FullScreenComposer uses it as the still background around the strip.
/// </summary>
Bitmap initialScreen;
/// <summary>
/// The only bitmap shown in the preview and written by SaveImage, so the "scrolling part only"
/// choice also decides what gets saved.
/// </summary>
Bitmap displayImage;
/// <summary>
/// busy is true while StartCapture itself is inside a step that checks stopRequested. In that case
/// RequestStop only sets the flag, and the running code calls EndCapture.
/// </summary>
bool running,busy,stopRequested,saved;int frames;Point oldCursor;
CapturePointer pointerVisibility;
/// <summary>
/// Null on free runs and outside a run; EndCapture disposes both helpers.
/// </summary>
PositionScroller positionScroller;BrowserCaptureSession browserSession;string browserSummary="";
Button select=new Button(),start=new Button(),finish=new Button(),save=new Button();CheckBox movingOnly=new CheckBox(),normalizeBrowser=new CheckBox();int uncertainSeams;
/// <summary>
/// integrate turns on settings persistence, the start hotkey, the browser bridge, license checks
/// and update checks.
/// </summary>
Label status=new Label();PictureBox preview=new PictureBox();Settings preferences;bool integrate,selecting,dialogOpen;
ComboBox shortcut;Label shortcutHint;Label badge;ModernButton help,desktop;bool checkingUpdate;Button licenseButton;
/// <summary>
/// Events are attached after BuildInterface because it swaps select, start, finish and save for new
/// ModernButtons; handlers attached earlier would stay on the discarded buttons.
/// </summary>
public CaptureForm(bool enableIntegration=true){BuildInterface(enableIntegration);
select.Click+=SelectRegion;start.Click+=StartCapture;
finish.Click+=delegate{RequestStop();};save.Click+=SaveImage;
// Closing during a run is refused and turned into a stop request, so the user has to close again
// once the run has ended.
FormClosing+=(sender,e)=>{if(running){e.Cancel=true;RequestStop();return;}
if(combined!=null&&!saved&&MessageBox.Show("画像はまだ保存していません。保存せずに終了しますか？","未保存の画像",MessageBoxButtons.YesNo)!=DialogResult.Yes)e.Cancel=true;};
movingOnly.CheckedChanged+=delegate{
    // If recomposing fails, the checkbox is flipped back. That raises this handler again and
    // rebuilds the previous view.
    if(!running&&combined!=null){try{UpdateDisplay();}catch(Exception ex){MessageBox.Show(ex.Message);movingOnly.Checked=!movingOnly.Checked;}}};
// Hotkey id 10 is the start shortcut; ids 2 and 3 are the stop keys freed by Unregister.
FormClosed+=delegate{Unregister();Native.UnregisterHotKey(Handle,10);
if(integrate)BrowserBridge.Shared.Dispose();
if(previous!=null)previous.Dispose();preview.Image=null;if(combined!=null)combined.Dispose();if(initialScreen!=null)initialScreen.Dispose();if(displayImage!=null)displayImage.Dispose();};
// BeginInvoke defers the tutorial until the Shown handler has returned, so the main window is on
// screen behind it.
Shown+=delegate{if(integrate){var shared=BrowserBridge.Shared;ApplyStartShortcut();RefreshLicense();CheckForUpdates(false);if(!preferences.TutorialSeen)BeginInvoke(new Action(ShowTutorial));}};
 }
async void SelectRegion(object sender,EventArgs e) {
    await ChooseRegion();
}
/// <summary>
/// Returns true only when a valid selection was accepted; every refusal or cancel returns false.
/// The delay gives the hidden form time to leave the screen before the foreground window is
/// inspected.
/// </summary>
async Task<bool> ChooseRegion(){if(running||selecting||dialogOpen)return false;selecting=true;Hide();try{
await Task.Delay(200);
var detected=await BlockDetector.Detect(CaptureNative.GetForegroundWindow());
using(var picker=new Selection("緑の枠をクリックして範囲を選択。固定タブ・スクロールバーは除きます",detected)) if(picker.ShowDialog()==DialogResult.OK){
    // Screen.FromRectangle picks the monitor that holds most of the selection. The selection must
    // then lie fully inside that monitor, because each grab copies exactly one monitor.
    Rectangle screenBounds=Screen.FromRectangle(picker.RegionResult).Bounds;
    if(!screenBounds.Contains(picker.RegionResult)){MessageBox.Show("一つのモニターの内側で選んでください。");return false;}
    // The whole monitor becomes the capture area; only movingRegion is scrolled and stitched.
    region=screenBounds;movingRegion=picker.RegionResult;
    UpdateRegionStatus();SetControls(false);return true;}return false;
}finally{selecting=false;Show();Activate();}}
void UpdateRegionStatus(){status.Text=$"フル画面：{region.Width} × {region.Height} px / スクロール部分：{movingRegion.Width} × {movingRegion.Height} px\n"+
$"指定した縦領域のスクロール位置を直接変更し、フル画面を撮影して1枚に結合します。";}
/// <summary>
/// The scrolling part relative to the grabbed bitmap. Example: monitor at (1920,0) and movingRegion
/// at (2020,100,800,600) gives (100,100,800,600).
/// </summary>
Rectangle MovingLocal=>new Rectangle(movingRegion.X-region.X,movingRegion.Y-region.Y,movingRegion.Width,movingRegion.Height);
/// <summary>
/// A screen point near the left edge of the scrolling part, at half its height. Example: a width of
/// 60 gives an inset of min(20,15)=15.
/// </summary>
Point ScrollPoint=>new Point(movingRegion.Left+Math.Min(20,movingRegion.Width/4),movingRegion.Top+movingRegion.Height/2);
/// <summary>
/// Start needs a chosen region and Save needs a captured image. Finish is the only control enabled
/// while capturing.
/// </summary>
void SetControls(bool capturing){select.Enabled=!capturing;movingOnly.Enabled=normalizeBrowser.Enabled=!capturing;start.Enabled=!capturing&&region.Width>0;save.Enabled=!capturing&&combined!=null;finish.Enabled=capturing;
help.Enabled=desktop.Enabled=shortcut.Enabled=licenseButton.Enabled=!capturing;
badge.Text=capturing?"撮影中":combined!=null?"保存できます":region.Width>0?"撮影できます":"準備中";}
/// <summary>
/// Replacing an existing image needs confirmation; declining leaves everything as it was.
/// </summary>
async void StartCapture(object sender,EventArgs e){if(running||selecting||dialogOpen||region.Width==0||(combined!=null&&MessageBox.Show("前の撮影結果を置き換えて、新しく撮影しますか？","新しい撮影",MessageBoxButtons.YesNo)!=DialogResult.Yes))return;
 // The stop keys are registered before the countdown so F9/Esc can cancel at any point. If either
 // fails, both are released and nothing starts.
 if(!Native.RegisterHotKey(Handle,2,0x4000,0x78)||!Native.RegisterHotKey(Handle,3,0x4000,0x1B)){
     Unregister();MessageBox.Show("中断キーの F9 / Esc を登録できませんでした。別のアプリとの競合を解消してから撮影してください。");return;}
    bool isPro=ProEnabled;
    // null means cancel. false means a single-screen capture without auto scrolling. Unregister
    // releases the stop keys on cancel.
    if(!isPro){bool? free=await AuthorizeFreeCapture();if(IsDisposed||Disposing)return;if(free==null){Unregister();return;}isPro=free.Value;}
    oldCursor=Cursor.Position;
    // From here on, each early exit sets busy to false before EndCapture, so a later RequestStop
    // does not end the run twice.
    running=true;busy=true;stopRequested=false;SetControls(true);try{
      Hide();await Task.Delay(150);
      if(stopRequested){busy=false;EndCapture("開始前に中断しました。新しい画像は撮影していません。");return;}
      using(var countdown=new CountdownForm(region)){countdown.Show();
            // The countdown runs 3 to 1 in 50 ms slices, so a stop request ends it within about 50
            // ms.
            for(int remaining=3;remaining>0&&!stopRequested;remaining--){
                countdown.Number=remaining;countdown.Invalidate();
                for(int elapsed=0;elapsed<1000&&!stopRequested;elapsed+=50)await Task.Delay(50);
            }
            countdown.Hide();}
      if(stopRequested){busy=false;EndCapture("開始前に中断しました。画像は撮影していません。");return;}
      await Task.Delay(250);
      if(stopRequested){busy=false;EndCapture("開始前に中断しました。新しい画像は撮影していません。");return;}
    // The pointer is parked after the countdown and followed by a short settle wait, so it is not
    // captured in the first frame.
    pointerVisibility=new CapturePointer();CapturePointer.Park(region,movingRegion);
      for(int elapsed=0;elapsed<350&&!stopRequested;elapsed+=50)await Task.Delay(50);
      if(stopRequested){busy=false;EndCapture("開始前に中断しました。新しい画像は撮影していません。");return;}
      browserSummary="";
      // Browser normalization runs only for Pro when the option is checked. Without a session, the
      // bridge's last status is shown instead of a summary.
      if(isPro&&normalizeBrowser.Checked){browserSession=await BrowserBridge.Shared.TryPrepare(ScrollPoint,movingRegion);browserSummary=browserSession==null?BrowserBridge.Shared.LastStatus:browserSession.Summary;}
      if(stopRequested){busy=false;EndCapture("開始前に中断しました。");return;}
      // Pro runs scroll through the browser session when there is one, otherwise through a
      // PositionScroller created at ScrollPoint. Free runs get none and return before auto
      // scrolling.
      positionScroller=isPro?(browserSession==null?await PositionScroller.Create(ScrollPoint,movingRegion):PositionScroller.FromBrowser(browserSession,movingRegion.Height)):null;
      await WaitForScreen(150);
      if(stopRequested){busy=false;EndCapture("開始前に中断しました。新しい画像は撮影していません。");return;}
      // Old bitmaps are disposed only after the last pre-capture cancel point, so a stop before
      // this keeps the previous image intact.
      if(previous!=null){previous.Dispose();previous=null;}preview.Image=null;if(combined!=null){combined.Dispose();combined=null;}
      if(initialScreen!=null)initialScreen.Dispose();
      if(displayImage!=null){displayImage.Dispose();displayImage=null;}
      // previous stays owned here, and the clones give initialScreen and combined their own
      // bitmaps. combined starts as the scrolling part of the first frame.
      uncertainSeams=0;capturedMoving=MovingLocal;previous=Grab();initialScreen=(Bitmap)previous.Clone();combined=previous.Clone(capturedMoving,PixelFormat.Format32bppArgb);
      saved=false;frames=1;
      busy=false;
      if(!isPro){EndCapture("1画面を撮影しました。PNGを保存できます。無制限の自動撮影はProをご利用ください。");return;}
      if(stopRequested){EndCapture("撮影を終了しました。");return;}
      busy=true;
      // AutoScroller drives the loop through these callbacks: SendScroll scrolls, Grab shoots,
      // CommitFrame appends, the lambda reports stops, WaitForScreen settles and ReadPosition
      // reports the scroll position.
      var result=await new AutoScroller().Run(previous,MovingLocal,SendScroll,Grab,CommitFrame,()=>stopRequested,WaitForScreen,positionScroller.ReadPosition);
      busy=false;
      // Cancelled wins over Limit, and Limit over EverMoved. The last message covers a run where
      // the target never moved.
      string done=result.Cancelled?"撮影を終了しました。":
                  result.Limit?"自動撮影の実行上限に達しました。ここまでを保存できます。":
                  result.EverMoved?"スクロール後の変化がなくなったため自動終了しました。末尾を確認してください。":
                  "対象画面が動きませんでした。対象ウィンドウを手前に出し、動く部分を指定してください。";
      EndCapture(done);
    } catch(Exception ex){busy=false;EndCapture("撮影を停止しました："+ex.Message);}
}
/// <summary>
/// Copies the monitor area into a new 32-bit ARGB bitmap that the caller must dispose. The bitmap
/// is disposed when the copy throws.
/// </summary>
Bitmap Grab(){var bitmap=new Bitmap(region.Width,region.Height,PixelFormat.Format32bppArgb);
 try{using(var graphics=Graphics.FromImage(bitmap))graphics.CopyFromScreen(region.Location,Point.Empty,region.Size,CopyPixelOperation.SourceCopy);return bitmap;}
 catch{bitmap.Dispose();throw;}}
async Task SendScroll(int delta){
    // Only negative deltas are accepted; anything else throws. Nothing is sent once a stop was
    // requested.
    if(delta>=0)throw new InvalidOperationException("上方向の自動入力は禁止しています。");
    if(!stopRequested)await positionScroller.Send(delta);
}
/// <summary>
/// First waits the given time in 25 ms slices. Then it polls up to ten more times, 35 ms apart,
/// until two grabs agree in the scrolling part. A match only counts once a change from previous was
/// seen or at least 250 ms have passed in total. Example: 150 ms with no change keeps polling until
/// 150+105=255 ms, then accepts the next stable pair. A stop request returns at once.
/// </summary>
async Task WaitForScreen(int milliseconds){for(int i=0;i<milliseconds;i+=25){if(stopRequested)return;await Task.Delay(Math.Min(25,milliseconds-i));}
if(stopRequested)return;using(var latest=Grab()){var stable=(Bitmap)latest.Clone();try{bool changed=previous==null||!Matcher.Same(previous,latest,MovingLocal);int waited=0;
for(int i=0;i<10&&!stopRequested;i++){await Task.Delay(35);waited+=35;if(stopRequested)return;using(var second=Grab()){if(previous!=null&&!Matcher.Same(previous,second,MovingLocal))changed=true;
if(Matcher.Same(stable,second,MovingLocal)&&(changed||milliseconds+waited>=250))break;stable.Dispose();stable=(Bitmap)second.Clone();}}}finally{stable.Dispose();}}}
/// <summary>
/// An uncertain seam is appended with a shift of the full moving height, which leaves the overlap
/// in place, and it is counted in uncertainSeams.
/// </summary>
void CommitFrame(Bitmap frame,int shift,bool uncertain){
    if(uncertain)shift=MovingLocal.Height;
    // resultingTotal is the full-screen height once the strip replaces the scrolling part.
    // Example: monitor height 1080, moving height 800, strip 2400, shift 300 give 2700 and
    // 1080+2700-800=2980.
    long resulting=(long)combined.Height+shift;long resultingTotal=region.Height+resulting-MovingLocal.Height;
    int resultingWidth=movingOnly.Checked?combined.Width:region.Width;
    // Limits are 30000 px of height and 268435456 bytes at 4 bytes per pixel. At width 1920 the
    // byte limit allows about 34952 rows, so the height cap applies first. At 2560 the byte limit
    // stops at 26214 rows.
    if(resultingTotal>30000||resultingTotal*resultingWidth*4>268435456L)throw new InvalidOperationException("1枚の画像サイズの上限に達しました。ここまでを保存してください。");
    Bitmap appended;using(var moving=frame.Clone(MovingLocal,PixelFormat.Format32bppArgb))appended=Matcher.Append(combined,moving,shift);
    if(uncertain)uncertainSeams++;
    // The appended bitmap replaces combined, and a clone of the frame becomes the new comparison
    // base.
    combined.Dispose();combined=appended;previous.Dispose();previous=(Bitmap)frame.Clone();frames++;
}
/// <summary>
/// Either a copy of the strip or the strip composed over the first frame. Any recompose marks the
/// image as unsaved.
/// </summary>
void UpdateDisplay(){Bitmap composed=movingOnly.Checked?(Bitmap)combined.Clone():FullScreenComposer.Compose(initialScreen,combined,capturedMoving);
 // The preview drops its image before the old bitmap is disposed, so it never paints a disposed
 // bitmap.
 preview.Image=null;if(displayImage!=null)displayImage.Dispose();displayImage=composed;preview.Image=displayImage;saved=false;}
/// <summary>
/// When a step is busy, it sees stopRequested and ends the capture itself.
/// </summary>
void RequestStop(){stopRequested=true;if(!busy)EndCapture("撮影を終了しました。");}
void EndCapture(string message){
    if(positionScroller!=null){positionScroller.Dispose();positionScroller=null;}
    // Restored is read after Dispose to tell whether the browser display was put back.
    if(browserSession!=null){browserSession.Dispose();if(!browserSession.Restored)browserSummary+=" / 表示は接続切れ後15秒以内に復元します";browserSession=null;}
    if(pointerVisibility!=null){pointerVisibility.Dispose();pointerVisibility=null;}
    // stopRequested stays true after the end, so any loop still waiting returns early. Hotkeys 2
    // and 3 are released and the cursor goes back to where it was at start.
    running=false;stopRequested=true;Unregister();Cursor.Position=oldCursor;
    // Only a run that replaced the image recomposes it; a run stopped early keeps the previous
    // image, its frame count and its saved state.
    if(combined!=null&&displayImage==null)UpdateDisplay();
    SetControls(false);
    status.Text=message+(displayImage==null?"":$"\n{frames}回撮影 / 1枚のPNG：{displayImage.Width} × {displayImage.Height} px")+
     (string.IsNullOrEmpty(browserSummary)?"":" / "+browserSummary)+
     (uncertainSeams==0?"":$"\n継ぎ目未確定：{uncertainSeams}箇所。該当部分は重なりを残して収録しました。");
    Show();Activate();
}
void Unregister(){Native.UnregisterHotKey(Handle,2);Native.UnregisterHotKey(Handle,3);}
protected override void WndProc(ref Message m){
    // 0x0312 is the Windows hotkey message, and WParam carries the id given at registration.
    if(m.Msg==0x0312){int key=m.WParam.ToInt32();
    if(key==10&&!running)StartFromShortcut();
    else if(running&&(key==2||key==3))RequestStop();}
    base.WndProc(ref m);
}
/// <summary>
/// Writes displayImage, so the saved PNG matches the preview.
/// </summary>
void SaveImage(object s,EventArgs e){if(displayImage==null)return;
using(var dialog=new SaveFileDialog{Filter="PNG画像|*.png",FileName="ScrollShot-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".png",AddExtension=true,DefaultExt="png"})
if(dialog.ShowDialog()==DialogResult.OK){try{displayImage.Save(dialog.FileName,ImageFormat.Png);saved=true;status.Text="1枚のPNGを保存しました："+dialog.FileName+(uncertainSeams==0?"":$"\n継ぎ目未確定：{uncertainSeams}箇所。重なりが残る可能性があります。");}
catch(Exception ex){MessageBox.Show("保存できませんでした："+ex.Message);}}}

void BuildInterface(bool enableIntegration){
    integrate=enableIntegration;
    // Without integration, defaults are used and nothing is loaded; this is the form
    // LayoutSelfTest builds.
    preferences=enableIntegration?Settings.Load():new Settings{Shortcut=1};
    Text="ScrollShot — 自動スクロール撮影";ClientSize=new Size(900,810);MinimumSize=new Size(916,849);StartPosition=FormStartPosition.CenterScreen;
    BackColor=Theme.Background;Font=new Font("Yu Gothic UI",10F);ForeColor=Theme.Ink;DoubleBuffered=true;
    try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}

    var mark=new PictureBox{Bounds=new Rectangle(28,28,48,48),Image=Theme.Logo(64),SizeMode=PictureBoxSizeMode.Zoom};Controls.Add(mark);
    Theme.Text(this,"ScrollShot",92,22,380,43,24F,true);Theme.Text(this,"フル画面と長い設定欄を、1枚の画像に。",94,70,380,24,10F);
    help=new ModernButton{Text="使い方・チュートリアル",Bounds=new Rectangle(657,35,215,42),Anchor=AnchorStyles.Top|AnchorStyles.Right};Controls.Add(help);
    help.Click+=(s,e)=>ShowTutorial();
    licenseButton=new ModernButton{Text="Free · ライセンス",Bounds=new Rectangle(490,35,155,42),Anchor=AnchorStyles.Top|AnchorStyles.Right};Controls.Add(licenseButton);
    licenseButton.Click+=(s,e)=>ShowLicenseDialog();
    var browserLink=new LinkLabel{Text="ブラウザー連携の設定",Bounds=new Rectangle(657,84,215,22),TextAlign=ContentAlignment.MiddleRight,
     Anchor=AnchorStyles.Top|AnchorStyles.Right};Controls.Add(browserLink);
    var updateLink=new LinkLabel{Text="更新の設定",Bounds=new Rectangle(535,84,110,22),TextAlign=ContentAlignment.MiddleRight,
     Anchor=AnchorStyles.Top|AnchorStyles.Right};Controls.Add(updateLink);
    updateLink.LinkClicked+=(s,e)=>ShowUpdateSettings();
    // Looks for the localized extension folder first, then the English one.
    browserLink.LinkClicked+=(s,e)=>{var folder=Path.Combine(Application.StartupPath,"ブラウザー拡張");
     if(!Directory.Exists(folder))folder=Path.Combine(Application.StartupPath,"browser-extension");
     var readme=Path.Combine(folder,"README.html");
     if(File.Exists(readme))Process.Start(readme);else MessageBox.Show("実行ファイルと同じフォルダーに「ブラウザー拡張」フォルダーを置いてください。");};

    var options=new Card{Bounds=new Rectangle(28,113,328,215)};Controls.Add(options);
    Theme.Text(options,"01   スクロール部分を選ぶ",18,17,294,25,12F,true);
    Theme.Text(options,"検出枠をクリック／ドラッグで自由指定。",18,51,294,28,9F);
    select=new ModernButton{Text="スクロール部分を選択",Bounds=new Rectangle(18,87,292,42)};options.Controls.Add(select);
    normalizeBrowser=new CheckBox{Text="追従表示を自動補正（ブラウザー連携）",Checked=true,Font=new Font("Yu Gothic UI",8F),Bounds=new Rectangle(18,129,292,18),BackColor=Color.White};options.Controls.Add(normalizeBrowser);
    start=new ModernButton{Text="自動撮影を開始",Primary=true,Bounds=new Rectangle(18,148,188,44),Enabled=false};
    finish=new ModernButton{Text="中断",Bounds=new Rectangle(216,148,94,44),Enabled=false};options.Controls.Add(start);options.Controls.Add(finish);

    var shortcutCard=new Card{Bounds=new Rectangle(28,344,328,172)};Controls.Add(shortcutCard);
    Theme.Text(shortcutCard,"02   撮影を始めるキー",18,17,292,26,12F,true);
    shortcut=new ComboBox{Bounds=new Rectangle(18,53,292,28),DropDownStyle=ComboBoxStyle.DropDownList,Font=Font};
    shortcut.Items.AddRange(new object[]{"開始キーなし","Ctrl + Shift + S","Ctrl + Alt + S","Alt + Shift + S","Print Screen"});shortcut.SelectedIndex=preferences.Shortcut;
    shortcutCard.Controls.Add(shortcut);
    shortcutHint=Theme.Text(shortcutCard,"アプリが起動している間に使えます。",18,89,292,38,9F);
    Theme.Text(shortcutCard,"撮影の中断： F9 または Esc",18,136,292,26,10F,true);
    // Changes are applied and saved only on an integrated form. A failed save adds a note to the
    // hint and keeps the new shortcut for this session.
    shortcut.SelectedIndexChanged+=(s,e)=>{if(!integrate)return;preferences.Shortcut=shortcut.SelectedIndex;ApplyStartShortcut();
     try{preferences.Save();}catch{shortcutHint.Text+="\n設定の保存はできませんでした。";} };

    var startCard=new Card{Bounds=new Rectangle(28,532,328,158)};Controls.Add(startCard);
    Theme.Text(startCard,"03   起動と保存",18,16,292,25,12F,true);
    desktop=new ModernButton{Text="デスクトップに起動アイコンを作成",Bounds=new Rectangle(18,52,292,39)};startCard.Controls.Add(desktop);desktop.Click+=CreateDesktopShortcut;
    Theme.Text(startCard,"起動キー：Ctrl + Alt + Shift + S",18,94,292,22,8F);
    movingOnly.Text="スクロール部分だけ保存する";movingOnly.Checked=false;movingOnly.Bounds=new Rectangle(18,122,292,27);
    movingOnly.Font=new Font("Yu Gothic UI",9F);movingOnly.BackColor=Color.White;startCard.Controls.Add(movingOnly);

    var previewCard=new Card{Bounds=new Rectangle(376,113,496,577),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};Controls.Add(previewCard);
    Theme.Text(previewCard,"プレビュー",18,17,200,26,12F,true);badge=Theme.Text(previewCard,"準備中",346,18,125,24,9F,true);badge.TextAlign=ContentAlignment.MiddleRight;badge.ForeColor=Theme.Blue;
    preview.Bounds=new Rectangle(18,61,460,430);preview.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;preview.SizeMode=PictureBoxSizeMode.Zoom;
    preview.BackColor=Color.FromArgb(247,249,253);preview.Paint+=DrawEmptyPreview;previewCard.Controls.Add(preview);
    save=new ModernButton{Text="PNGを保存",Primary=true,Bounds=new Rectangle(18,511,460,44),Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,Enabled=false};
    previewCard.Controls.Add(save);
    var statusCard=new Card{Bounds=new Rectangle(28,714,844,72),Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};Controls.Add(statusCard);
    status.Bounds=new Rectangle(16,11,812,51);status.Font=new Font("Yu Gothic UI",9F);status.ForeColor=Theme.Muted;
    status.BackColor=Color.White;status.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
    status.Text="スクロール部分を選んで開始。画面全体に 3 → 2 → 1 が表示されます。\n途中で止めるときは F9 / Esc。撮影した画像はそのまま保存できます。";
    statusCard.Controls.Add(status);
}
/// <summary>
/// Builds a non-integrated form at four scale factors and throws when any two sibling controls
/// overlap.
/// </summary>
public static void LayoutSelfTest(){
    foreach(float scale in new[]{1F,1.25F,1.5F,2F}){using(var form=new CaptureForm(false)){form.Scale(new SizeF(scale,scale));CheckSiblingBounds(form);}}
}
/// <summary>
/// Compares every pair of siblings once and recurses only into Card containers. The exception names
/// both controls by their text.
/// </summary>
static void CheckSiblingBounds(Control parent){
    for(int i=0;i<parent.Controls.Count;i++){Control a=parent.Controls[i];
        for(int j=i+1;j<parent.Controls.Count;j++){Control b=parent.Controls[j];
            if(a.Bounds.IntersectsWith(b.Bounds))throw new Exception("UI elements overlap: "+a.Text+" / "+b.Text);}
        if(a is Card)CheckSiblingBounds(a);}
}
/// <summary>
/// Draws the placeholder icon and text only while the preview has no image.
/// </summary>
void DrawEmptyPreview(object sender,PaintEventArgs e){if(preview.Image!=null)return;
 int x=preview.Width/2-65,y=preview.Height/2-76;e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
 using(var pen=new Pen(Color.FromArgb(195,210,243),3)){e.Graphics.DrawRectangle(pen,x,y,130,93);e.Graphics.DrawRectangle(pen,x+12,y+13,28,105);e.Graphics.DrawLine(pen,x+48,y+20,x+116,y+20);}
 using(var font=new Font("Yu Gothic UI",11,FontStyle.Bold))TextRenderer.DrawText(e.Graphics,"撮影すると、ここに表示されます",font,new Rectangle(0,y+146,preview.Width,32),Theme.Muted,TextFormatFlags.HorizontalCenter);
}
/// <summary>
/// The tutorial is marked as seen even on a non-integrated form, but it is saved only when
/// integrated. A failed save is ignored.
/// </summary>
void ShowTutorial(){if(running||selecting||dialogOpen)return;dialogOpen=true;try{using(var tutorial=new TutorialForm(0))tutorial.ShowDialog(this);preferences.TutorialSeen=true;if(integrate)try{preferences.Save();}catch{}}finally{dialogOpen=false;}}
void ApplyStartShortcut(){
    // Hotkey 10 is released first, so a new choice replaces the old one. When GetHotkey returns
    // false, no start key is registered.
    Native.UnregisterHotKey(Handle,10);uint modifiers,key;
    if(!Settings.GetHotkey(preferences.Shortcut,out modifiers,out key)){shortcutHint.ForeColor=Theme.Muted;shortcutHint.Text="開始は画面のボタンから。中断は F9 / Esc。";return;}
    bool registered=Native.RegisterHotKey(Handle,10,modifiers,key);
    shortcutHint.Text=registered?"設定済み。アプリが起動中なら使えます。":"このキーは別のアプリが使用中です。\n別のキーを選ぶか、ボタンから開始してください。";
    shortcutHint.ForeColor=registered?Theme.Muted:Color.FromArgb(161,87,21);
}
/// <summary>
/// With no region yet, the shortcut opens selection first, and capture starts only if a region was
/// accepted.
/// </summary>
async void StartFromShortcut(){if(!running&&!selecting&&!dialogOpen){if(region.Width==0&&!await ChooseRegion())return;StartCapture(this,EventArgs.Empty);}}
void CreateDesktopShortcut(object sender,EventArgs e){
    dialogOpen=true;
    try{using(var dialog=new SaveFileDialog{Filter="Windowsショートカット|*.lnk",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),FileName="ScrollShot.lnk",DefaultExt="lnk",AddExtension=true})
     if(dialog.ShowDialog()==DialogResult.OK){ShortcutManager.Create(dialog.FileName,Application.ExecutablePath);
     status.Text="起動アイコンを作成しました。ダブルクリック、または Ctrl + Alt + Shift + S で起動。\n起動した後の撮影開始キーは、上のショートカット欄で選べます。";}
    }catch(Exception ex){MessageBox.Show("起動アイコンを作成できませんでした："+ex.Message);}
    finally{dialogOpen=false;}
}
/// <summary>
/// An empty or blank setting falls back to Updates.DefaultFeed.
/// </summary>
string UpdateFeed{get{return string.IsNullOrWhiteSpace(preferences.UpdateUrl)?Updates.DefaultFeed():preferences.UpdateUrl;}}
async void CheckForUpdates(bool manual){
    // checkingUpdate keeps a second check from starting while one is running.
    if(checkingUpdate){return;}
    var feed=UpdateFeed;
    if(string.IsNullOrWhiteSpace(feed)){if(manual)MessageBox.Show(this,"更新先が未設定です。「更新の設定」で更新情報JSONのURLを登録してください。","更新の確認");return;}
    checkingUpdate=true;
    // After fetching, the prompt waits while a capture, selection or dialog is active or the
    // window is hidden.
    try{var release=await Updates.Check(feed);while(!IsDisposed&&(running||selecting||dialogOpen||!Visible))await Task.Delay(250);
        // The result is dropped if the form is gone or the feed setting changed meanwhile.
        if(IsDisposed||Disposing||feed!=UpdateFeed)return;
        // Releases up to the built-in current version produce a message only on a manual check.
        if(release.Version<=Updates.ParseVersion("2.0.3")){if(manual)MessageBox.Show(this,"最新バージョンです（2.0.3）。","更新の確認");return;}
        dialogOpen=true;try{DialogResult answer=MessageBox.Show(this,"新しいバージョン "+release.Version.ToString(3)+" が公開されています。\n現在のバージョン：2.0.3\n\n"+release.Notes+"\n\n更新のダウンロード先を開きますか？","ScrollShot のアップデート",MessageBoxButtons.YesNo,MessageBoxIcon.Information);if(answer==DialogResult.Yes)Process.Start(release.DownloadUrl);}finally{dialogOpen=false;}
    }catch(Exception ex){if(manual&&!IsDisposed)MessageBox.Show(this,"更新を確認できませんでした。\n"+ex.Message,"更新の確認",MessageBoxButtons.OK,MessageBoxIcon.Information);}finally{checkingUpdate=false;}
}
void ShowUpdateSettings(){
    if(running||selecting||dialogOpen)return;dialogOpen=true;bool restart=false;
    try{using(var form=new Form{Text="更新の設定",ClientSize=new Size(600,260),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=Font}){
        Theme.Text(form,"現在のバージョン：2.0.3  ／ 起動時に毎回確認",18,18,565,28,11F,true);
        Theme.Text(form,"更新情報JSONのURL（HTTPS）",18,60,565,25,10F);
        var input=new TextBox{Text=UpdateFeed,Bounds=new Rectangle(18,92,565,28)};form.Controls.Add(input);
        Theme.Text(form,"新版があるときだけ通知します。通信に失敗しても撮影できます。\n空欄で保存すると、配布フォルダーの既定URLを使用します。",18,133,565,49,9F);
        var save=new Button{Text="保存して確認",Bounds=new Rectangle(325,207,135,34)};var close=new Button{Text="キャンセル",Bounds=new Rectangle(470,207,113,34),DialogResult=DialogResult.Cancel};
        form.Controls.Add(save);form.Controls.Add(close);form.CancelButton=close;form.AcceptButton=save;
        // A blank URL is saved unvalidated, which switches back to the default feed. The dialog
        // closes with OK only after validation and saving both succeed.
        save.Click+=(s,e)=>{try{string value=input.Text.Trim();if(value.Length>0)Updates.ValidateUrl(value);preferences.UpdateUrl=value;preferences.Save();form.DialogResult=DialogResult.OK;}catch(Exception ex){MessageBox.Show(form,ex.Message,"保存できませんでした");}};
        restart=form.ShowDialog(this)==DialogResult.OK;
    }}finally{dialogOpen=false;}
    // The check runs after dialogOpen is cleared; otherwise its wait for idle would hold the
    // result back.
    if(restart)CheckForUpdates(true);
}
/// <summary>
/// Interface updates wait until no capture is running.
/// </summary>
async void RefreshLicense(){LicenseState.Load();await LicenseState.Refresh();while(!IsDisposed&&running)await Task.Delay(250);if(!IsDisposed)ApplyLicenseInterface();}
/// <summary>
/// A non-integrated form counts as Pro, so LayoutSelfTest and similar uses skip license checks.
/// </summary>
bool ProEnabled{get{return !integrate||LicenseState.ProAccess;}}
/// <summary>
/// Shows Pro, the remaining free count when FreeUsage knows it, or plain Free.
/// </summary>
void ApplyLicenseInterface(){licenseButton.Text=LicenseState.ProAccess?"Pro · ライセンス":FreeUsage.Remaining.HasValue?"Free · 残り"+FreeUsage.Remaining+"回":"Free · ライセンス";start.Text="自動撮影を開始";normalizeBrowser.Enabled=!running;}
void ShowLicenseDialog(){
    if(running||selecting||dialogOpen)return;dialogOpen=true;
    try{
        using(var form=new Form{Text="ScrollShot ライセンス",ClientSize=new Size(580,260),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=Font}){
            Theme.Text(form,"Proの試用・契約ライセンスを登録",18,17,545,30,12F,true);
            Theme.Text(form,"マイページで取得したライセンスキーを入力してください。\n初回メール認証から7日間試用できます。カード登録・自動課金なし。",18,57,545,49,9F);
            var input=new TextBox{Bounds=new Rectangle(18,116,545,28),UseSystemPasswordChar=true};form.Controls.Add(input);
            var hint=Theme.Text(form,"通信中はこの画面でお待ちください。",18,156,545,34,9F);
            var register=new Button{Text="登録・確認",Bounds=new Rectangle(315,207,115,34)};
            var account=new Button{Text="マイページ",Bounds=new Rectangle(440,207,123,34)};
            form.Controls.Add(register);form.Controls.Add(account);
            account.Click+=delegate{Process.Start("https://license.example/account");};
            // Input and button stay disabled during activation. Each step after the await checks
            // form.IsDisposed, because the dialog may be closed by then.
            register.Click+=async delegate{
                if(string.IsNullOrWhiteSpace(input.Text)){hint.Text="ライセンスキーを入力してください。";return;}
                register.Enabled=false;input.Enabled=false;
                try{await LicenseState.Activate(input.Text);if(!form.IsDisposed){hint.Text=LicenseState.ProAccess?"Proが有効になりました。画面を閉じて撮影できます。":"試用・契約期間が終了しています。無料版で利用できます。";ApplyLicenseInterface();}}
                catch(Exception ex){if(!form.IsDisposed)hint.Text=ex.Message;}finally{if(!form.IsDisposed)register.Enabled=input.Enabled=true;}
            };
            form.ShowDialog(this);
        }
    }finally{dialogOpen=false;ApplyLicenseInterface();}
}
/// <summary>
/// true grants a free auto capture, false allows one screen without scrolling, and null cancels.
/// dialogOpen blocks other dialogs and shortcut starts while this runs.
/// </summary>
async Task<bool?> AuthorizeFreeCapture(){
    dialogOpen=true;
    try{
        status.Text="無料の自動撮影の残回数を確認しています…";
        int remaining=await FreeUsage.Claim();
        if(IsDisposed||Disposing)return null;
        status.Text="無料の自動スクロール撮影を開始します。今回を含めて使用後の残りは "+remaining+" 回です。";
        ApplyLicenseInterface();return true;
    }catch(FreeLimitException){
        if(IsDisposed||Disposing)return null;
        FreeUsage.Remaining=0;ApplyLicenseInterface();
        DialogResult answer=MessageBox.Show(this,"無料の自動スクロール撮影10回を使い切りました。\nProライセンスで無制限の自動撮影をご利用いただけます。\n\n「はい」：購入・7日間試用のページを開く\n「いいえ」：1画面だけ撮影する\n「キャンセル」：撮影しない",
            "Proライセンスのご案内",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Information);
        if(answer==DialogResult.Yes)Process.Start("https://license.example/account");
        if(answer!=DialogResult.No)return null;return false;
    }catch(Exception){
        if(IsDisposed||Disposing)return null;
        return MessageBox.Show(this,"残回数の確認にはインターネット接続が必要です。\n現在は確認できません。1画面だけ撮影しますか？","通信の確認",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes?(bool?)false:null;
    }finally{dialogOpen=false;}
}
}
}
