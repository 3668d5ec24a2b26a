using System;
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

        /// <summary>Points the game's update check (Config/update.txt) at a server on this machine with the given build.</summary>
        public GameRun WithUpdateServer(int build)
        {
            int port = FreePort();
            updates = new HttpListener();
            updates.Prefixes.Add("http://127.0.0.1:" + port + "/");
            updates.Start();
            string json = "{\"build\":" + build + ",\"version\":\"0." + build + ".0\"}";
            new Thread(() =>
            {
                try
                {
                    while (updates.IsListening)
                    {
                        var c = updates.GetContext();
                        byte[] b = Encoding.UTF8.GetBytes(json);
                        c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            File.WriteAllText(Path.Combine(Data, "Config", "update.txt"), "http://127.0.0.1:" + port + "/\n");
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
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;   // Debug or Release
            string player = Path.Combine(Root, "stubs", "Player", "bin", config, "net10.0", "Player.dll");
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(player);
            if (!RealTime) psi.ArgumentList.Add("--fast");
            psi.ArgumentList.Add("--data");
            psi.ArgumentList.Add(Data);
            foreach (var a in gameArgs) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            try { p.StandardInput.Write(script.Replace("\r", "")); p.StandardInput.Close(); }
            catch (IOException) { }   // the game may end before it has read all the script
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("the game did not end:\n" + output.Result); }
            return output.Result + err.Result;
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
