using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Enterprise.Tests
{
    /// <summary>
    /// Runs the game as a player does: stubs/Player in its own process with a data folder of its
    /// own and a script of typed commands; the output is what the Player printed.
    /// </summary>
    public sealed class GameRun : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "enterprise-test-" + Guid.NewGuid().ToString("N"));
        HttpListener updates;
        /// <summary>Paces frames at 60 a second of real time, for scripts that wait on a server.</summary>
        public bool RealTime;

        public GameRun()
        {
            Directory.CreateDirectory(Path.Combine(Data, "Config"));
            // The update check goes to this machine, to a port where nothing listens, unless a test serves it.
            File.WriteAllText(Path.Combine(Data, "Config", "update.txt"), "http://127.0.0.1:" + FreePort() + "/\n");
        }

        /// <summary>Files the update server serves by name (its path without the leading slash).</summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>The update server's address, as Config/update.txt has it.</summary>
        public string UpdateAddress { get; private set; }

        /// <summary>
        /// Points the game's update check (Config/update.txt) at a server on this machine whose version.json
        /// has the builds given in turn, the last from then on, each with notes; other names come from Files.
        /// </summary>
        public GameRun WithUpdateServer(params int[] builds)
        {
            int port = FreePort(), asked = 0;
            updates = new HttpListener();
            updates.Prefixes.Add("http://127.0.0.1:" + port + "/");
            updates.Start();
            new Thread(() =>
            {
                try
                {
                    while (updates.IsListening)
                    {
                        var c = updates.GetContext();
                        int build = builds[Math.Min(asked, builds.Length - 1)];
                        byte[] b = Files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out var f) ? f : Encoding.UTF8.GetBytes(
                            "{\"build\":" + build + ",\"version\":\"0." + build + ".0\",\"notes\":\"What build " + build + " brings.\"}");
                        if (f == null) asked++;
                        c.Response.ContentType = f == null ? "application/json" : "application/octet-stream";
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            UpdateAddress = "http://127.0.0.1:" + port + "/";
            File.WriteAllText(Path.Combine(Data, "Config", "update.txt"), UpdateAddress + "\n");
            RealTime = true;
            return this;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Root
        {
            get
            {
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "README.md"))) d = d.Parent;
                return d.FullName;
            }
        }

        /// <summary>Runs the Player (with --fast unless RealTime) on the script (one command a line) and returns what it printed.</summary>
        public string Play(string script, params string[] gameArgs)
        {
            using var p = Process.Start(PlayerInfo(!RealTime, gameArgs));
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            try { p.StandardInput.Write(script.Replace("\r", "")); p.StandardInput.Close(); }
            catch (IOException) { }   // the game may end before it has read all the script
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("the game did not end:\n" + output.Result); }
            return output.Result + err.Result;
        }

        /// <summary>Starts the Player at 60 frames a second of real time, for a test that types commands and reads lines as they come.</summary>
        public Live Start(params string[] gameArgs) { return new Live(PlayerInfo(false, gameArgs)); }

        /// <summary>Starts the relay stand-in on a free port; `at` is its address for -netrelay.</summary>
        public static Live StartRelay(out string at)
        {
            int port = FreePort();
            var relay = new Live(Dotnet(Built("Relay"), "--port", port.ToString()));
            relay.WaitFor("listening");
            at = "127.0.0.1:" + port;
            return relay;
        }

        /// <summary>Starts a Player hosting as Alice on the relay; `code` is the room code it prints.</summary>
        public Live Host(string at, out string code)
        {
            var host = Start("-nethost", "-netname", "Alice", "-netrelay", at);
            code = host.WaitFor("[Net] Hosting room ").Split(' ')[3];   // "[Net] Hosting room CODE as Alice"
            return host;
        }

        /// <summary>Starts a Player joining the room `code` on the relay at `at` as `name`.</summary>
        public Live Join(string at, string code, string name) { return Start("-netjoin", code, "-netname", name, "-netrelay", at); }

        ProcessStartInfo PlayerInfo(bool fast, string[] gameArgs)
        {
            var psi = Dotnet(Built("Player"));
            if (fast) psi.ArgumentList.Add("--fast");
            psi.ArgumentList.Add("--data");
            psi.ArgumentList.Add(Data);
            foreach (var a in gameArgs) psi.ArgumentList.Add(a);
            return psi;
        }

        /// <summary>The dll that stubs/NAME builds, in this build's configuration (Debug or Release).</summary>
        public static string Built(string name)
        {
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            return Path.Combine(Root, "stubs", name, "bin", config, "net10.0", name + ".dll");
        }

        public static ProcessStartInfo Dotnet(string dll, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(dll);
            foreach (var a in args) psi.ArgumentList.Add(a);
            return psi;
        }

        /// <summary>A running program: commands go in a line at a time, its output (stdout and stderr) is read as it comes.</summary>
        public sealed class Live : IDisposable
        {
            readonly Process p;
            readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            public readonly StringBuilder Output = new StringBuilder();

            public Live(ProcessStartInfo psi)
            {
                p = new Process { StartInfo = psi };
                p.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
                p.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
            }

            public void Send(string command) { p.StandardInput.WriteLine(command); p.StandardInput.Flush(); }

            /// <summary>Reads lines until one contains the text, and returns it.</summary>
            public string WaitFor(string text, int ms = 60000)
            {
                var until = DateTime.UtcNow.AddMilliseconds(ms);
                while (lines.TryTake(out string l, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                {
                    Output.AppendLine(l);
                    if (l.Contains(text)) return l;
                }
                throw new TimeoutException("no line with \"" + text + "\" in:\n" + Output);
            }

            /// <summary>Types `screen` and returns what it printed between "--- screen ---" and "--- end ---".</summary>
            public string Screen()
            {
                Send("screen");
                WaitFor("--- screen ---");
                int from = Output.Length;
                WaitFor("--- end ---");
                return Output.ToString(from, Output.Length - from);
            }

            public void Dispose()
            {
                try { if (!p.HasExited) p.Kill(true); p.WaitForExit(); } catch (Exception) { }
                p.Dispose();
            }
        }

        /// <summary>The parts of the output between "--- screen ---" and "--- end ---", in order.</summary>
        public static string[] Screens(string output)
        {
            var parts = output.Split("--- screen ---");
            var screens = new string[parts.Length - 1];
            for (int i = 1; i < parts.Length; i++) screens[i - 1] = parts[i].Split("--- end ---")[0];
            return screens;
        }

        public void Dispose()
        {
            try { updates?.Stop(); } catch (Exception) { }
            try { Directory.Delete(Data, true); } catch (Exception) { }
        }
    }
}
