/*
 * Hosts one web server's pages in WebView2 windows and allows one running instance per server
 * address. Main can switch to a localhost http test server with its own data folder. It then
 * either wakes the instance already running or opens the main window. Every window reuses one
 * WebView2 environment, which the first window creates when it loads. Links to other hosts open in
 * the system shell. When a page opens a popup, a new CuaSo takes over that request through a
 * deferral.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class UngDung
{
    /// <summary>
    /// Base address: in-app navigation is compared with its scheme and authority, and the authority
    /// also names the mutex and the wake-up message.
    /// </summary>
    static public Uri Goc = new Uri("https://may-chu.example/");
    /// <summary>
    /// Per-user folder holding WebView2 data and the saved window bounds; a test run nests a "thu"
    /// subfolder so it keeps separate state.
    /// </summary>
    static public string ThuMuc = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QLDA");
    public const string PhienBan = "1.0.0";
    /// <summary>
    /// Null until the first window's KhoiDong creates it; later windows pass the same environment
    /// to EnsureCoreWebView2Async.
    /// </summary>
    static public CoreWebView2Environment MoiTruong;
    /// <summary>
    /// Id from RegisterWindowMessage; 0 means registration failed, and WndProc then ignores it.
    /// </summary>
    static public int TinHienLen;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterWindowMessage(string ten);
    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr h, int tin, IntPtr w, IntPtr l);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [STAThread]
    static void Main(string[] thamSo)
    {
        // Bản thử chỉ chạy khi được gọi có --thu=ĐỊA_CHỈ, máy chủ thử phải là http trên localhost.
        foreach (var e in thamSo)
            if (e.StartsWith("--thu=") && Uri.TryCreate(e.Substring(6), UriKind.Absolute, out var h)
                && h.Scheme == Uri.UriSchemeHttp && h.Host == "localhost")
            {
                // When several arguments qualify, the last one decides Goc.
                Goc = h;
                ThuMuc = Path.Combine(ThuMuc, "thu");
            }
        // AppUserModelID để thông báo và taskbar nhận đúng tên ứng dụng.
        SetCurrentProcessExplicitAppUserModelID("PeldaNor.QLDA");
        // The authority is part of the name, so a test instance and a normal instance never wake
        // each other.
        TinHienLen = RegisterWindowMessage("QLDA-hien-len-" + Goc.Authority);
        // Session-local mutex owned on creation; a colon is replaced, so "localhost:5000" gives
        // "Local\QLDA-localhost-5000". dauTien is false when another process already holds it.
        using (var mutex = new Mutex(true, @"Local\QLDA-" + Goc.Authority.Replace(':', '-'), out bool dauTien))
        {
            if (!dauTien)
            {
                // Posts to all top-level windows (HWND_BROADCAST), so the running main window gets
                // TinHienLen and comes forward; this process then exits.
                PostMessage((IntPtr)0xFFFF, TinHienLen, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A null request marks the main window, which loads Goc and saves and restores its
            // bounds.
            Application.Run(new CuaSo(null));
        }
    }
    static public bool CuaMay(Uri u)
    {
        return u.Scheme == Goc.Scheme && u.Authority == Goc.Authority;
    }
    // Chỉ chuyển cho hệ thống các địa chỉ http, https, mailto và tel; giao thức khác bị bỏ qua.
    static public void MoNgoai(string dia)
    {
        // Relative or unparsable input is dropped silently.
        if (!Uri.TryCreate(dia, UriKind.Absolute, out var u))
            return;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps
            && u.Scheme != Uri.UriSchemeMailto && u.Scheme != "tel")
            return;
        try
        {
            // Shell execution opens the default handler. Errors are swallowed, so a missing
            // handler never breaks the window.
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception) { }
    }
}

// Một cửa sổ trình duyệt gồm WebView2.
class CuaSo : Form
{
    readonly WebView2 web = new WebView2();
    readonly Panel bao = new Panel();
    readonly Label chu = new Label();
    readonly System.Windows.Forms.Timer henThu = new System.Windows.Forms.Timer();
    /// <summary>
    /// Holds the page's popup request open until this window's WebView2 exists; null for the main
    /// window, as is yeuCau.
    /// </summary>
    readonly CoreWebView2Deferral choMo;
    readonly CoreWebView2NewWindowRequestedEventArgs yeuCau;
    /// <summary>
    /// Holds "X,Y,Width,Height,flag", with flag 1 when maximized.
    /// </summary>
    readonly string tepViTri = Path.Combine(UngDung.ThuMuc, "cua-so.txt");

    public CuaSo(CoreWebView2NewWindowRequestedEventArgs e)
    {
        yeuCau = e;
        // The deferral must be taken now, while the event is being raised, because this window's
        // WebView2 only becomes ready after the asynchronous KhoiDong.
        if (e != null) choMo = e.GetDeferral();

        Text = "QLDA";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new Size(420, 400);
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;

        web.Dock = DockStyle.Fill;
        Controls.Add(web);

        // Banner này hiện khi WebView dính lỗi mạng hoặc lỗi chứng chỉ.
        bao.Dock = DockStyle.Fill;
        bao.BackColor = Color.White;
        bao.Visible = false;
        chu.AutoSize = false;
        chu.Dock = DockStyle.Fill;
        chu.TextAlign = ContentAlignment.MiddleCenter;
        chu.Font = new Font("Segoe UI", 11);
        chu.ForeColor = Color.FromArgb(60, 60, 60);
        var nut = new Button { Text = "Thử lại", Font = new Font("Segoe UI", 10), Dock = DockStyle.Bottom, Height = 48 };
        // Retry always reloads Goc, not the page that failed.
        nut.Click += (s, a) => MoTrang();
        bao.Controls.Add(chu);
        bao.Controls.Add(nut);
        Controls.Add(bao);

        // While the banner shows, a retry runs every 10 seconds; MoTrang stops the timer, and the
        // next failure restarts it through HienBao.
        henThu.Interval = 10_000;
        henThu.Tick += (s, a) => MoTrang();

        // Popups skip saved bounds and open centred at the default size.
        if (e == null) DocViTri();
        Load += async (s, a) => await KhoiDong();
        FormClosing += (s, a) => { if (yeuCau == null) GhiViTri(); };
    }

    async Task KhoiDong()
    {
        try
        {
            if (UngDung.MoiTruong == null)
            {
                var thuMucDuLieu = Path.Combine(UngDung.ThuMuc, "du-lieu");
                Directory.CreateDirectory(thuMucDuLieu);
                // A null browser folder uses the installed runtime; the browser UI language is
                // Vietnamese.
                UngDung.MoiTruong = await CoreWebView2Environment.CreateAsync(null,
                    thuMucDuLieu, new CoreWebView2EnvironmentOptions { Language = "vi-VN" });
            }
            await web.EnsureCoreWebView2Async(UngDung.MoiTruong);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show(this,
                "Máy này thiếu Microsoft Edge WebView2 nên chưa mở được QLDA.\n\nMở trang tải của Microsoft để cài?",
                "QLDA", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                UngDung.MoNgoai("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            Close();
            return;
        }
        catch (Exception loi)
        {
            MessageBox.Show(this, "Chưa mở được QLDA: " + loi.Message, "QLDA", MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (choMo != null) choMo.Complete();
            Close();
            return;
        }

        var wv = web.CoreWebView2;
        wv.Settings.AreDevToolsEnabled = false;
        wv.Settings.IsStatusBarEnabled = false;
        wv.Settings.IsPasswordAutosaveEnabled = false;
        // Appends a suffix such as " QLDA-Windows/1.0.0", so the server can tell requests come
        // from this app.
        wv.Settings.UserAgent += " QLDA-Windows/" + UngDung.PhienBan;

        wv.NavigationStarting += (s, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var u)) return;
            // Only http and https are filtered here; other schemes continue unchanged.
            if (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            {
                if (!UngDung.CuaMay(u))
                {
                    e.Cancel = true;
                    UngDung.MoNgoai(e.Uri);
                }
            }
        };
        wv.NavigationCompleted += (s, e) =>
        {
            if (e.IsSuccess) { HienBao(null); return; }
            switch (e.WebErrorStatus)
            {
                // These statuses change nothing: the banner is not shown and no retry starts.
                case CoreWebView2WebErrorStatus.ConnectionAborted:
                case CoreWebView2WebErrorStatus.OperationCanceled:
                    return;
                case CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect:
                case CoreWebView2WebErrorStatus.CertificateExpired:
                case CoreWebView2WebErrorStatus.CertificateRevoked:
                case CoreWebView2WebErrorStatus.CertificateIsInvalid:
                    // Certificate failures also start the 10-second retry through HienBao.
                    HienBao("Chứng chỉ của máy chủ QLDA không hợp lệ nên chưa mở. Báo người quản trị.");
                    return;
            }
            // Status 0 means no HTTP response arrived. Other failures that have a status code
            // leave the page as is.
            if (e.HttpStatusCode == 0)
                HienBao("Chưa nối được máy chủ QLDA.\n\nMáy này chưa bật «Dùng khi mất mạng» hoặc chưa mở QLDA lần nào lúc có mạng.\nỨng dụng tự thử lại mỗi 10 giây.");
        };
        wv.NewWindowRequested += (s, e) =>
        {
            bool hopLe = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u);
            // External http(s) goes to the shell. So does any other parsed scheme except blob and
            // about. Everything else, including an unparsable address, opens a new CuaSo.
            if (hopLe && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            {
                if (!UngDung.CuaMay(u))
                {
                    e.Handled = true;
                    UngDung.MoNgoai(e.Uri);
                    return;
                }
            }
            if (hopLe && u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps
                && u.Scheme != "blob" && u.Scheme != "about")
            {
                e.Handled = true;
                UngDung.MoNgoai(e.Uri);
                return;
            }
            // The new window keeps the args and their deferral and finishes the request in its own
            // KhoiDong.
            var cua = new CuaSo(e);
            cua.Show();
        };
        wv.DocumentTitleChanged += (s, e) =>
        {
            var t = wv.DocumentTitle;
            // "Báo cáo" becomes "QLDA — Báo cáo"; a title already starting with QLDA is kept as
            // is.
            Text = string.IsNullOrEmpty(t) ? "QLDA" : (t.StartsWith("QLDA") ? t : "QLDA — " + t);
        };
        // window.close() from script closes the form; for the main window, FormClosing then saves
        // its bounds.
        wv.WindowCloseRequested += (s, e) => Close();

        wv.ProcessFailed += (s, e) =>
        {
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                BeginInvoke(new Action(() => { try { wv.Reload(); } catch (Exception) { } }));
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(this, "QLDA gặp lỗi và cần mở lại.", "QLDA");
                    Application.Exit();
                }));
        };

        if (yeuCau != null)
        {
            // The popup's content goes into this WebView2 instead of loading Goc; Complete then
            // releases the page's pending request.
            yeuCau.NewWindow = wv;
            yeuCau.Handled = true;
            choMo.Complete();
        }
        else MoTrang();
    }

    void MoTrang()
    {
        henThu.Stop();
        // Does nothing before WebView2 is initialised, for example a retry click during startup.
        if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(UngDung.Goc.AbsoluteUri);
    }
    void HienBao(string cau)
    {
        // null hides the banner and stops retrying.
        bao.Visible = (cau != null);
        if (cau == null) { henThu.Stop(); return; }
        chu.Text = cau;
        bao.BringToFront();
        henThu.Start();
    }
    protected override void WndProc(ref Message m)
    {
        // Lần mở thứ hai chỉ đánh thức cửa sổ chính đang có.
        if (m.Msg == UngDung.TinHienLen && UngDung.TinHienLen != 0 && yeuCau == null)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }
        base.WndProc(ref m);
    }

    // Nhớ vị trí và kích cỡ cửa sổ qua mỗi lần mở; chỉ dùng lại khi khung còn nằm trên một màn hình.
    void DocViTri()
    {
        try
        {
            var phan = File.ReadAllText(tepViTri).Split(',');
            // A missing file or bad field throws into the catch, so the first run opens maximized.
            var khung = new Rectangle(int.Parse(phan[0]), int.Parse(phan[1]), int.Parse(phan[2]), int.Parse(phan[3]));
            bool namTrenMan = false;
            // Overlapping any part of a screen's working area is enough.
            foreach (var man in Screen.AllScreens) if (man.WorkingArea.IntersectsWith(khung)) namTrenMan = true;
            if (namTrenMan && khung.Width >= MinimumSize.Width && khung.Height >= MinimumSize.Height)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = khung;
            }
            // The maximized flag applies even when the saved rectangle was rejected.
            if (phan[4] == "1") WindowState = FormWindowState.Maximized;
        }
        catch (Exception) { WindowState = FormWindowState.Maximized; }
    }
    void GhiViTri()
    {
        try
        {
            // When maximized or minimized, RestoreBounds gives the normal rectangle, for example
            // "100,50,1280,800,1" for a maximized window.
            var khung = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Directory.CreateDirectory(UngDung.ThuMuc);
            File.WriteAllText(tepViTri,
                string.Join(",", khung.X, khung.Y, khung.Width, khung.Height, WindowState == FormWindowState.Maximized ? 1 : 0));
        }
        catch (Exception) { }
    }
}
