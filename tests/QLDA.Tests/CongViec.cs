using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Mỗi việc của QLDA một bài thử, qua UngDung và CuaSo như Main nối chúng.
public class CongViec : IDisposable
{
    readonly MayThu may = new MayThu();
    readonly MayThu mayKhac = new MayThu().Mo();
    readonly string tam = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public CongViec()
    {
        UngDung.Goc = may.Goc;
        UngDung.ThuMuc = tam;
    }

    public void Dispose()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
        may.Dispose();
        mayKhac.Dispose();
        if (Directory.Exists(tam)) Directory.Delete(tam, true);
    }

    static CuaSo Mo()
    {
        var f = new CuaSo(null);
        f.Show();
        return f;
    }
    static void Bam(Form f, string chu)
    {
        f.Controls.OfType<WebView2>().Single().Controls.OfType<Button>().Single(b => b.Text == chu).PerformClick();
    }

    [Fact]
    public void KhoiDong_GuiYeuCauVaTaoThuMucDuLieu()
    {
        may.Trang["/"] = "<title>A</title>";
        may.Mo();
        var lenh = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QLDA.exe") + "\" --thu=" + may.Goc) { UseShellExecute = false };
        lenh.EnvironmentVariables["XDG_DATA_HOME"] = tam;
        int id = Process.Start(lenh).Id;
        try
        {
            Assert.True(MayThu.Cho(() => may.SoYeuCau > 0, 20));
            var r = may.Da[0];
            Assert.Equal("/", r.Url.AbsolutePath);
            Assert.EndsWith(" QLDA-Windows/1.0.0", r.UserAgent);
            Assert.Equal("vi-VN", r.Headers["Accept-Language"]);
            Assert.True(Directory.Exists(Path.Combine(tam, "QLDA", "thu", "du-lieu")));
        }
        finally { Process.GetProcessById(id).Kill(); }
    }

    [Fact]
    public void TieuDe_TheoTrang()
    {
        may.Trang["/"] = "<title>Dự án</title><a href=\"/b\">b</a>";
        may.Trang["/b"] = "<title>QLDA Báo cáo</title>";
        may.Mo();
        var f = Mo();
        Assert.True(MayThu.Cho(() => f.Text == "QLDA — Dự án"));
        Bam(f, "b");
        Assert.True(MayThu.Cho(() => f.Text == "QLDA Báo cáo"));
    }

    [Fact]
    public void LienKet_MayKhacKhongMoTrongCuaSo()
    {
        may.Trang["/"] = "<title>A</title><a href=\"" + mayKhac.Goc + "\">ngoài</a><a href=\"/b\">b</a>";
        may.Trang["/b"] = "<title>B</title>";
        may.Mo();
        var f = Mo();
        Assert.True(MayThu.Cho(() => f.Text == "QLDA — A"));
        Bam(f, "ngoài");
        Assert.False(MayThu.Cho(() => mayKhac.SoYeuCau > 0 || f.Text != "QLDA — A", 1));
        Bam(f, "b");
        Assert.True(MayThu.Cho(() => f.Text == "QLDA — B"));
    }

    [Fact]
    public void CuaSoMoi_CungMayMoRaVaTuDong()
    {
        may.Trang["/"] = "<title>A</title><a href=\"" + mayKhac.Goc + "\" target=\"_blank\">ngoài</a>"
            + "<a href=\"/b\" target=\"_blank\">mới</a>";
        may.Trang["/b"] = "<title>B</title><a href=\"javascript:window.close()\">đóng</a>";
        may.Mo();
        var f = Mo();
        Assert.True(MayThu.Cho(() => f.Text == "QLDA — A"));
        Bam(f, "ngoài");
        Assert.False(MayThu.Cho(() => mayKhac.SoYeuCau > 0 || Application.OpenForms.Count > 1, 1));
        Bam(f, "mới");
        var moi = Application.OpenForms.Cast<Form>().Last();
        Assert.NotSame(f, moi);
        Assert.True(MayThu.Cho(() => moi.Text == "QLDA — B"));
        Bam(moi, "đóng");
        Assert.True(MayThu.Cho(() => Application.OpenForms.Count == 1));
        Assert.Same(f, Application.OpenForms[0]);
    }

    [Fact]
    public void ThongBao_MatMayChuRoiThuLai()
    {
        var f = Mo();
        var bao = f.Controls.OfType<Panel>().Single(p => !(p is WebView2));
        Assert.True(MayThu.Cho(() => bao.Visible));
        Assert.StartsWith("Chưa nối được máy chủ QLDA", bao.Controls.OfType<Label>().Single().Text);
        may.Trang["/"] = "<title>A</title>";
        may.Mo();
        bao.Controls.OfType<Button>().Single(b => b.Text == "Thử lại").PerformClick();
        Assert.True(MayThu.Cho(() => !bao.Visible && f.Text == "QLDA — A"));
    }

    [Fact]
    public void KhungCuaSo_NhoQuaMoiLanMo()
    {
        var f = Mo();
        f.WindowState = FormWindowState.Normal;
        f.Bounds = new Rectangle(50, 60, 500, 420);
        f.Close();
        var tep = Path.Combine(tam, "cua-so.txt");
        Assert.Equal("50,60,500,420,0", File.ReadAllText(tep));
        using (var sau = new CuaSo(null))
            Assert.Equal(new Rectangle(50, 60, 500, 420), sau.Bounds);

        File.WriteAllText(tep, "-9000,-9000,500,420,0");
        using (var sau = new CuaSo(null))
            Assert.Equal(FormStartPosition.CenterScreen, sau.StartPosition);

        File.WriteAllText(tep, "hỏng");
        using (var sau = new CuaSo(null))
            Assert.Equal(FormWindowState.Maximized, sau.WindowState);
    }

    [Fact]
    public void CuaMay_ChiCungGiaoThucVaCong()
    {
        Assert.True(UngDung.CuaMay(new Uri(may.Goc, "/x")));
        Assert.False(UngDung.CuaMay(mayKhac.Goc));
        Assert.False(UngDung.CuaMay(new UriBuilder(may.Goc) { Scheme = "https" }.Uri));
    }
}
