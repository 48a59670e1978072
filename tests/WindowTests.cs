using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Each test starts the built window.exe with mono as its own process, as the launcher does. They
// run one after another: the notice box is found by a caption that the window shares.
public class WindowTests
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/window.exe"));

    static string Temp()
    {
        string path = Path.Combine(Path.GetTempPath(), "window-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    // Under Mono the local application data folder is XDG_DATA_HOME.
    static Process Start(string dataHome, string testFile, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(Exe);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["XDG_DATA_HOME"] = dataHome ?? Temp();
        if (testFile != null) info.Environment["EVVINO_TEST"] = testFile;
        return Process.Start(info);
    }

    static int Exit(Process process)
    {
        if (!process.WaitForExit(30000)) { process.Kill(); Assert.Fail("window.exe did not end by itself"); }
        return process.ExitCode;
    }

    // Answers every request on a 127.0.0.1 port (a free one for 0) with one status, Location and page.
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public int Requests;

        public Server(int status, string location, string page, int port = 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    Interlocked.Increment(ref Requests);
                    context.Response.StatusCode = status;
                    if (location != null) context.Response.RedirectLocation = location;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(page));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    [Fact]
    public void MakeIconWritesFivePngSizes()
    {
        string path = Path.Combine(Temp(), "window.ico");
        Assert.Equal(0, Exit(Start(null, null, "--make-icon", path)));
        byte[] ico = File.ReadAllBytes(path);
        Assert.Equal(new short[] {0, 1, 5}, new[] {BitConverter.ToInt16(ico, 0), BitConverter.ToInt16(ico, 2), BitConverter.ToInt16(ico, 4)});
        int[] sizes = {256, 64, 48, 32, 16};
        int end = 0;
        for (int i = 0; i < sizes.Length; i++)
        {
            int entry = 6 + 16 * i, length = BitConverter.ToInt32(ico, entry + 8), offset = BitConverter.ToInt32(ico, entry + 12);
            Assert.Equal(sizes[i] % 256, ico[entry]);
            Assert.Equal(sizes[i] % 256, ico[entry + 1]);
            Assert.Equal("\x89PNG", Encoding.Latin1.GetString(ico, offset, 4));
            // IHDR holds the width and height big-endian at bytes 16 and 20; IEND closes the PNG.
            Assert.Equal(sizes[i], BinaryPrimitives.ReadInt32BigEndian(ico.AsSpan(offset + 16)));
            Assert.Equal(sizes[i], BinaryPrimitives.ReadInt32BigEndian(ico.AsSpan(offset + 20)));
            Assert.Equal("IEND", Encoding.Latin1.GetString(ico, offset + length - 8, 4));
            end = offset + length;
        }
        Assert.Equal(ico.Length, end);
    }

    [Fact]
    public void StartNotFromLauncherShowsNoticeAndExits2()
    {
        foreach (var args in new[] {new string[0], new[] {"http://localhost:8080/"}})
        {
            var window = Start(null, null, args);
            // The box must appear; Return closes it.
            var press = Process.Start("timeout", "20 xdotool search --sync --name \"^Meltetec Launcher$\" key --window %1 Return");
            press.WaitForExit();
            Assert.Equal(0, press.ExitCode);
            Assert.Equal(2, Exit(window));
        }
    }

    [Fact]
    public void SelfTestWritesOkWithPageTitle()
    {
        using var page = new Server(200, null, "<html><head><title>Evvino &amp; test</title></head><body>page</body></html>");
        string file = Path.Combine(Temp(), "result");
        Assert.Equal(0, Exit(Start(null, file, page.Url)));
        Assert.Equal("ok Evvino & test", File.ReadAllText(file));
    }

    [Fact]
    public void NavigationOutsideOriginIsCancelled()
    {
        using var other = new Server(200, null, "<title>Other</title>");
        // Any other port, and the other's port less its last digit, whose origin the other's URL begins with.
        foreach (int port in new[] {0, new Uri(other.Url).Port / 10})
        {
            using var page = new Server(302, other.Url, "", port);
            string file = Path.Combine(Temp(), "result");
            Assert.Equal(0, Exit(Start(null, file, page.Url)));
            Assert.StartsWith("fail", File.ReadAllText(file));
            Assert.Equal(0, other.Requests);
        }
    }

    [Fact]
    public void BrowserThatCannotStartExits4()
    {
        // The start fails before any page is asked for, so no server is needed.
        string dir = Temp(), notFolder = Path.Combine(dir, "file"), file = Path.Combine(dir, "result");
        File.WriteAllText(notFolder, "");
        Assert.Equal(4, Exit(Start(notFolder, file, "http://127.0.0.1:1/")));
        Assert.StartsWith("error ", File.ReadAllText(file));
    }
}
