using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SamlAuthWB.Tests
{
    public record Request(string Method, string Path, string Cookie, string Body);

    /// <summary>An HTTP or HTTPS (self-signed) server on 127.0.0.1 that answers each path with a page.</summary>
    sealed class TestServer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate;
        public readonly Dictionary<string, Func<Request, string>> Pages = new Dictionary<string, Func<Request, string>>();
        public readonly Dictionary<string, string> SetCookie = new Dictionary<string, string>();
        public readonly List<Request> Requests = new List<Request>();

        public TestServer(bool https = false)
        {
            if (https)
            {
                using var rsa = RSA.Create(2048);
                var request = new CertificateRequest("CN=127.0.0.1, O=\"R&D <Labs>\"", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
            }
            listener.Start();
            Task.Run(Accept);
        }

        public string Url(string path) => (certificate != null ? "https" : "http") + "://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + path;

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            try
            {
                Stream stream = client.GetStream();
                if (certificate != null)
                {
                    var ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(certificate);
                    stream = ssl;
                }
                var head = new List<byte>();
                while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
                    head.Add((byte)stream.ReadByte());
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
                string Header(string name) => lines.Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(name.Length + 1).Trim()).FirstOrDefault();
                var body = new byte[int.Parse(Header("Content-Length") ?? "0")];
                for (int read = 0; read < body.Length;)
                    read += stream.Read(body, read, body.Length - read);
                string[] first = lines[0].Split(' ');
                var request = new Request(first[0], first[1], Header("Cookie"), Encoding.UTF8.GetString(body));
                lock (Requests)
                    Requests.Add(request);
                string path = first[1].Split('?')[0];
                string page = Pages.TryGetValue(path, out var make) ? make(request) : "not found";
                byte[] content = Encoding.UTF8.GetBytes(page);
                string cookie = SetCookie.TryGetValue(path, out var c) ? "Set-Cookie: " + c + "\r\n" : "";
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + (make != null ? "200 OK" : "404 Not Found") + "\r\nContent-Type: text/html; charset=utf-8\r\n"
                    + cookie + "Content-Length: " + content.Length + "\r\nConnection: close\r\n\r\n"));
                stream.Write(content);
                stream.Flush();
            }
            catch (IOException)
            {
            }
        }

        public Request[] Seen(string path)
        {
            lock (Requests)
                return Requests.Where(r => r.Path.StartsWith(path)).ToArray();
        }

        public void Dispose() => listener.Stop();
    }

    public sealed class Run
    {
        public int ExitCode;
        public string Result;
        public string Log;
    }

    /// <summary>Starts SamlAuthWB as the README does: Mono, the caller's stand-in and the browser stand-in, under Xvfb.</summary>
    static class Helper
    {
        static readonly string Bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../bin"));
        static readonly Lazy<string> Display = new Lazy<string>(StartXvfb);

        static string StartXvfb()
        {
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24 -nolisten tcp") { RedirectStandardOutput = true });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => xvfb.Kill();
            return ":" + xvfb.StandardOutput.ReadLine();
        }

        public static Run Start(string[] args, string cacheDir = null, Action<string> whileRunning = null)
        {
            string data = Directory.CreateTempSubdirectory("samlauth").FullName;
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Bin, "SamlAuthCaller.exe"));
            foreach (string arg in args.Append("--saml-auth-receiver=SamlAuthTest"))
                start.ArgumentList.Add(arg);
            start.Environment["DISPLAY"] = Display.Value;
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["MONO_BROWSER_ENGINE"] = "webkit";
            start.Environment["XDG_DATA_HOME"] = data;
            start.Environment["WININET_CACHE_DIR"] = cacheDir ?? Path.Combine(data, "cache");
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            string log = Path.Combine(data, "ZalmeLor", "logs", "trace", "SamlAuthWB.log");
            whileRunning?.Invoke(log);
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                throw new TimeoutException("SamlAuthWB did not exit");
            }
            string text = output.Result;
            int result = text.IndexOf("result: ");
            return new Run
            {
                ExitCode = process.ExitCode,
                Result = result < 0 ? null : text.Substring(result + 8).TrimEnd('\n'),
                Log = ReadLog(log),
            };
        }

        static string ReadLog(string log)
        {
            if (!File.Exists(log))
                return string.Empty;
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        /// <summary>Waits until the trace log holds text after after.</summary>
        public static void WaitForLog(string log, string text, string after = "")
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 30)
            {
                string content = ReadLog(log);
                int start = content.IndexOf(after);
                if (start >= 0 && content.IndexOf(text, start) >= 0)
                {
                    Thread.Sleep(1000);
                    return;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no '" + text + "' in the trace log");
        }

        static string Xdotool(params string[] args)
        {
            var start = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true };
            start.Environment["DISPLAY"] = Display.Value;
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        static string Window(string name = "seconds") => Xdotool("search", "--name", name).Split('\n')[0];

        /// <summary>Clicks the control whose text matches name, as a user's mouse would, and lets the page settle.</summary>
        public static void Click(string name)
        {
            Xdotool("mousemove", "--window", Window(name), "5", "5", "click", "1");
            Thread.Sleep(1000);
        }

        /// <summary>Tells whether a control's text on the screen matches name.</summary>
        public static bool Shows(string name) => Window(name) != "";

        [StructLayout(LayoutKind.Sequential, Size = 192)]
        struct XClientMessageEvent
        {
            public int type;
            public IntPtr serial;
            public int send_event;
            public IntPtr display, window, message_type;
            public int format;
            public IntPtr protocol, time;
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        /// <summary>Closes the window as a window manager does for a user: WM_DELETE_WINDOW.</summary>
        public static void CloseWindow()
        {
            IntPtr display = XOpenDisplay(Display.Value);
            var e = new XClientMessageEvent
            {
                type = 33,
                window = (IntPtr)long.Parse(Window()),
                message_type = XInternAtom(display, "WM_PROTOCOLS", false),
                format = 32,
                protocol = XInternAtom(display, "WM_DELETE_WINDOW", false),
            };
            XSendEvent(display, e.window, false, IntPtr.Zero, ref e);
            XCloseDisplay(display);
        }
    }
}
