/*
 * Builds the shared test environment: a temporary share tree with fixed contents, stub netdisk
 * processes started on demand, the config file that tests rewrite, and helpers for folders,
 * waiting, ports and child processes. Static fields initialise in textual order, so Repo and
 * Shares exist before Share and before either stub starts. The fast and slow stubs start lazily on
 * the first Host call and live until the test domain unloads or the process exits, when
 * StartPython's Kill handlers end them. The config file and Http settings are process-wide, so the
 * assembly attribute makes xunit run the tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YunXLite.Tests
{
    /// <summary>
    /// Starts stubs/netdisk.py over a share made for the tests (folder s1@wxyz: key s1, code wxyz) and writes
    /// the program's config beside the test assembly, where AppConfig.Load reads it.
    /// </summary>
    internal static class Stand
    {
        public const string Code = "wxyz";
        public static readonly string Repo = FindRepo();
        public static readonly string Shares = MakeShares();
        public static readonly string Share = Path.Combine(Shares, "s1@" + Code);
        /// <summary>
        /// Lines the stub prints on stdout, appended from the process's reader thread under a lock
        /// on this list.
        /// </summary>
        public static readonly List<string> StubOutput = new List<string>();
        /// <summary>
        /// Rate 0 starts the stub without the throttle that slow uses. Lazy ensures each stub is
        /// started at most once.
        /// </summary>
        static readonly Lazy<string> fast = new Lazy<string>(delegate { return StartStub(0); });
        static readonly Lazy<string> slow = new Lazy<string>(delegate { return StartStub(128); });

        /// <summary>The stand-in's address (slow: 128 KB/s a connection, for cancelling mid-download).</summary>
        public static string Host(bool slowly) { return slowly ? slow.Value : fast.Value; }

        public static string Link(string platform)
        {
            // All three platforms use the same key, s1, so they reach the same share folder on the
            // stub.
            if (platform == "B") return "https://pan.baidu.com/s/1s1";
            if (platform == "Q") return "https://pan.quark.cn/s/s1";
            return "https://www.123pan.com/s/s1";
        }

        /// <summary>Logged in to all three services; later lines override earlier ones. Returns the save folder.</summary>
        public static string Config(bool slowly, params string[] lines)
        {
            // Each call gets a fresh save folder, so downloads from earlier tests never count as
            // already present.
            string save = NewDir();
            List<string> all = new List<string> { "ApiHost=" + Host(slowly), "BaiduCookie=BDUSS=tester; STOKEN=x",
                "QuarkCookie=__puus=tester", "Pan123Token=tester", "SaveDir=" + save, "UpdateUrl=http://127.0.0.1:1/" };
            all.AddRange(lines);
            File.WriteAllLines(AppConfig.FilePath, all);
            return save;
        }

        public static int Cli(out string output, params string[] args)
        {
            // Writes a fresh logged-in config first, and prepends "--cli" to the arguments.
            Config(false);
            StringWriter w = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(w);
            // output is assigned in finally, so it holds whatever was written even when Run
            // throws, and Console.Out is always restored.
            try { return YunXLite.Cli.Run(new[] { "--cli" }.Concat(args).ToArray()); }
            finally { Console.SetOut(old); output = w.ToString(); }
        }

        public static string NewDir()
        {
            // A new GUID per call keeps folders apart; they are not deleted afterwards.
            string d = Path.Combine(Path.GetTempPath(), "yunx-test", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Every file of the share stands byte for byte at the same relative path under dir.</summary>
        public static void AssertHolds(string dir, string shareFolder, params string[] rels)
        {
            foreach (string rel in rels)
                Assert.Equal(File.ReadAllBytes(Path.Combine(Share, shareFolder, rel)), File.ReadAllBytes(Path.Combine(dir, rel)));
        }

        public static void WaitFor(Func<bool> done, string what)
        {
            // Polls every 50 ms for up to 30 seconds; what names the condition in the
            // TimeoutException.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException(what);
                Thread.Sleep(50);
            }
        }

        public static byte[] Fetch(HttpWebRequest req)
        {
            using (WebResponse resp = req.GetResponse())
            using (MemoryStream m = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(m);
                return m.ToArray();
            }
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS pick a free port, which is released at once so the caller
            // can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Process StartPython(string args, string workDir)
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = workDir;
            Process p = Process.Start(psi);
            // Only stdout is recorded. stderr is still read asynchronously, which drains the pipe
            // so the child can't stall on a full buffer.
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (StubOutput) StubOutput.Add(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // xunit runs the tests in their own AppDomain, which unloads before the process exits.
            EventHandler stop = delegate { try { p.Kill(); } catch { } };
            AppDomain.CurrentDomain.DomainUnload += stop;
            AppDomain.CurrentDomain.ProcessExit += stop;
            return p;
        }

        public static void WaitListening(int port)
        {
            WaitFor(delegate
            {
                // A successful TCP connect counts as listening; a refused connection keeps WaitFor
                // polling.
                try { using (TcpClient c = new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }, "server on port " + port);
        }

        static string StartStub(int rate)
        {
            int port = FreePort();
            // The script path is relative, so the working directory must be the repo root found by
            // FindRepo.
            StartPython("stubs/netdisk.py --port " + port + " --shares \"" + Shares + "\" --rate " + rate, Repo);
            WaitListening(port);
            return "http://127.0.0.1:" + port;
        }

        static string FindRepo()
        {
            // Walks up from the test assembly's folder until one holds stubs/netdisk.py. The
            // trailing '/' is trimmed at each step, because GetDirectoryName of ".../bin/" only
            // strips the slash and would never climb.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "netdisk.py"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        static string MakeShares()
        {
            string root = NewDir();
            string share = Path.Combine(root, "s1@" + Code);
            Directory.CreateDirectory(Path.Combine(share, "docs", "sub"));
            // The fixed seed makes big.bin (1536 KB, 1572864 bytes) and mid.dat (600 KB, 614400
            // bytes) identical on every run. Both come from one generator, so the order of the two
            // NextBytes calls matters.
            Random r = new Random(7);
            byte[] big = new byte[1536 * 1024];
            r.NextBytes(big);
            File.WriteAllBytes(Path.Combine(share, "big.bin"), big);
            File.WriteAllText(Path.Combine(share, "docs", "readme.txt"), "你好，网盘");
            byte[] mid = new byte[600 * 1024];
            r.NextBytes(mid);
            File.WriteAllBytes(Path.Combine(share, "docs", "sub", "mid.dat"), mid);
            // A share without a code whose root spans several pages of every service's listing.
            Directory.CreateDirectory(Path.Combine(root, "many"));
            // Files f0 to f129 each hold their own index as text.
            for (int i = 0; i < 130; i++) File.WriteAllText(Path.Combine(root, "many", "f" + i + ".txt"), i.ToString());
            return root;
        }
    }
}
