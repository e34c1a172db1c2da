using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Máy chủ thử trên một cổng trống của localhost: trả các trang mà bài thử viết, ghi lại các yêu cầu.
sealed class MayThu : IDisposable
{
    public readonly Uri Goc;
    public readonly Dictionary<string, string> Trang = new Dictionary<string, string>();
    public readonly List<HttpListenerRequest> Da = new List<HttpListenerRequest>();
    readonly HttpListener nghe = new HttpListener();

    public MayThu()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        Goc = new Uri("http://localhost:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/");
        tcp.Stop();
        nghe.Prefixes.Add(Goc.AbsoluteUri);
    }

    public MayThu Mo()
    {
        nghe.Start();
        new Thread(() =>
        {
            try
            {
                for (;;)
                {
                    var c = nghe.GetContext();
                    lock (Da) Da.Add(c.Request);
                    c.Response.StatusCode = Trang.TryGetValue(c.Request.Url.AbsolutePath, out var trang) ? 200 : 404;
                    var b = Encoding.UTF8.GetBytes(trang ?? "");
                    c.Response.ContentType = "text/html; charset=utf-8";
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return this;
    }

    public int SoYeuCau { get { lock (Da) return Da.Count; } }

    public void Dispose() { nghe.Close(); }

    // Bơm sự kiện của cửa sổ cho đến khi điều kiện đúng hoặc hết vài giây.
    public static bool Cho(Func<bool> dieuKien, int giay = 5)
    {
        var het = DateTime.Now.AddSeconds(giay);
        while (!dieuKien() && DateTime.Now < het)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return dieuKien();
    }
}
