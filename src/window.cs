using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Window
{
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Draws the logo at size by size pixels on a transparent bitmap, so both the window icon and
    /// every icon frame come from one drawing; the caller owns and must dispose the returned
    /// bitmap.
    /// </summary>
    static Bitmap Logo(int size)
    {
        var bmp = new Bitmap(size, size);
        using (var graphics = Graphics.FromImage(bmp))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            // Corner radius is 22% of the side, and each arc spans a 2×radius square, so at size
            // 64 the radius is 14.08 and each corner box is 28.16 wide.
            float radius = size * 0.22f;
            using (var rounded = new GraphicsPath())
            {
                rounded.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
                rounded.AddArc(size - radius * 2, 0, radius * 2, radius * 2, 270, 90);
                rounded.AddArc(size - radius * 2, size - radius * 2, radius * 2, radius * 2, 0, 90);
                rounded.AddArc(0, size - radius * 2, radius * 2, radius * 2, 90, 90);
                rounded.CloseFigure();
                using (var background = new SolidBrush(Color.FromArgb(14, 14, 17)))
                    graphics.FillPath(background, rounded);
                // The border is at least 1 pixel and grows with size: 2 at 256, and 1 at 64 and
                // below.
                using (var border = new Pen(Color.FromArgb(70, 255, 255, 255), Math.Max(1, size / 128f)))
                    graphics.DrawPath(border, rounded);
            }
            // The glyph is laid out on a 40-unit grid scaled to 62% of the side and inset 19%; at
            // size 64, u is 0.992 and P(34, 5) maps to about (45.9, 17.1).
            float u = size * 0.62f / 40f;
            float ox = size * 0.19f, oy = size * 0.19f;
            Func<float, float, PointF> P = (x, y) => new PointF(ox + x * u, oy + y * u);
            using (var light = new GraphicsPath())
            {
                light.AddBezier(P(34, 5), P(26, 14), P(9, 7), P(6, 25));
                light.AddBezier(P(6, 25), P(15, 19), P(32, 25), P(34, 5));
                using (var brush = new SolidBrush(Color.White))
                    graphics.FillPath(brush, light);
            }
            using (var shadow = new GraphicsPath())
            {
                shadow.AddBezier(P(31, 21), P(23, 27), P(11, 21), P(5, 35));
                shadow.AddBezier(P(5, 35), P(15, 29), P(29, 35), P(31, 21));
                using (var brush = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
                    graphics.FillPath(brush, shadow);
            }
        }
        return bmp;
    }

    /// <summary>
    /// Writes an ICO file with one PNG-encoded 32-bit frame per entry in sizes, in that order.
    /// </summary>
    static void MakeIcon(string path)
    {
        int[] sizes = {256, 64, 48, 32, 16};
        byte[][] pngs = new byte[sizes.Length][];
        for (int i = 0; i < sizes.Length; i++)
            using (var image = Logo(sizes[i]))
            using (var stream = new System.IO.MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                pngs[i] = stream.ToArray();
            }
        using (var output = new System.IO.BinaryWriter(System.IO.File.Create(path)))
        {
            // The ICO header is a zero reserved word, type 1, then the image count.
            output.Write((short) 0); output.Write((short) 1); output.Write((short) sizes.Length);
            // Image data starts after the 6-byte header and one 16-byte directory entry per frame:
            // 86 bytes for five sizes, and each later frame begins where the one before it ends.
            int offset = 6 + 16 * sizes.Length;
            for (int i = 0; i < sizes.Length; i++)
            {
                // A single byte can't hold 256, so the format stores 256-pixel width and height as
                // 0.
                output.Write((byte) (sizes[i] == 256 ? 0 : sizes[i]));
                output.Write((byte) (sizes[i] == 256 ? 0 : sizes[i]));
                output.Write((byte) 0); output.Write((byte) 0);
                output.Write((short) 1); output.Write((short) 32);
                output.Write(pngs[i].Length); output.Write(offset);
                offset += pngs[i].Length;
            }
            foreach (var png in pngs) output.Write(png);
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Icon mode needs exactly two arguments and never opens a window.
        if (args.Length == 2 && args[0] == "--make-icon") { MakeIcon(args[1]); return 0; }
        // Only the launcher passes a loopback URL. Any other start shows a notice and exits with
        // code 2; the host is checked too, as user-info before an @ could name another host.
        if (args.Length < 1 || !args[0].StartsWith("http://127.0.0.1:") || new Uri(args[0]).Host != "127.0.0.1")
        {
            MessageBox.Show("Окно лаунчера запускается самим лаунчером.", "Meltetec Launcher");
            return 2;
        }
        string url = args[0];
        string origin = new Uri(url).GetLeftPart(UriPartial.Authority);
        string testFile = Environment.GetEnvironmentVariable("EVVINO_TEST");
        int exitCode = 0;
        Application.EnableVisualStyles();
        var form = new Form
        {
            Text = "Meltetec Launcher", ClientSize = new Size(1180, 700),
            MinimumSize = new Size(940, 620), StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.FromArgb(9, 9, 11)
        };
        // The icon is built from a 64-pixel logo; the bitmap is disposed once the icon handle has
        // been made from it.
        using (var logo = Logo(64))
            form.Icon = Icon.FromHandle(logo.GetHicon());
        // In test mode the window is placed far off-screen and kept off the taskbar, so it runs
        // without appearing to the user.
        if (testFile != null)
        {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-32000, -32000);
            form.ShowInTaskbar = false;
        }
        // Runs on HandleCreated because the window attributes need a real handle, and it runs
        // again if the handle is recreated.
        form.HandleCreated += (s, e) =>
        {
            int dark = 1;
            DwmSetWindowAttribute(form.Handle, 20, ref dark, 4);
            DwmSetWindowAttribute(form.Handle, 19, ref dark, 4);
        };
        var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(9, 9, 11) };
        form.Controls.Add(web);
        // The browser starts only after the form is shown; any failure sets the exit code and
        // closes the form, which ends Application.Run.
        form.Shown += async (s, e) =>
        {
            try
            {
                string userData = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Meltetec", "webview2");
                // Browser profile data goes to a fixed folder under local application data; null
                // lets the library pick the installed runtime.
                var environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await web.EnsureCoreWebView2Async(environment);
                var settings = web.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.IsBuiltInErrorPageEnabled = false;
                web.CoreWebView2.NavigationStarting += (ns, ne) =>
                {
                    // Only URLs beginning with the launcher's scheme, host and port and a slash may
                    // load; the slash keeps out a longer port or user-info. Any other is cancelled.
                    if (!ne.Uri.StartsWith(origin + "/")) ne.Cancel = true;
                };
                // Every new-window request is marked handled, so links and scripts can't open
                // windows of their own.
                web.CoreWebView2.NewWindowRequested += (ns, ne) => ne.Handled = true;
                // Only test mode acts here: the result line is "ok" or "fail" plus the page title,
                // and the form closes 800 ms later.
                web.CoreWebView2.NavigationCompleted += (ns, ne) =>
                {
                    if (testFile == null) return;
                    System.IO.File.WriteAllText(testFile,
                        (ne.IsSuccess ? "ok " : "fail ") + web.CoreWebView2.DocumentTitle);
                    var t = new Timer { Interval = 800 };
                    t.Tick += (ts, te) => form.Close();
                    t.Start();
                };
                web.CoreWebView2.Navigate(url);
            }
            catch (Exception exception)
            {
                // Code 3 means no WebView2 runtime was found, matched by type or by type name; any
                // other startup error gives 4.
                exitCode = exception.GetType().Name.Contains("RuntimeNotFound") ||
                    exception is WebView2RuntimeNotFoundException ? 3 : 4;
                if (testFile != null) System.IO.File.WriteAllText(testFile,
                    "error " + exception.GetType().Name + " " + exception.Message);
                form.Close();
            }
        };
        Application.Run(form);
        // 0 unless startup failed; the handler sets exitCode before closing the form, so the value
        // is already set when Run returns.
        return exitCode;
    }
}
