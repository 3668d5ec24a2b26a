// Stands in for the Unity player: boots the game on the UnityEngine stand-in and runs its frames at 60 a second,
// fed by commands typed on standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    static readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    static int waitFrames;
    static Action nextBoundary;
    static bool quit;

    static int Main(string[] args)
    {
        Console.SetOut(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }));
        // The Player's own options use a double dash; everything else is the game's (Environment.GetCommandLineArgs()).
        string data = Environment.GetEnvironmentVariable("ENTERPRISE_DATA");
        bool fast = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else if (args[i] == "--fast") fast = true;
        }
        if (string.IsNullOrEmpty(data))
            data = Path.Combine(Path.GetTempPath(), "enterprise-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Environment.ProcessId);
        Directory.CreateDirectory(data);
        EngineHost.DataFolder = Path.GetFullPath(data);

        try { EngineHost.Boot(Assembly.Load("Enterprise")); }
        catch (Exception e) { Console.WriteLine(e); }

        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) lines.Add(line);
            lines.Add(null);
        }) { IsBackground = true };
        reader.Start();

        var clock = Stopwatch.StartNew();
        double next = 0, step = 1.0 / 60.0;
        // Unity's player runs its frames from the engine's own loop and reads input from real
        // devices; here each pass of this loop is one frame, paced to 1/60 s unless --fast, and
        // all input comes from the typed commands.
        while (!quit)
        {
            // Frame boundary: finish last frame's click, then take at most one command unless waiting.
            // Fast runs wait for the next command, so a script gives the same frames every time.
            var pending = nextBoundary; nextBoundary = null; pending?.Invoke();
            if (waitFrames > 0) waitFrames--;
            else if (fast || lines.Count > 0)
            {
                string line = lines.Take();
                // The end of input quits.
                if (line == null) break;
                Run(line.TrimStart());
            }
            if (quit) break;

            try { EngineHost.Frame(); }
            catch (Exception e) { Console.WriteLine(e); }
            if (EngineHost.QuitRequested) break;

            if (!fast)
            {
                next = Math.Max(next + step, clock.Elapsed.TotalSeconds);
                double ahead = next - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
        }

        try { EngineHost.Shutdown(); }
        catch (Exception e) { Console.WriteLine(e); }
        return 0;
    }

    static void Run(string line)
    {
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        string cmd = w[0].ToLowerInvariant();
        Key key;
        float a, b;
        switch (cmd)
        {
            case "key" when w.Length == 2 && ParseKey(w[1], out key): InputFeed.Tap(key); return;
            case "down" when w.Length == 2 && ParseKey(w[1], out key): InputFeed.Down(key); return;
            case "up" when w.Length == 2 && ParseKey(w[1], out key): InputFeed.Up(key); return;
            case "type" when w.Length > 1: InputFeed.Text(line.Substring(5)); return;
            case "mouse" when w.Length == 3 && Num(w[1], out a) && Num(w[2], out b): InputFeed.MousePosition(new Vector2(a, b)); return;
            case "look" when w.Length == 3 && Num(w[1], out a) && Num(w[2], out b): InputFeed.MouseDelta(new Vector2(a, b)); return;
            case "scroll" when w.Length == 2 && Num(w[1], out a): InputFeed.Scroll(a); return;
            case "click" when w.Length == 1: Press(0); return;
            case "click" when w.Length == 3 && Num(w[1], out a) && Num(w[2], out b): InputFeed.MousePosition(new Vector2(a, b)); Press(0); return;
            case "rclick" when w.Length == 1: Press(1); return;
            case "wait" when w.Length == 2 && Num(w[1].TrimEnd('s', 'S'), out a):
                // The frame this command starts counts as the first one waited.
                waitFrames = Math.Max(0, (int)Math.Round(w[1].EndsWith("s", StringComparison.OrdinalIgnoreCase) ? a * 60f : a) - 1);
                return;
            case "screen" when w.Length == 1:
                Console.WriteLine("--- screen ---");
                Console.WriteLine(ScreenReport.Describe().TrimEnd('\n', '\r'));
                Console.WriteLine("--- end ---");
                return;
            case "quit" when w.Length == 1: quit = true; return;
            default: Console.WriteLine("? " + line); return;
        }
    }

    // Button down for the next frame, up for the one after.
    static void Press(int button)
    {
        InputFeed.MouseButton(button, true);
        nextBoundary = () => InputFeed.MouseButton(button, false);
    }

    static bool ParseKey(string name, out Key key)
    {
        string match = Enum.GetNames(typeof(Key)).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        key = match == null ? Key.None : Enum.Parse<Key>(match);
        return match != null && key != Key.None;
    }

    static bool Num(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
