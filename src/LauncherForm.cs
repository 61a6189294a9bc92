/*
 * A borderless WinForms launcher window that finds the game client folder, keeps one launcher per
 * folder, checks and updates the client files, and starts the game. The constructor first takes a
 * named mutex built from the client path. If another launcher already holds it, the UI is never
 * built and the window closes once shown. Otherwise the first show refreshes server status and
 * then runs an update. Update runs, the 15-second status timer and the buttons all share the busy
 * and ready flags. SetReady and SetButtons turn those flags back into enabled states. Closing
 * cancels the lifetime token, which stops any linked update and any status request.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace SelvaNor;
internal sealed class LauncherForm : Form
{
    /// <summary>
    /// Shared palette, also used by the nested GoldButton class.
    /// </summary>
    static readonly Color Gold = Color.FromArgb(218, 174, 81), GoldBright = Color.FromArgb(245, 207, 116), Ink = Color.FromArgb(8, 9, 12), Pale = Color.FromArgb(235, 229, 213), Muted = Color.FromArgb(165, 158, 145), Green = Color.FromArgb(109, 227, 144), Red = Color.FromArgb(233, 104, 104);
    /// <summary>
    /// lifetime lasts as long as the form, while updateCancellation is replaced on each update run.
    /// dragOffset is the mouse position inside the pressed control.
    /// </summary>
    readonly string clientRoot; readonly Updater updater; readonly CancellationTokenSource lifetime = new(); CancellationTokenSource? updateCancellation; readonly Mutex instanceMutex; bool ownsMutex, busy, ready; Point dragOffset; bool dragging;
    /// <summary>
    /// These labels are rewritten by update progress, SetReady and RefreshServerAsync.
    /// </summary>
    readonly ScenePanel scene = new(); readonly Label serverState = Make("SERVER  CHECKING", 10, FontStyle.Bold, Muted), players = Make("ONLINE PLAYERS  —", 9, FontStyle.Bold, Pale), status = Make("კლიენტის მომზადება...", 10, FontStyle.Bold, Gold), detail = Make("", 8, FontStyle.Regular, Muted), readyState = Make("UPDATE REQUIRED", 8, FontStyle.Bold, Gold);
    readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
    readonly GoldButton play = new("START GAME", true), check = new("CHECK FILES"), repair = new("REPAIR / UPDATE"), pause = new("PAUSE DOWNLOAD");
    public LauncherForm()
    {
        // clientRoot must be set before the mutex, because the mutex name is derived from it.
        clientRoot = ResolveClientRoot(); updater = new Updater(clientRoot, Updater.DefaultManifestUrl, null);
        // The name is "Local\\SelvaNor-" plus the first 16 hex characters of the SHA-256 of the
        // path. Two launchers on the same folder therefore share a name, and different folders get
        // different names.
        var mutexName = "Local\\SelvaNor-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clientRoot)))[..16];
        instanceMutex = new Mutex(true, mutexName, out ownsMutex);
        // A second instance returns before BuildUi, so no controls or timer exist. The message and
        // Close run only once the window is shown.
        if (!ownsMutex) { Shown += (_,_) => { MessageBox.Show("ამ კლიენტისთვის ლანჩერი უკვე გაშვებულია.", "LanveTo"); Close(); }; return; }
        // The server status is fetched first, then a repair-mode update runs. Each step is awaited
        // in turn.
        BuildUi(); Shown += async (_,_)=>{ await RefreshServerAsync(); await RunUpdateAsync(true); };
        FormClosing += (_,_)=>{ lifetime.Cancel(); updateCancellation?.Cancel(); };
    }
    /// <summary>
    /// The mutex is released only when this instance created it, and a failed release is ignored.
    /// The background bitmap is disposed here because LoadEmbeddedImage made a private copy of it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { lifetime.Dispose(); updateCancellation?.Dispose(); if (ownsMutex) try { instanceMutex.ReleaseMutex(); } catch {} instanceMutex.Dispose(); scene.DisposeBackground(); } base.Dispose(disposing); }
    /// <summary>
    /// The folder-name match ignores case, and the returned folder may not exist yet.
    /// </summary>
    static string ResolveClientRoot()
    {
        var b = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // The trailing separator is trimmed so GetFileName returns the last folder name instead of
        // an empty string. For example, "C:\Games\Lanveto-c4\" is used as is, while "C:\Games\"
        // becomes "C:\Games\Lanveto-c4".
        return Path.GetFileName(b).Equals("Lanveto-c4", StringComparison.OrdinalIgnoreCase) ? b : Path.Combine(b, "Lanveto-c4");
    }
    /// <summary>
    /// Controls are placed at fixed pixel positions for a 1280x720 client area. Layout is suspended
    /// until the end so the positions are applied in one pass.
    /// </summary>
    void BuildUi()
    {
        SuspendLayout(); Text = "SelvaNor"; ClientSize = new(1280, 720); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.None; MaximizeBox = false; BackColor = Ink; KeyPreview = true;
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch {}
        scene.Dock = DockStyle.Fill; scene.BackgroundImage = LoadEmbeddedImage(); Controls.Add(scene);
        // With no border, this semi-transparent panel acts as the title bar.
        var chrome = Panel(0,0,1280,58,Color.FromArgb(205,4,5,8)); scene.Controls.Add(chrome);
        var gl = Make("GL",20,FontStyle.Bold,GoldBright); gl.Font=new Font("Georgia",20,FontStyle.Bold); gl.Location=new(24,12); gl.AutoSize=true; chrome.Controls.Add(gl);
        var wordmark = Make("LANVETO",14,FontStyle.Bold,Pale); wordmark.Font=new Font("Georgia",14,FontStyle.Bold); wordmark.Location=new(76,10); wordmark.AutoSize=true; chrome.Controls.Add(wordmark);
        var subtitle = Make("LINEAGE II C4  •  OFFICIAL LAUNCHER",7,FontStyle.Bold,Muted); subtitle.Location=new(78,34); subtitle.AutoSize=true; chrome.Controls.Add(subtitle);
        var version = Make("v1.6.1",8,FontStyle.Bold,Muted); version.Location=new(1132,20); version.Size=new(62,20); version.TextAlign=ContentAlignment.MiddleCenter; chrome.Controls.Add(version);
        var minimize = WindowButton("—", 1198, ()=>WindowState=FormWindowState.Minimized); chrome.Controls.Add(minimize);
        var close = WindowButton("×", 1239, Close); chrome.Controls.Add(close);
        // Only the bar and its three labels start a drag. The minimize and close buttons keep
        // normal click behaviour.
        foreach(var c in new Control[]{chrome,gl,wordmark,subtitle}){c.MouseDown+=DragDown;c.MouseMove+=DragMove;c.MouseUp+=(_,_)=>dragging=false;}
        var title = Make("GEORGIAN\nLEGACY",32,FontStyle.Bold,Pale); title.Font=new Font("Georgia",32,FontStyle.Bold); title.Location=new(472,175); title.Size=new(480,125); title.TextAlign=ContentAlignment.MiddleCenter; scene.Controls.Add(title);
        var mid = Make("THE LEGEND CONTINUES",10,FontStyle.Bold,GoldBright); mid.Font=new Font("Georgia",10,FontStyle.Bold); mid.Location=new(542,290); mid.Size=new(340,28); mid.TextAlign=ContentAlignment.MiddleCenter; scene.Controls.Add(mid);
        var side = Panel(980,76,275,492,Color.FromArgb(222,6,7,10)); scene.Controls.Add(side);
        // The width and height are reduced by 1 so the right and bottom edges of the outline stay
        // inside the panel.
        side.Paint += (_, e) => { using var p = new Pen(Color.FromArgb(145,Gold),1); e.Graphics.DrawRectangle(p,0,0,side.Width-1,side.Height-1); };
        var hdr = Make("ENTER THE LEGACY",10,FontStyle.Bold,GoldBright); hdr.Font=new Font("Georgia",10,FontStyle.Bold); hdr.Location=new(25,21); hdr.Size=new(225,32); hdr.TextAlign=ContentAlignment.MiddleCenter; side.Controls.Add(hdr);
        // These async lambdas bind to the Func<Task> overload of AddSideButton.
        AddSideButton(side,play,66, async ()=>await StartGameAsync());
        AddSideButton(side,check,127, async ()=>await RunUpdateAsync(false));
        AddSideButton(side,repair,188, async ()=>await RunUpdateAsync(true));
        AddSideButton(side,new GoldButton("▤  NEWS"),249, ()=>OpenUrl("https://game-portal.example/news"));
        AddSideButton(side,new GoldButton("♙  ACCOUNT"),310, ()=>OpenUrl("https://game-portal.example/account"));
        AddSideButton(side,new GoldButton("◈  BUY FA"),371, ()=>OpenUrl("https://game-portal.example/buy-fa"));
        AddSideButton(side,new GoldButton("◎  WEBSITE"),432, ()=>OpenUrl("https://game-portal.example"));
        var server = Panel(24,574,305,116,Color.FromArgb(225,5,7,9)); scene.Controls.Add(server);
        serverState.Location=new(18,16); serverState.Size=new(270,22); server.Controls.Add(serverState);
        players.Location=new(18,46); players.Size=new(270,20); server.Controls.Add(players);
        var rates = Make("RATES  x10     CHRONICLE  C4",9,FontStyle.Bold,Gold); rates.Location=new(18,78); rates.Size=new(270,20); server.Controls.Add(rates);
        var container = Panel(347,574,608,116,Color.FromArgb(225,5,7,9)); scene.Controls.Add(container);
        status.Location=new(16,10); status.Size=new(575,23); container.Controls.Add(status); bar.Location=new(16,38); bar.Size=new(575,14); container.Controls.Add(bar);
        // Pausing cancels the update token. RunUpdateAsync then catches the resulting
        // OperationCanceledException as a pause, not as a failure.
        detail.Location=new(16,58); detail.Size=new(430,20); container.Controls.Add(detail); readyState.Location=new(16,84); readyState.Size=new(430,20); container.Controls.Add(readyState); pause.Location=new(447,67); pause.Size=new(144,37); pause.Visible=false; pause.Click+=(_,_)=>updateCancellation?.Cancel(); container.Controls.Add(pause);
        var assets = Panel(980,584,275,106,Color.FromArgb(225,5,7,9)); scene.Controls.Add(assets);
        var register = Link("REGISTER",18,16,"https://game-portal.example/register"); assets.Controls.Add(register);
        var support = Link("SUPPORT",144,16,"https://game-portal.example/contact"); assets.Controls.Add(support);
        // The target is a local folder, so Link hands it to the shell instead of OpenUrl.
        var clientFolder = Link("OPEN GAME FOLDER",18,56,clientRoot); clientFolder.Size=new(239,27); assets.Controls.Add(clientFolder);
        // The status is polled every 15000 ms while the form is open, and the timer is disposed
        // when the form closes.
        var timer = new System.Windows.Forms.Timer { Interval = 15000 }; timer.Tick += async (_,_)=>await RefreshServerAsync(); timer.Start(); FormClosed += (_,_)=>timer.Dispose();
        // START GAME stays disabled until an update run reports the client ready.
        KeyDown += (_,e)=>{ if(e.KeyCode==Keys.Escape) Close(); }; SetReady(false,"CHECKING FOR UPDATES"); ResumeLayout(false);
    }
    /// <summary>
    /// Re-entry is ignored while busy. No update starts while a game from this folder is running.
    /// </summary>
    async Task RunUpdateAsync(bool repairMode)
    {
        if(busy) return; if(GameIsRunning()){ SetStatus("განახლებამდე თამაში დახურე.", Red); return; }
        // The previous token source is disposed before it is replaced. Linking it to lifetime
        // means closing the form also cancels the update.
        busy=true; updateCancellation?.Dispose(); updateCancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); SetReady(false,repairMode?"UPDATING CLIENT":"CHECKING CLIENT"); SetButtons(); pause.Visible=true; pause.Text="PAUSE DOWNLOAD";
        // Progress<T> posts each report back to the UI thread, so controls can be changed here.
        // For example, Current 3, Total 10, Done 5242880, Size 10485760 and Speed 1536 show as
        // "3/10 • 5.0 MB / 10.0 MB • 1.5 KB/s".
        var progress=new Progress<UpdateProgress>(p=>{bar.Value=Math.Clamp(p.Percent,0,100);SetStatus(p.Message,p.Phase=="ready"?Green:p.Phase=="retry"?Red:Gold);detail.Text=p.Phase=="download"?$"{p.Current}/{p.Total}  •  {FormatBytes(p.Done)} / {FormatBytes(p.Size)}  •  {FormatBytes(p.Speed)}/s":p.Message;});
        // Ready requires both a successful run and a game executable on disk. A cancellation shows
        // the paused state. Any other error is logged, shown and marked failed. Every path clears
        // busy and hides the pause button.
        try{bool ok=await updater.RunAsync(repairMode,progress,updateCancellation.Token);SetReady(ok && FindGameExe()!=null,ok?(FindGameExe()==null?"L2.EXE NOT FOUND":"CLIENT READY"):"REPAIR / UPDATE REQUIRED");}
        catch(OperationCanceledException){SetStatus("ჩამოტვირთვა დაპაუზებულია — გაგრძელებისთვის დააჭირე REPAIR / UPDATE.",Gold);SetReady(false,"DOWNLOAD PAUSED");}
        catch(Exception ex){WriteLog(ex);SetStatus(ex.Message,Red);SetReady(false,"CHECK / UPDATE FAILED");MessageBox.Show("განახლება ვერ დასრულდა.\n\n"+ex.Message+"\n\nლოგი: "+Path.Combine(clientRoot,"launcher-error.log"),"LanveTo",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        finally{busy=false;pause.Visible=false;SetButtons();}
    }
    /// <summary>
    /// The game starts in its own folder. The launcher minimizes only if Process.Start did not
    /// throw.
    /// </summary>
    async Task StartGameAsync(){ if(busy||!ready) return; var exe=FindGameExe();if(exe==null){SetReady(false,"L2.EXE NOT FOUND");return;} try{Process.Start(new ProcessStartInfo(exe){WorkingDirectory=Path.GetDirectoryName(exe)!,UseShellExecute=true});WindowState=FormWindowState.Minimized;}catch(Exception ex){SetStatus(ex.Message,Red);} await Task.CompletedTask; }
    /// <summary>
    /// Each call uses a new client with a 7-second timeout. Any failure, including a missing
    /// response body, falls to the unavailable state. The server counts as online if either flag is
    /// set, and the player count is the larger of the two values.
    /// </summary>
    async Task RefreshServerAsync(){ try{using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(7)};http.DefaultRequestHeaders.UserAgent.ParseAdd("SelvaNor/1.6.1");var data=JsonSerializer.Deserialize<ServerStatus>(await http.GetStringAsync("https://game-portal.example/api/server-status",lifetime.Token))!;bool online=data.GameServer||data.GameServerAlt;serverState.Text=online?"GAME SERVER  ONLINE":"GAME SERVER  OFFLINE";serverState.ForeColor=online?Green:Red;players.Text="ONLINE PLAYERS  "+Math.Max(data.OnlinePlayers,data.OnlinePlayersAlt);}catch{serverState.Text="SERVER STATUS UNAVAILABLE";serverState.ForeColor=Muted;players.Text="ONLINE PLAYERS  —";} }
    /// <summary>
    /// The candidates are tried in order, and the first existing file wins.
    /// </summary>
    string? FindGameExe(){foreach(var n in new[]{@"system\L2.exe",@"system\l2.exe",@"system\LineageII.exe","LineageII.exe","L2.exe"}){var p=Path.Combine(clientRoot,n);if(File.Exists(p))return p;}return null;}
    /// <summary>
    /// MainModule can throw for processes the user cannot inspect, so those are skipped. Only a
    /// game started from inside clientRoot blocks an update; the trailing separator keeps a sibling
    /// folder such as "Lanveto-c4-old" out. Every process object is disposed on the way out.
    /// </summary>
    bool GameIsRunning(){var all=Process.GetProcesses();try{foreach(var p in all){try{if(p.ProcessName.Equals("L2",StringComparison.OrdinalIgnoreCase)||p.ProcessName.Equals("LineageII",StringComparison.OrdinalIgnoreCase))if(p.MainModule?.FileName?.StartsWith(clientRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)==true)return true;}catch{}}return false;}finally{foreach(var p in all)p.Dispose();}}
    /// <summary>
    /// Each ready change goes through SetButtons, so START GAME follows the ready flag.
    /// </summary>
    void SetReady(bool value,string message){ready=value;readyState.Text=message;readyState.ForeColor=value?Green:Gold;SetButtons();}
    /// <summary>
    /// START GAME needs ready and not busy. Check and repair only need not busy.
    /// </summary>
    void SetButtons(){play.Enabled=ready&&!busy;check.Enabled=!busy;repair.Enabled=!busy;}
    void SetStatus(string text,Color color){status.Text=text;status.ForeColor=color;}
    /// <summary>
    /// The client folder is created if needed, and each entry gets a UTC ISO 8601 timestamp. Write
    /// errors are swallowed so logging cannot throw from a catch block.
    /// </summary>
    void WriteLog(Exception ex){try{Directory.CreateDirectory(clientRoot);File.AppendAllText(Path.Combine(clientRoot,"launcher-error.log"),$"[{DateTime.UtcNow:O}] {ex}\r\n\r\n");}catch{}}
    /// <summary>
    /// The thresholds are 2^30, 2^20 and 2^10. For example, 1536 becomes "1.5 KB" and 500 becomes
    /// "500 B", with separators from the current culture.
    /// </summary>
    static string FormatBytes(double n)=>n>=1073741824?$"{n/1073741824:N2} GB":n>=1048576?$"{n/1048576:N1} MB":n>=1024?$"{n/1024:N1} KB":$"{n:N0} B";
    /// <summary>
    /// Image.FromStream keeps using its stream, so the image is copied into a new Bitmap, which
    /// lets the stream and the temporary image be disposed. A missing resource returns null and
    /// leaves the panel without a background.
    /// </summary>
    static Image? LoadEmbeddedImage(){using var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("SelvaNor.launcher-bg-v2.jpg");if(s==null)return null;using var img=Image.FromStream(s);return new Bitmap(img);}
    static Panel Panel(int x,int y,int w,int h,Color c)=>new(){Location=new(x,y),Size=new(w,h),BackColor=c};
    static Label Make(string text,float size,FontStyle style,Color color)=>new(){Text=text,BackColor=Color.Transparent,ForeColor=color,Font=new("Segoe UI",size,style)};
    static Button WindowButton(string text,int x,Action click){var b=new Button{Text=text,Location=new(x,10),Size=new(39,36),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(8,8,11),ForeColor=Gold,Font=new("Segoe UI",12,FontStyle.Bold)};b.FlatAppearance.BorderSize=0;b.Click+=(_,_)=>click();return b;}
    /// <summary>
    /// This overload is for synchronous actions, such as opening portal pages.
    /// </summary>
    static void AddSideButton(Control p,GoldButton b,int y,Action action){b.Location=new(18,y);b.Size=new(239,49);b.Click+=(_,_)=>action();p.Controls.Add(b);}
    static void AddSideButton(Control p,GoldButton b,int y,Func<Task> action){b.Location=new(18,y);b.Size=new(239,49);b.Click+=async(_,_)=>await action();p.Controls.Add(b);}
    LinkLabel Link(string text,int x,int y,string target){var l=new LinkLabel{Text=text,Location=new(x,y),Size=new(112,27),TextAlign=ContentAlignment.MiddleCenter,Font=new("Georgia",9,FontStyle.Bold),LinkColor=Gold,ActiveLinkColor=Pale,BackColor=Color.Transparent};l.LinkClicked+=(_,_)=>{if(target.StartsWith("https://",StringComparison.OrdinalIgnoreCase))OpenUrl(target);else Process.Start(new ProcessStartInfo(target){UseShellExecute=true});};return l;}
    /// <summary>
    /// Failures are shown in a message box instead of being thrown.
    /// </summary>
    static void OpenUrl(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(ex.Message,"LanveTo");}}
    /// <summary>
    /// Only the left button starts a drag, and the press position is recorded relative to the
    /// control.
    /// </summary>
    void DragDown(object? sender,MouseEventArgs e){if(e.Button==MouseButtons.Left){dragging=true;dragOffset=e.Location;}}
    /// <summary>
    /// The form is moved to the cursor's screen position minus the recorded press position.
    /// </summary>
    void DragMove(object? sender,MouseEventArgs e){if(!dragging||sender is not Control c)return;var p=c.PointToScreen(e.Location);Location=new(p.X-dragOffset.X,p.Y-dragOffset.Y);}
    /// <summary>
    /// Double buffering reduces flicker under the stretched image. DisposeBackground clears the
    /// property before disposing, so the panel never paints a disposed image.
    /// </summary>
    sealed class ScenePanel:Panel{public ScenePanel(){DoubleBuffered=true;BackgroundImageLayout=ImageLayout.Stretch;}public void DisposeBackground(){var b=BackgroundImage;BackgroundImage=null;b?.Dispose();}}
    /// <summary>
    /// Primary buttons use an 11-point font instead of 9. Hover and enable changes recolor the
    /// button, and an enable change always resets to the non-hover look.
    /// </summary>
    sealed class GoldButton:Button{readonly bool primary;public GoldButton(string text,bool primary=false){this.primary=primary;Text=text;FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=1;Font=new("Georgia",primary?11:9,FontStyle.Bold);Cursor=Cursors.Hand;TabStop=false;UpdateColors(false);MouseEnter+=(_,_)=>UpdateColors(true);MouseLeave+=(_,_)=>UpdateColors(false);EnabledChanged+=(_,_)=>UpdateColors(false);}
	/// <summary>
	/// A disabled button is grey whatever its hover state. The primary button is gold with dark
	/// text and turns brighter on hover. Other buttons are dark with pale text.
	/// </summary>
	void UpdateColors(bool hover){FlatAppearance.BorderColor=Enabled?Gold:Color.FromArgb(70,70,70);BackColor=!Enabled?Color.FromArgb(30,30,30):primary?(hover?GoldBright:Gold):(hover?Color.FromArgb(44,35,20):Color.FromArgb(10,11,13));ForeColor=!Enabled?Color.Gray:primary?Color.FromArgb(14,11,5):Pale;}}
}
