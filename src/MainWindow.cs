/*
 * Hosts the web workspace in a WebView2 control inside a WinForms window, and adds a toolbar, a
 * status strip, a side panel for local notes and a focus timer, and native shortcuts. Initialize
 * creates the WebView2 environment in a per-user profile folder, attaches the navigation, message,
 * download and crash handlers, and then opens the last remembered route. Page messages reach
 * OnWebMessage. From there they go either to app commands (HandleAppRequest, then RunShellAction
 * or ConnectAccount) or to media requests run through the ledger and the media service.
 * documentEpoch is bumped on every accepted navigation, crash, rebuild and close. Together with
 * the ready flag it ties each reply to the document that asked, so stale replies are dropped.
 * ConnectAccount signs in through the external browser and stores the session it gets back as a
 * cookie in the WebView2 profile.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Zenvora.Desktop;

/// <summary>
/// The main window. It owns the single WebView2 control, the overlays drawn on top of it, and all
/// bridge state for the document currently loaded.
/// </summary>
internal sealed class MainWindow:Form
{
    /// <summary>
    /// Opened by the first button of the runtime help panel, which is shown when WebView2 is
    /// missing or fails to start.
    /// </summary>
    const string RuntimeUrl="https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section";
    /// <summary>
    /// Shared root under local app data. Preferences and study tools use it directly, and its
    /// WebView2 subfolder holds the browser profile, including the session cookie.
    /// </summary>
    readonly string profileDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zenvora","Desktop");
    /// <summary>
    /// Not readonly: Reload disposes this control and builds a new one through CreateWebView after
    /// the browser process exits.
    /// </summary>
    WebView2 web=CreateWebView();
    /// <summary>
    /// workspace holds pageArea (fill) and the study tools panel (right). pageArea holds the web
    /// view, the sign-in banner and the runtime or offline overlays.
    /// </summary>
    readonly Panel workspace=new(){Dock=DockStyle.Fill,BackColor=Color.FromArgb(246,247,249)},pageArea=new(){Dock=DockStyle.Fill,BackColor=Color.FromArgb(246,247,249)};
    /// <summary>
    /// message has Spring set, so it takes the spare width. timerStatus stays hidden until the
    /// timer leaves its Ready state, and clicking it opens the timer.
    /// </summary>
    readonly ToolStrip toolbar=new(){GripStyle=ToolStripGripStyle.Hidden,RenderMode=ToolStripRenderMode.System,Padding=new(12,8,12,8),BackColor=Color.White,Font=new("Segoe UI",10)};readonly StatusStrip status=new(){SizingGrip=false,BackColor=Color.FromArgb(247,249,252),Padding=new(12,3,12,3)};readonly ToolStripStatusLabel message=new("Açılıyor…"){Spring=true,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Color.FromArgb(91,106,126)},timerStatus=new(){IsLink=true,LinkColor=Color.FromArgb(47,66,94),Visible=false,Margin=new(8,0,8,0)},zoomStatus=new("100%"){ForeColor=Color.FromArgb(91,106,126)};
    /// <summary>
    /// ConnectAccount toggles login and cancelLogin while a sign-in runs. focus mirrors fullScreen.
    /// pinned drives TopMost through its CheckedChanged handler.
    /// </summary>
    readonly ToolStripMenuItem login=new("Hesabını tarayıcıdan bağla");readonly ToolStripButton cancelLogin=new("Girişi iptal et"){Visible=false,Alignment=ToolStripItemAlignment.Right},focus=new("Odak"){Alignment=ToolStripItemAlignment.Right,ToolTipText="Odak görünümü · F11",CheckOnClick=false};readonly ToolStripMenuItem pinned=new("Diğer pencerelerin üstünde tut"){CheckOnClick=true};
    readonly DesktopMediaService media=new();readonly RequestLedger ledger=new();readonly NativeSessionClient sessionClient=new();
    readonly DesktopPreferences preferences;readonly StudyToolsPanel studyTools;readonly DownloadsWindow downloads=new();
    /// <summary>
    /// Maps each app request id to its action and its task, so a repeated id with the same action
    /// gets the same result without running again. With appRequestOrder it holds at most 256 ids,
    /// and the oldest are evicted first.
    /// </summary>
    readonly Dictionary<string,(string Action,Task<AppReply> Task)> appRequestIds=new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the ids of navigations cancelled in OnNavigationStarting, so their NavigationCompleted
    /// event does not show the offline panel.
    /// </summary>
    readonly Queue<string> appRequestOrder=new();readonly HashSet<ulong> interceptedNavigations=[];
    /// <summary>
    /// authCancellation is non-null only while a sign-in runs. ConnectAccount also uses it to
    /// refuse a second sign-in.
    /// </summary>
    readonly Panel authNotice=new(){Dock=DockStyle.Top,Height=78,BackColor=Color.FromArgb(255,245,235),Padding=new(16,10,8,10),Visible=false};readonly Label authNoticeText=new(){Dock=DockStyle.Fill,ForeColor=Color.FromArgb(127,61,32),TextAlign=ContentAlignment.MiddleLeft};CancellationTokenSource? authCancellation;
    /// <summary>
    /// ready is true only while a trusted document is loaded. pendingRequests counts media requests
    /// in flight and is capped at 8. The previous* fields hold the window layout saved before focus
    /// view.
    /// </summary>
    CommandPalette? palette;long documentEpoch;int pendingRequests;bool ready,loading,fullScreen,closing,browserProcessFailed;Rectangle previousBounds;FormWindowState previousState;FormBorderStyle previousBorder;
    /// <summary>
    /// Overlay panels drawn above the web view. Each is null while it is not shown.
    /// </summary>
    Panel? runtimePanel,offlinePanel;

    static WebView2 CreateWebView()=>new(){Dock=DockStyle.Fill,DefaultBackgroundColor=Color.FromArgb(246,247,249)};

    /// <summary>
    /// Restores the saved bounds, clamped onto the visible working areas with 1280x860 as the
    /// fallback size. The minimum size is capped so it never exceeds the current screen. WebView2
    /// setup waits until the window is shown.
    /// </summary>
    public MainWindow()
    {
        Text="Üniversiten • Çalışma alanın";Font=new("Segoe UI",10);StartPosition=FormStartPosition.Manual;KeyPreview=true;
        preferences=new(profileDirectory);
        Bounds=DesktopPreferences.VisibleBounds(preferences.Bounds,[..Screen.AllScreens.Select(screen=>screen.WorkingArea)],new(1280,860));
        var current=Screen.FromRectangle(Bounds).WorkingArea;MinimumSize=new(Math.Min(860,current.Width),Math.Min(600,current.Height));
        if(preferences.Maximized)WindowState=FormWindowState.Maximized;
        // Extracting the icon can throw, and a failure keeps the default icon.
        try{Icon=Icon.ExtractAssociatedIcon(Environment.ProcessPath!);}catch(Exception){}
        studyTools=new(profileDirectory){Dock=DockStyle.Right,Visible=false};
        studyTools.CloseRequested+=(_,_)=>HideStudyTools();
        studyTools.TimerStatusChanged+=(_,e)=>UpdateTimerStatus(e);
        studyTools.TimerCompleted+=(_,_)=>SetMessage("Odak süren tamamlandı. Mola verebilirsin.");
        timerStatus.Click+=(_,_)=>ShowStudyTools(false);
        var brand=new ToolStripLabel("Üniversiten"){Font=new("Segoe UI",12,FontStyle.Bold),ForeColor=Color.FromArgb(25,42,69),Margin=new(0,0,16,0)};
        var subtitle=new ToolStripLabel("Çalışma alanın"){ForeColor=Color.FromArgb(101,115,134),Margin=new(0,0,20,0)};
        var application=new ToolStripDropDownButton("Uygulama"){Alignment=ToolStripItemAlignment.Right,ToolTipText="Uygulama araçları ve hızlı erişim"};
        ConfigureMenu(application);
        var notes=new ToolStripButton("Hızlı not"){Alignment=ToolStripItemAlignment.Right,ToolTipText="Bu cihazdaki notların · Ctrl+Shift+N"};
        notes.Click+=(_,_)=>ShowStudyTools(true);
        focus.Click+=(_,_)=>ToggleFullScreen();
        login.Click+=(_,_)=>ConnectAccount();cancelLogin.Click+=(_,_)=>authCancellation?.Cancel();
        toolbar.Items.AddRange([brand,subtitle,application,focus,notes,cancelLogin]);toolbar.Dock=DockStyle.Top;
        status.Items.AddRange([message,timerStatus,zoomStatus]);
        var noticeClose=new Button{Text="Kapat",Dock=DockStyle.Right,Width=68,FlatStyle=FlatStyle.System};
        noticeClose.Click+=(_,_)=>authNotice.Visible=false;
        authNotice.Controls.Add(authNoticeText);authNotice.Controls.Add(noticeClose);
        // The web view is added before the banner. Docking then gives the top banner its strip
        // first and lets the web view fill the rest.
        pageArea.Controls.Add(web);pageArea.Controls.Add(authNotice);
        // The fill control is added first and the toolbar last, so the top and bottom strips claim
        // their edges before workspace fills what remains.
        workspace.Controls.Add(pageArea);workspace.Controls.Add(studyTools);Controls.Add(workspace);Controls.Add(status);Controls.Add(toolbar);
        // KeyDown is attached to both the web view and the form (KeyPreview is on), so shortcuts
        // work whichever one has focus. Handled keys are not dispatched twice.
        web.KeyDown+=OnApplicationKeyDown;
        KeyDown+=OnApplicationKeyDown;
        // Initialize runs on Shown so the window handle exists. Its task is not awaited, and it
        // reports failures through its own UI.
        Shown+=(_,_)=>Initialize();FormClosing+=OnClosing;FormClosed+=(_,_)=>CleanUp();
        // Syncs the status label with the state the timer panel loaded from disk.
        UpdateTimerStatus(studyTools.TimerStatus);
    }

    /// <summary>
    /// Builds the application drop-down. Shortcut texts are only displayed here; the real keys are
    /// matched in Shortcut.
    /// </summary>
    void ConfigureMenu(ToolStripDropDownButton menu)
    {
        // Local helper that appends one menu item running the given action.
        void add(string title,Action action,string shortcut="")
        {var item=new ToolStripMenuItem(title){ShortcutKeyDisplayString=shortcut};item.Click+=(_,_)=>action();menu.DropDownItems.Add(item);}
        add("Hızlı erişim…",ShowPalette,"Ctrl+K");
        var pages=new ToolStripMenuItem("Sayfalar");
        // Each page item appends its path to the site base. Navigate ignores the click until
        // WebView2 is ready.
        foreach(var (title,path) in new[]{("Çalışma masam","/hesabim"),("Dersler ve çıkmış sorular","/cikmis-sorular"),("Sınav oluştur","/hesabim/calisma"),("Not panom","/hesabim/notlar"),("Topluluk","/topluluk"),("Kısa videolar","/reels"),("Ana site","/"),("Yönetim","/yonetim")})
        {var item=new ToolStripMenuItem(title);item.Click+=(_,_)=>Navigate("https://zenvora.com"+path);pages.DropDownItems.Add(item);}
        menu.DropDownItems.Add(pages);menu.DropDownItems.Add(new ToolStripSeparator());
        add("Bu cihazdaki notlar",()=>ShowStudyTools(true),"Ctrl+Shift+N");add("Odak zamanlayıcısı",()=>ShowStudyTools(false),"Ctrl+Shift+T");
        add("İndirmeler",ShowDownloads);add("Odak görünümü",ToggleFullScreen,"F11");
        // TopMost follows the check mark. The app command "pin" flips Checked, which also lands
        // here.
        pinned.CheckedChanged+=(_,_)=>{TopMost=pinned.Checked;SetMessage(TopMost?"Üniversiten diğer pencerelerin üstünde.":"Pencere düzeni normale döndü.");};
        menu.DropDownItems.Add(pinned);
        var zoom=new ToolStripMenuItem("Görünüm boyutu");
        // An amount of 0 means reset to 100%. Otherwise the step is added to the current zoom and
        // clamped by SetZoom. For example, 1.2 plus 0.1 gives 1.3.
        foreach(var (title,amount) in new[]{("Büyüt · Ctrl +",.1),("Küçült · Ctrl −",-.1),("Sıfırla · Ctrl 0",0.0)})
        {var item=new ToolStripMenuItem(title);item.Click+=(_,_)=>SetZoom(amount==0?1:CurrentZoom+amount);zoom.DropDownItems.Add(item);}
        menu.DropDownItems.Add(zoom);menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(login);add("Google ile giriş",()=>ConnectAccount(true));
        // Opens the current page externally only when it is on the trusted site; otherwise it
        // opens the home page.
        add("Bu sayfayı tarayıcıda aç",()=>OpenBrowser(BridgeProtocol.TrustedSite(web.CoreWebView2?.Source)==true?web.CoreWebView2.Source:"https://zenvora.com"));
        add("Geri",()=>{if(web.CoreWebView2?.CanGoBack==true)web.CoreWebView2.GoBack();},"Alt+←");
        add("İleri",()=>{if(web.CoreWebView2?.CanGoForward==true)web.CoreWebView2.GoForward();},"Alt+→");
        add("Sayfayı yeniden yükle",Reload,"Ctrl+R");
        add("Uygulama hakkında",ShowAbout);
        add("Çıkış",Close,"Alt+F4");
    }

    /// <summary>
    /// Entries for the command palette, produced lazily each time a palette is created.
    /// </summary>
    IEnumerable<WorkspaceCommand> Commands()
    {
        yield return new("Çalışma masam","Kaldığın yerden devam et","Ctrl+1",()=>Navigate("https://zenvora.com/hesabim"));
        yield return new("Dersler ve sorular","Dersleri ve çıkmış soruları ara","Ctrl+2",()=>Navigate("https://zenvora.com/cikmis-sorular"));
        yield return new("Not panom","Hesabına kaydedilen ders notların","Ctrl+3",()=>Navigate("https://zenvora.com/hesabim/notlar"));
        yield return new("Sınav oluştur","Süreli veya serbest soru çalışması","",()=>Navigate("https://zenvora.com/hesabim/calisma"));
        yield return new("Topluluk","Paylaşımlar, ders grupları ve bildirimler","",()=>Navigate("https://zenvora.com/topluluk"));
        yield return new("Kısa videolar","AUZEF videolarını konu ve derse göre keşfet","",()=>Navigate("https://zenvora.com/reels"));
        yield return new("Bu cihazdaki notlar","İnternet olmadan hızlı not al","Ctrl+Shift+N",()=>ShowStudyTools(true));
        yield return new("Odak zamanlayıcısı","Çalışma ve mola süreni yönet","Ctrl+Shift+T",()=>ShowStudyTools(false));
        yield return new("Odak görünümü","Çalışma alanını tam ekran kullan","F11",ToggleFullScreen);
        yield return new("İndirmeler","İlerlemeyi gör, duraklat veya iptal et","",ShowDownloads);
        yield return new("Ana site","Üniversiten ana sayfasına dön","",()=>Navigate("https://zenvora.com/"));
        yield return new("Yönetim","Yönetici hesabıyla analiz ve denetim","",()=>Navigate("https://zenvora.com/yonetim"));
        yield return new("Hesabını bağla","Normal tarayıcından güvenli giriş","",()=>ConnectAccount());
        yield return new("Google ile giriş","Google hesabınla tarayıcıda giriş ve uygulamaya dön","",()=>ConnectAccount(true));
    }

    /// <summary>
    /// Keeps at most one palette. An open one is brought forward, and a closed one is disposed and
    /// forgotten so the next call builds a fresh one.
    /// </summary>
    void ShowPalette()
    {
        if(palette is not null&&!palette.IsDisposed){palette.Activate();return;}
        palette=new(Commands());
        palette.FormClosed+=(_,_)=>{palette?.Dispose();palette=null;};
        palette.Show(this);
    }

    /// <summary>
    /// Shows the downloads window once, owned by this form, and later only activates it.
    /// </summary>
    void ShowDownloads()
    {if(!downloads.Visible)downloads.Show(this);else downloads.Activate();}

    void ShowAbout()
    {
        MessageBox.Show(this,"Üniversiten masaüstü\n\nDersler, sınavlar ve topluluk; bu cihazdaki notlar, odak zamanlayıcısı ve desteklenen medya denetimi.\n\nYerel notlar bu Windows profilinde saklanır. Hesap verilerin internet bağlantısı gerektirir. Güncellemeleri zenvora.com/uygulama adresinden sen kurarsın.","Üniversiten",MessageBoxButtons.OK,MessageBoxIcon.Information);
    }

    /// <summary>
    /// The side panel width is the workspace width minus 380, clamped to 300–360. A 1000px
    /// workspace gives 620, which becomes 360; a 600px workspace gives 220, which becomes 300.
    /// Bringing pageArea to the front makes it dock last, so it fills the space beside the panel
    /// instead of under it.
    /// </summary>
    void ShowStudyTools(bool notes)
    {
        studyTools.Width=Math.Min(360,Math.Max(300,workspace.ClientSize.Width-380));studyTools.Visible=true;pageArea.BringToFront();
        if(notes)studyTools.ShowNotes();else studyTools.ShowTimer();
    }

    /// <summary>
    /// Flushes unsaved notes before hiding the panel, then returns focus to the page.
    /// </summary>
    void HideStudyTools()
    {studyTools.FlushPendingNotes();studyTools.Visible=false;web.Focus();}

    /// <summary>
    /// Can be raised by the timer while the window is torn down, hence the disposal check. Minutes
    /// come from TotalMinutes, so an hour is not wrapped: 1:05:09 remaining shows as 65:09.
    /// Negative values are shown as 0.
    /// </summary>
    void UpdateTimerStatus(FocusTimerStatusEventArgs value)
    {
        if(IsDisposed)return;
        timerStatus.Visible=value.State!=FocusTimerState.Ready;
        var minutes=Math.Max(0,(int)value.Remaining.TotalMinutes);var seconds=Math.Max(0,value.Remaining.Seconds);
        timerStatus.Text=value.State==FocusTimerState.Completed?"Odak tamamlandı":$"Odak {minutes:00}:{seconds:00}"+(value.State==FocusTimerState.Paused?" · duraklatıldı":"");
        timerStatus.ToolTipText="Odak zamanlayıcısını aç";
    }

    /// <summary>
    /// A matched key is marked handled and suppressed, and its action is queued with BeginInvoke so
    /// it runs after the key event returns.
    /// </summary>
    void OnApplicationKeyDown(object? sender,KeyEventArgs e)
    {
        if(e.Handled||!Shortcut(e.KeyCode,e.Modifiers,out var action))return;
        e.Handled=true;e.SuppressKeyPress=true;BeginInvoke(()=>DispatchShortcut(action));
    }

    /// <summary>
    /// Catches shortcuts before the focused child control sees them. Bit 30 of the key message's
    /// lParam is the previous key state, so auto-repeats of a held key are swallowed without
    /// running the action again.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg,Keys keyData)
    {
        if(!Shortcut(keyData&Keys.KeyCode,keyData&Keys.Modifiers,out var action))return base.ProcessCmdKey(ref msg,keyData);
        if((msg.LParam.ToInt64()&0x40000000L)==0&&!IsDisposed)BeginInvoke(()=>DispatchShortcut(action));
        return true;
    }

    /// <summary>
    /// Pure mapping from a key and the exact modifier set to an action name. It returns false with
    /// an empty name when nothing matches. Zoom-in accepts Ctrl or Ctrl+Shift with either plus key.
    /// </summary>
    internal static bool Shortcut(Keys key,Keys modifiers,out string action)
    {
        action="";
        if(modifiers==Keys.None&&key==Keys.F11)action="focus";
        else if(modifiers==Keys.Control&&key==Keys.K)action="commandPalette";
        else if(modifiers==(Keys.Control|Keys.Shift)&&key==Keys.N)action="notes";
        else if(modifiers==(Keys.Control|Keys.Shift)&&key==Keys.T)action="timer";
        else if(modifiers==Keys.Control&&key==Keys.D1)action="route1";
        else if(modifiers==Keys.Control&&key==Keys.D2)action="route2";
        else if(modifiers==Keys.Control&&key==Keys.D3)action="route3";
        else if((modifiers==Keys.Control||modifiers==(Keys.Control|Keys.Shift))&&(key==Keys.Add||key==Keys.Oemplus))action="zoomIn";
        else if(modifiers==Keys.Control&&(key==Keys.Subtract||key==Keys.OemMinus))action="zoomOut";
        else if(modifiers==Keys.Control&&(key==Keys.D0||key==Keys.NumPad0))action="zoomReset";
        else if(modifiers==Keys.Alt&&key==Keys.Left)action="back";
        else if(modifiers==Keys.Alt&&key==Keys.Right)action="forward";
        else if(modifiers==Keys.Control&&key==Keys.R)action="reload";
        return action.Length>0;
    }

    /// <summary>
    /// Runs a matched shortcut. Route shortcuts are skipped while the user is typing in the notes
    /// panel, in a native text box, or in an editable element inside the page. Back, forward and
    /// reload are handled here because RunShellAction has no cases for them; every other action
    /// goes to RunShellAction.
    /// </summary>
    async void DispatchShortcut(string action)
    {
        if(IsDisposed||closing)return;
        if(action.StartsWith("route",StringComparison.Ordinal))
        {
            // && binds tighter than ||, so focus anywhere in the study tools panel blocks the
            // route on its own.
            if(studyTools.ContainsFocus||ContainsFocus&&(ActiveControl is TextBoxBase))return;
            // Captured before the script runs. If a navigation happens meanwhile, the epoch
            // changes and the route is dropped.
            var epoch=documentEpoch;
            if(web.ContainsFocus&&web.CoreWebView2!=null)
            {
                // The script walks through shadow roots to the real focused element.
                // ExecuteScriptAsync returns JSON, so true comes back as the string "true". A
                // script failure also drops the route.
                try{const string script="(() => { let e = document.activeElement; while (e && e.shadowRoot && e.shadowRoot.activeElement) e = e.shadowRoot.activeElement; return !!e && (e.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(e.tagName)); })()";if(await web.CoreWebView2.ExecuteScriptAsync(script)=="true"||epoch!=documentEpoch||IsDisposed)return;}catch(Exception){return;}
            }
            // route1, route2 and route3 open the same three pages as the Ctrl+1–3 entries in
            // Commands.
            var path=action=="route1"?"/hesabim":action=="route2"?"/cikmis-sorular":"/hesabim/notlar";
            Navigate("https://zenvora.com"+path);return;
        }
        if(action=="back"){if(web.CoreWebView2?.CanGoBack==true)web.CoreWebView2.GoBack();return;}
        if(action=="forward"){if(web.CoreWebView2?.CanGoForward==true)web.CoreWebView2.GoForward();return;}
        if(action=="reload"){Reload();return;}
        RunShellAction(action);
    }

    /// <summary>
    /// Shared by shortcut dispatch and ExecuteAppRequest. It returns false for unknown actions or
    /// while closing, so the app protocol can report a failure. "status" does nothing but succeeds,
    /// so the page gets the current window state in the success reply.
    /// </summary>
    internal bool RunShellAction(string action)
    {
        if(IsDisposed||closing)return false;
        switch(action)
        {
            case "status":return true;
            case "notes":ShowStudyTools(true);break;
            case "timer":ShowStudyTools(false);break;
            case "focus":ToggleFullScreen();break;
            case "commandPalette":ShowPalette();break;
            case "downloads":ShowDownloads();break;
            case "zoomIn":SetZoom(CurrentZoom+0.1);break;
            case "zoomOut":SetZoom(CurrentZoom-0.1);break;
            case "zoomReset":SetZoom(1);break;
            case "pin":pinned.Checked=!pinned.Checked;break;
            case "login":ConnectAccount();break;
            case "googleLogin":ConnectAccount(true);break;
            default:return false;
        }
        return true;
    }

    /// <summary>
    /// Before WebView2 exists the stored preference is the zoom; afterwards the control's own
    /// factor is.
    /// </summary>
    double CurrentZoom=>web.CoreWebView2==null?preferences.Zoom:web.ZoomFactor;

    /// <summary>
    /// Clamps and stores the zoom, and applies it to the control only once WebView2 exists;
    /// Initialize reapplies the stored value then. The label rounds the value, so 1.25 shows as
    /// 125%.
    /// </summary>
    void SetZoom(double value)
    {
        value=DesktopPreferences.BoundedZoom(value);preferences.SetZoom(value);
        if(web.CoreWebView2!=null)web.ZoomFactor=value;
        zoomStatus.Text=$"{value*100:0}%";
        if(!preferences.PersistenceAvailable)SetMessage("Görünüm değişti; ayarlar bu cihazda kaydedilemedi.");
    }

    /// <summary>
    /// Entering focus view saves the bounds, using RestoreBounds when maximized or minimized. The
    /// window is switched to Normal first so a borderless form can cover the whole monitor, taskbar
    /// included. Leaving it clamps the saved bounds onto the current screens and restores a
    /// minimized state as Normal.
    /// </summary>
    void ToggleFullScreen()
    {
        if(!fullScreen)
        {
            previousBounds=WindowState==FormWindowState.Normal?Bounds:RestoreBounds;previousState=WindowState;previousBorder=FormBorderStyle;
            WindowState=FormWindowState.Normal;FormBorderStyle=FormBorderStyle.None;Bounds=Screen.FromControl(this).Bounds;
            toolbar.Visible=status.Visible=false;fullScreen=true;
        }
        else
        {
            FormBorderStyle=previousBorder;Bounds=DesktopPreferences.VisibleBounds(previousBounds,[..Screen.AllScreens.Select(screen=>screen.WorkingArea)],new(1280,860));
            WindowState=previousState==FormWindowState.Minimized?FormWindowState.Normal:previousState;
            toolbar.Visible=status.Visible=true;fullScreen=false;
        }
        focus.Checked=fullScreen;web.Focus();
    }

    void SetMessage(string text){if(!IsDisposed)message.Text=text;}

    /// <summary>
    /// Only URLs accepted by SafeExternalUrl are handed to the shell's default handler. The bool
    /// result lets ConnectAccount fail when no browser opens.
    /// </summary>
    bool OpenBrowser(string url)
    {
        if(!BridgeProtocol.SafeExternalUrl(url)){SetMessage("Bu bağlantı açılamıyor.");return false;}
        try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});return true;}
        catch(Exception){SetMessage("Tarayıcı açılamadı. Bağlantıyı tarayıcıdan açabilirsin.");return false;}
    }

    /// <summary>
    /// Silently does nothing before WebView2 exists or for a URL outside the trusted site.
    /// </summary>
    void Navigate(string url){if(web.CoreWebView2!=null&&BridgeProtocol.TrustedSite(url))web.CoreWebView2.Navigate(url);}

    /// <summary>
    /// After the browser process exits, the control can no longer be reused. The bridge state is
    /// reset, the control is replaced, and Initialize runs again; loading is cleared first so that
    /// Initialize is not blocked. Otherwise the page reloads, or setup is retried when WebView2 was
    /// never created.
    /// </summary>
    void Reload()
    {
        if(IsDisposed||closing)return;
        try
        {
            if(browserProcessFailed)
            {
                ready=false;documentEpoch++;ledger.Clear();ClearAppRequests();authCancellation?.Cancel();
                pageArea.Controls.Remove(web);web.Dispose();web=CreateWebView();
                // The new control also needs the shortcut handler. SendToBack keeps it beneath the
                // offline panel that is still on screen after the crash.
                web.KeyDown+=OnApplicationKeyDown;pageArea.Controls.Add(web);web.SendToBack();
                browserProcessFailed=false;loading=false;Initialize();return;
            }
            if(web.CoreWebView2!=null){SetMessage("Yeniden bağlanılıyor…");web.CoreWebView2.Reload();}
            else Initialize();
        }
        catch(Exception){SetMessage("Sayfa yeniden açılamadı. Uygulamayı yeniden başlatabilirsin.");}
    }

    /// <summary>
    /// Replaces any existing offline overlay with a card that offers retry, opening the page
    /// externally and the local tools. It is removed by ClearOffline after a successful navigation.
    /// </summary>
    void ShowOffline(string title,string detail)
    {
        offlinePanel?.Dispose();
        offlinePanel=new(){Dock=DockStyle.Fill,BackColor=Color.FromArgb(246,247,249),Padding=new(32)};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
        // The 50% rows around an auto-sized row center the card vertically, and Anchor None
        // centers it horizontally.
        layout.RowStyles.Add(new(SizeType.Percent,50));layout.RowStyles.Add(new(SizeType.AutoSize));layout.RowStyles.Add(new(SizeType.Percent,50));
        var card=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.TopDown,WrapContents=false,Anchor=AnchorStyles.None,BackColor=Color.White,Padding=new(28)};
        card.Controls.Add(new Label{Text=title,AutoSize=true,Font=new("Segoe UI",18,FontStyle.Bold),ForeColor=Color.FromArgb(25,42,69),Margin=new(0,0,0,12)});
        card.Controls.Add(new Label{Text=detail+"\n\nBu cihazdaki notların ve odak zamanlayıcın bağlantı olmadan da kullanılabilir.",AutoSize=true,MaximumSize=new(470,0),ForeColor=Color.FromArgb(91,106,126),Margin=new(0,0,0,20)});
        var actions=new FlowLayoutPanel{AutoSize=true,WrapContents=true,MaximumSize=new(470,0),Margin=new(0)};
        void action(string text,Action run){var button=new Button{Text=text,AutoSize=true,Padding=new(8,4,8,4),Margin=new(0,0,8,8)};button.Click+=(_,_)=>run();actions.Controls.Add(button);}
        // Opening in the browser uses the last remembered route, so the user lands where they
        // were.
        action("Yeniden dene",Reload);action("Tarayıcıdan aç",()=>OpenBrowser("https://zenvora.com"+preferences.LastRoute));
        action("Hızlı not",()=>ShowStudyTools(true));action("Zamanlayıcı",()=>ShowStudyTools(false));
        card.Controls.Add(actions);
        layout.Controls.Add(card,0,1);offlinePanel.Controls.Add(layout);pageArea.Controls.Add(offlinePanel);offlinePanel.BringToFront();
    }

    void ClearOffline(){offlinePanel?.Dispose();offlinePanel=null;}

    /// <summary>
    /// Hides the web view and disables sign-in on every call, but builds the panel only once.
    /// Initialize disposes the panel when setup later succeeds. Each button's click is chosen by
    /// its caption, so a renamed caption must be renamed in the handler too.
    /// </summary>
    void RuntimeHelp()
    {
        web.Visible=false;login.Enabled=false;SetMessage("WebView2 Runtime gerekiyor.");if(runtimePanel!=null)return;
        runtimePanel=new Panel{Dock=DockStyle.Fill,Padding=new(40),BackColor=Color.White};
        var label=new Label{AutoSize=false,Height=160,Dock=DockStyle.Top,Font=new("Segoe UI",12),Text="Üniversiten masaüstü için Microsoft Edge WebView2 Runtime gerekiyor.\n\nMicrosoft’un resmi sayfasından Evergreen Runtime’ı kurduktan sonra yeniden deneyebilirsin. Bu cihazdaki notlarını ve zamanlayıcıyı şimdiden kullanabilirsin."};
        var links=new FlowLayoutPanel{Dock=DockStyle.Top,Height=110,WrapContents=true};
        foreach(var text in new[]{"Microsoft WebView2 sayfası","Tarayıcıdan aç","Yeniden dene","Hızlı not","Zamanlayıcı"})
        {
            var button=new Button{AutoSize=true,Text=text};
            button.Click+=(_,_)=>{if(text=="Microsoft WebView2 sayfası")OpenBrowser(RuntimeUrl);else if(text=="Tarayıcıdan aç")OpenBrowser("https://zenvora.com");else if(text=="Yeniden dene")Initialize();else if(text=="Hızlı not")ShowStudyTools(true);else ShowStudyTools(false);};
            links.Controls.Add(button);
        }
        runtimePanel.Controls.Add(links);runtimePanel.Controls.Add(label);pageArea.Controls.Add(runtimePanel);runtimePanel.BringToFront();
    }

    /// <summary>
    /// Guarded against running twice at once and against running after WebView2 exists. Every
    /// handler is attached before the first Navigate, so the first page already passes the
    /// navigation checks. loading is always cleared in finally, so a failed attempt can be retried.
    /// </summary>
    async Task Initialize()
    {
        if(loading||IsDisposed||web.CoreWebView2!=null)return;
        if(!Program.RuntimeAvailable()){RuntimeHelp();return;}
        loading=true;SetMessage("Çalışma alanın açılıyor…");
        try
        {
            // The browser profile lives under the app's own folder, separate from the user's
            // browser.
            var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(profileDirectory,"WebView2"));
            var options=environment.CreateCoreWebView2ControllerOptions();
            // Setting this option can throw, and the failure is ignored so startup continues.
            try{options.AllowHostInputProcessing=true;}catch(Exception){}
            await web.EnsureCoreWebView2Async(environment,options);
            // The window can close while WebView2 starts, so setup stops there.
            if(IsDisposed)return;
            var core=web.CoreWebView2??throw new InvalidOperationException("WebView2 açılamadı.");
            // Host objects, dev tools and the status bar are off, and web messages are the only
            // bridge to the page.
            core.Settings.AreHostObjectsAllowed=false;core.Settings.IsWebMessageEnabled=true;
            core.Settings.IsStatusBarEnabled=false;core.Settings.AreDevToolsEnabled=false;
            core.NavigationStarting+=OnNavigationStarting;
            // Marks the document trusted as soon as content starts loading, so the page's first
            // messages are not rejected.
            core.ContentLoading+=(_,_)=>ready=BridgeProtocol.TrustedSite(core.Source);
            core.NavigationCompleted+=(_,e)=>
            {
                // Completions of navigations cancelled by OnNavigationStarting are consumed here
                // and change nothing.
                if(interceptedNavigations.Remove(e.NavigationId))return;
                ready=e.IsSuccess&&BridgeProtocol.TrustedSite(core.Source);
                if(e.IsSuccess)
                {
                    ClearOffline();preferences.RememberRoute(core.Source);SetMessage("Çalışma alanın hazır");
                }
                else if(e.WebErrorStatus!=CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    // Failures other than a cancelled operation show the offline card.
                    SetMessage("Sayfa bağlantısı kurulamadı");
                    ShowOffline("Sayfa açılamadı","İnternet bağlantını kontrol edip tekrar deneyebilirsin. Hesap verileri bağlantı gelince açılacak.");
                }
            };
            // Records route changes that happen without a new navigation, but only for a ready,
            // trusted page.
            core.SourceChanged+=(_,_)=>{if(ready&&BridgeProtocol.TrustedSite(core.Source))preferences.RememberRoute(core.Source);};
            core.WebMessageReceived+=OnWebMessage;
            // Clamps zoom changes made inside the page, such as Ctrl+wheel. Writing the clamped
            // value back raises this event again, but then the difference is under 0.001, so the
            // loop stops.
            web.ZoomFactorChanged+=(_,_)=>
            {
                if(IsDisposed||closing)return;
                var value=DesktopPreferences.BoundedZoom(web.ZoomFactor);
                if(Math.Abs(web.ZoomFactor-value)>0.001)web.ZoomFactor=value;
                if(Math.Abs(preferences.Zoom-value)>0.001)preferences.SetZoom(value);
                zoomStatus.Text=$"{value*100:0}%";
            };
            // No popup window is ever created. Only user-initiated requests act: sign-in URLs
            // start native sign-in (Google when the path is the Google OAuth one), trusted URLs
            // open in place, and anything else goes to OpenBrowser.
            core.NewWindowRequested+=(_,e)=>
            {
                e.Handled=true;if(!e.IsUserInitiated)return;
                if(BridgeProtocol.RequiresNativeLogin(e.Uri))_=ConnectAccount(new Uri(e.Uri).AbsolutePath=="/api/oauth/google");
                else if(BridgeProtocol.TrustedSite(e.Uri))Navigate(e.Uri);
                else OpenBrowser(e.Uri);
            };
            // Every external URI scheme is refused.
            core.LaunchingExternalUriScheme+=(_,e)=>{e.Cancel=true;SetMessage("Bu bağlantıyı güvenli HTTPS adresinden açabilirsin.");};
            core.DownloadStarting+=OnDownload;
            // Reacts only to process exits and an unresponsive renderer. browserProcessFailed is
            // set only when the browser process itself exited; that tells Reload to rebuild the
            // control instead of reloading it.
            core.ProcessFailed+=(_,e)=>
            {
                if(e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive))return;
                browserProcessFailed=e.ProcessFailedKind==CoreWebView2ProcessFailedKind.BrowserProcessExited;ready=false;documentEpoch++;ledger.Clear();ClearAppRequests();
                SetMessage("Sayfa işlemi durdu");ShowOffline("Çalışma alanı durdu","Sayfayı yeniden yükleyerek devam edebilirsin. Yerel araçların kullanılabilir durumda.");
            };
            // Removes a runtime help panel left by an earlier failed attempt.
            runtimePanel?.Dispose();runtimePanel=null;web.Visible=true;login.Enabled=true;
            SetZoom(preferences.Zoom);core.Navigate("https://zenvora.com"+preferences.LastRoute);
        }
        catch(Exception)
        {
            // Any setup failure falls back to the runtime help panel.
            ready=false;RuntimeHelp();SetMessage("Çalışma alanı açılamadı. Runtime kurulumunu kontrol edip yeniden deneyebilirsin.");
        }
        finally{loading=false;}
    }

    /// <summary>
    /// An untrusted target is cancelled and opened externally, but only when the user started it. A
    /// sign-in URL is cancelled and handed to ConnectAccount. Any other navigation starts a new
    /// document: ready drops, the epoch is bumped and pending requests are forgotten, so replies
    /// meant for the old page are not delivered.
    /// </summary>
    void OnNavigationStarting(object? sender,CoreWebView2NavigationStartingEventArgs e)
    {
        if(!BridgeProtocol.TrustedSite(e.Uri))
        {RememberInterceptedNavigation(e.NavigationId);e.Cancel=true;if(e.IsUserInitiated)OpenBrowser(e.Uri);return;}
        if(BridgeProtocol.RequiresNativeLogin(e.Uri))
        {RememberInterceptedNavigation(e.NavigationId);e.Cancel=true;_=ConnectAccount(new Uri(e.Uri).AbsolutePath=="/api/oauth/google");return;}
        ready=false;documentEpoch++;ledger.Clear();ClearAppRequests();SetMessage("Sayfa açılıyor…");
    }

    /// <summary>
    /// Capped at 32 ids. Adding a 33rd clears the whole set first, and later completions for the
    /// cleared ids are then handled normally.
    /// </summary>
    void RememberInterceptedNavigation(ulong id)
    {
        if(interceptedNavigations.Count>=32)interceptedNavigations.Clear();
        interceptedNavigations.Add(id);
    }

    /// <summary>
    /// A reply may be sent only while the window is alive, the page is ready, no navigation has
    /// happened since the message arrived, and the sender's source still matches the current
    /// document.
    /// </summary>
    bool Trusted(string source,long epoch)=>!IsDisposed&&ready&&documentEpoch==epoch&&BridgeProtocol.TrustedDocument(source,web.CoreWebView2?.Source);

    /// <summary>
    /// Counts the request as in flight until the media service returns. The service gets a check
    /// that fails once the deadline passes or the document changes.
    /// </summary>
    async Task<DeviceReply> Track(DeviceRequest request,string source,long epoch,CancellationToken deadline)
    {
        pendingRequests++;
        try{return await media.Handle(request,()=>!deadline.IsCancellationRequested&&Trusted(source,epoch));}
        finally{pendingRequests--;}
    }

    /// <summary>
    /// async void, so every exception is caught at the end and a bad message cannot crash the
    /// window. The epoch is captured on arrival. App protocol messages are handled first;
    /// everything else is parsed as a media request.
    /// </summary>
    async void OnWebMessage(object? sender,CoreWebView2WebMessageReceivedEventArgs e)
    {
        var source=e.Source;var epoch=documentEpoch;if(!Trusted(source,epoch))return;
        try
        {
            var payload=e.WebMessageAsJson;
            if(DesktopAppProtocol.Handles(payload))
            {
                await HandleAppRequest(payload,source,epoch);return;
            }
            // An unparseable request that still carries an id gets a 400 reply; one without an id
            // is dropped.
            if(!BridgeProtocol.TryParse(payload,out var request,out var rejectedId)){if(rejectedId!=null)Send(BridgeProtocol.Failure(rejectedId,"Geçersiz oynatıcı isteği.",400,true),source,epoch);return;}
            // With 8 requests in flight, new ones are refused with 429.
            if(pendingRequests>=8){Send(BridgeProtocol.Failure(request.Id,"Oynatıcı meşgul. Biraz sonra tekrar dene.",429,true),source,epoch);return;}
            // The token fires after 4 s and the wait below gives up at 4.2 s. The timeout path
            // also cancels the token, so the media check stops passing, and the page gets a 503.
            using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // The ledger gets a factory that starts Track, not a task that is already running.
            var task=ledger.Dispatch(request,()=>Track(request,source,epoch,deadline.Token));
            DeviceReply result;
            try{result=await task.WaitAsync(TimeSpan.FromMilliseconds(4200));}
            catch(TimeoutException){deadline.Cancel();result=BridgeProtocol.Failure(request.Id,"Windows oynatıcı yanıt vermiyor. Daha sonra tekrar dene.",503,false);}
            Send(result,source,epoch);
        }
        catch(Exception){}
    }

    /// <summary>
    /// Forgets request ids so a new document can reuse them. Tasks already running are not stopped,
    /// but their replies fail the trust check because the epoch has moved.
    /// </summary>
    void ClearAppRequests()
    {
        appRequestIds.Clear();appRequestOrder.Clear();
    }

    /// <summary>
    /// A malformed request with an id gets 400. A known id sent with a different action gets 409. A
    /// known id with the same action awaits the task already stored, so a resent message never runs
    /// twice. A new id is stored, and the oldest is evicted beyond 256: the 257th id pushes out the
    /// first.
    /// </summary>
    async Task HandleAppRequest(string raw,string source,long epoch)
    {
        if(!DesktopAppProtocol.TryParse(raw,out var request,out var rejectedId))
        {
            if(rejectedId!=null&&Trusted(source,epoch))
                web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(DesktopAppProtocol.Failure(rejectedId,"Geçersiz uygulama isteği.",400),BridgeProtocol.Json));
            return;
        }
        if(appRequestIds.TryGetValue(request.Id,out var known))
        {
            if(known.Action!=request.Action)
            {
                if(Trusted(source,epoch))
                    web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(DesktopAppProtocol.Failure(request.Id,"İstek kimliği tekrar kullanıldı.",409),BridgeProtocol.Json));
                return;
            }
        }
        else
        {
            known=(request.Action,ExecuteAppRequest(request));
            appRequestIds.Add(request.Id,known);appRequestOrder.Enqueue(request.Id);
            while(appRequestOrder.Count>256)appRequestIds.Remove(appRequestOrder.Dequeue());
        }
        var result=await known.Task;
        if(Trusted(source,epoch))
            web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(result,BridgeProtocol.Json));
    }

    /// <summary>
    /// For sign-in, the reply waits only until the browser has been opened, not until sign-in
    /// finishes. RunContinuationsAsynchronously keeps this continuation from running inside
    /// ConnectAccount's callback. Errors map to the exception's own status, to 409 for a cancel,
    /// and to 502 for anything else. Success reports focus view, pinning and zoom.
    /// </summary>
    async Task<AppReply> ExecuteAppRequest(AppRequest request)
    {
        if(request.Action is "login" or "googleLogin")
        {
            var started=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _=ConnectAccount(request.Action=="googleLogin",started);
            try{await started.Task;}
            catch(NativeAuthenticationException error){return DesktopAppProtocol.Failure(request.Id,error.Message,error.Status);}
            catch(OperationCanceledException){return DesktopAppProtocol.Failure(request.Id,"Giriş iptal edildi. Yeniden deneyebilirsin.",409);}
            catch(Exception){return DesktopAppProtocol.Failure(request.Id,"Giriş başlatılamadı. Yeniden deneyebilirsin.",502);}
        }
        else if(!RunShellAction(request.Action))return DesktopAppProtocol.Failure(request.Id,"Uygulama komutu başlatılamadı.",409);
        return DesktopAppProtocol.Success(request.Id,fullScreen,TopMost,CurrentZoom);
    }

    /// <summary>
    /// Posts a media reply only if the sending document is still the trusted current one.
    /// </summary>
    void Send(DeviceReply result,string source,long epoch)
    {
        if(Trusted(source,epoch))web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(result,BridgeProtocol.Json));
    }

    /// <summary>
    /// Cancels the download unless the current page is trusted and the URL passes SafeExternalUrl.
    /// The deferral holds the download while the modal save dialog is open, and finally always
    /// completes it. Handled hides WebView2's own download UI, and the downloads window tracks
    /// progress.
    /// </summary>
    void OnDownload(object? sender,CoreWebView2DownloadStartingEventArgs e)
    {
        if(!BridgeProtocol.TrustedSite(web.CoreWebView2?.Source)||!BridgeProtocol.SafeExternalUrl(e.DownloadOperation.Uri)){e.Cancel=true;return;}
        var deferral=e.GetDeferral();
        try
        {
            using var dialog=new SaveFileDialog{FileName=Path.GetFileName(e.ResultFilePath),OverwritePrompt=true,RestoreDirectory=true,Title="Dosyayı kaydet"};
            if(dialog.ShowDialog(this)!=DialogResult.OK){e.Cancel=true;return;}
            e.ResultFilePath=dialog.FileName;e.Handled=true;downloads.Track(e.DownloadOperation,dialog.FileName);SetMessage("İndirme başladı · Uygulama menüsünden takip edebilirsin.");
        }
        catch(Exception){e.Cancel=true;SetMessage("Dosya kaydedilemedi.");}
        finally{deferral.Complete();}
    }

    /// <summary>
    /// Runs one sign-in at a time, and only while WebView2 is ready. started, when given, completes
    /// once the browser opens, or fails with the reason. The session returned by sessionClient is
    /// written as an HttpOnly, Secure, Lax cookie that expires MaxAge seconds from now. It is then
    /// read back and must match exactly, or sign-in fails.
    /// </summary>
    async Task ConnectAccount(bool preferGoogle=false,TaskCompletionSource<bool>? started=null)
    {
        if(authCancellation is not null)
        {
            var error=new NativeAuthenticationException("Bir giriş işlemi zaten bekleniyor. Tarayıcıdaki onayı tamamla veya Girişi iptal et düğmesini kullan.",409);
            started?.TrySetException(error);ShowAuthError(error.Message);return;
        }
        if(IsDisposed||closing||web.CoreWebView2==null)
        {
            started?.TrySetException(new NativeAuthenticationException("Çalışma alanı henüz hazır değil. Sayfa açılınca yeniden deneyebilirsin.",409));return;
        }
        using var cancellation=new CancellationTokenSource();
        authCancellation=cancellation;login.Enabled=false;cancelLogin.Visible=true;authNotice.Visible=false;SetMessage("Giriş bağlantısı hazırlanıyor…");
        try
        {
            var session=await sessionClient.Connect(url=>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // Runs from sessionClient when the sign-in page must open. Throwing here aborts
                // the sign-in with a 502 message.
                if(IsDisposed||closing||!OpenBrowser(url))
                    throw new NativeAuthenticationException("Giriş için tarayıcı açılamadı. Varsayılan tarayıcını kontrol edip yeniden deneyebilirsin.",502);
                started?.TrySetResult(true);
            },SetMessage,cancellation.Token,preferGoogle);
            // A cancel or close during the wait stops before the cookie is touched.
            if(IsDisposed||cancellation.IsCancellationRequested){started?.TrySetCanceled();return;}
            var cookieManager=web.CoreWebView2.CookieManager;
            // Any old session cookie is removed before the new one is written.
            cookieManager.DeleteCookies("zenvora_session","https://zenvora.com");
            var cookie=cookieManager.CreateCookie("zenvora_session",session.Token,"zenvora.com","/");
            cookie.IsHttpOnly=true;cookie.IsSecure=true;cookie.SameSite=CoreWebView2CookieSameSiteKind.Lax;
            cookie.Expires=DateTime.UtcNow.AddSeconds(session.MaxAge);cookieManager.AddOrUpdateCookie(cookie);
            var cookies=await cookieManager.GetCookiesAsync("https://zenvora.com/api/auth");
            if(IsDisposed||cancellation.IsCancellationRequested)return;
            if(!cookies.Any(value=>value.Name=="zenvora_session"&&value.Value==session.Token&&value.IsHttpOnly&&value.IsSecure&&value.Path=="/"))
                throw new NativeAuthenticationException("Onaylanan oturum uygulamaya kaydedilemedi. Uygulamayı yeniden açıp giriş yapabilirsin.",502);
            Navigate("https://zenvora.com/hesabim");SetMessage("Giriş tamamlandı.");
        }
        catch(OperationCanceledException)
        {
            started?.TrySetCanceled();
            // A cancellation that did not come from our own token is reported as the sign-in
            // timing out.
            ShowAuthError(cancellation.IsCancellationRequested?"Giriş iptal edildi. Tekrar başlatabilirsin.":"Giriş süresi doldu. Tekrar başlatabilirsin.");
        }
        catch(NativeAuthenticationException error)
        {
            started?.TrySetException(error);ShowAuthError(error.Message);
        }
        catch(Exception)
        {
            var error=new NativeAuthenticationException("Giriş tamamlanamadı. Tarayıcı onayını kontrol edip tekrar başlatabilirsin.",502);
            started?.TrySetException(error);ShowAuthError(error.Message);
        }
        finally
        {
            // Cleared in finally so the next sign-in is allowed whatever the outcome; the login
            // buttons are reset only while the window still exists.
            authCancellation=null;
            if(!IsDisposed)
            {
                login.Enabled=true;cancelLogin.Visible=false;
            }
        }
    }

    /// <summary>
    /// Shows the error in both the status bar and the banner above the page. It is skipped while
    /// closing.
    /// </summary>
    void ShowAuthError(string text)
    {
        if(IsDisposed||closing)return;
        SetMessage(text);authNoticeText.Text=text;authNotice.Visible=true;
    }

    /// <summary>
    /// Unsaved notes and active downloads each need a Yes (No is the default); otherwise the close
    /// is cancelled, and for notes the notes panel is shown. Saved bounds come from before focus
    /// view when it is on. closing is set last, so a cancelled close leaves everything working.
    /// </summary>
    void OnClosing(object? sender,FormClosingEventArgs e)
    {
        if(!studyTools.FlushPendingNotes()&&MessageBox.Show(this,"Son not değişiklikleri bu cihazda kaydedilemedi. Kaydedilmeyen değişikliklerle birlikte uygulamadan çıkmak istiyor musun?","Notların kaydedilemedi",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)
        {e.Cancel=true;ShowStudyTools(true);return;}
        if(downloads.HasActiveDownloads&&MessageBox.Show(this,"Devam eden veya duraklatılan indirmeler var. Uygulamayı kapatırsan bu indirmeler duracak. Yine de çıkmak istiyor musun?","İndirmeler sürüyor",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)
        {e.Cancel=true;return;}
        var bounds=fullScreen?previousBounds:WindowState==FormWindowState.Normal?Bounds:RestoreBounds;
        preferences.SetWindow(bounds,fullScreen?previousState==FormWindowState.Maximized:WindowState==FormWindowState.Maximized);
        closing=true;
    }

    /// <summary>
    /// Runs after the form closes. The epoch bump and the cleared ready flag make any pending async
    /// reply fail its trust check; the running sign-in is cancelled, and the owned windows and the
    /// web view are disposed.
    /// </summary>
    void CleanUp()
    {
        ready=false;documentEpoch++;ledger.Clear();ClearAppRequests();interceptedNavigations.Clear();authCancellation?.Cancel();sessionClient.Dispose();
        palette?.Dispose();downloads.Dispose();studyTools.Dispose();
        web.Dispose();
    }
}
