using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Enterprise.Missions;
using Enterprise.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Xunit;

namespace Enterprise.Tests
{
    public class TouchTests
    {
        /// <summary>GameRun.Play with ST_TOUCH=1 in the Player's environment (--fast).</summary>
        static string PlayTouch(GameRun run, string script)
        {
            var psi = GameRun.Dotnet(GameRun.Built("Player"), "--fast", "--data", run.Data);
            psi.Environment["ST_TOUCH"] = "1";
            using var p = Process.Start(psi);
            var output = p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEndAsync();
            try { p.StandardInput.Write(script); p.StandardInput.Close(); }
            catch (IOException) { }
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("the game did not end:\n" + output.Result); }
            return output.Result + err.Result;
        }

        static float CameraZ(string screen)
        {
            var m = Regex.Match(screen, @"""Main Camera"" at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            return float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TheUseButtonTakesThePaddAndTheStickWalks()
        {
            using var run = new GameRun();
            // The left button is the one finger. The Player holds it only through a `click` each frame
            // (the release and the next press land in the same frame), so a held finger is a run of clicks.
            string walk = "click 300 300\n" + string.Concat(Enumerable.Repeat("click 300 410\n", 20));
            var s = GameRun.Screens(PlayTouch(run, "wait 1s\nclick 960 760\nwait 10\n"
                + "click 1200 500\nclick 1384 212\nwait 5\nscreen\n"      // a drag on the look area: down at the chair's PADD
                + "click 1785 115\nwait 10\nscreen\n"                      // USE
                + walk + "wait 5\nscreen\n"));
            Assert.Contains("Press E to take PADD", s[0]);
            Assert.Contains("USE", s[0]);
            Assert.Contains("RAISE", s[1]);                                // in hand: the carrying buttons show
            Assert.Contains("DROP", s[1]);
            Assert.True(CameraZ(s[2]) > CameraZ(s[1]) + 0.3f, s[2]);        // the stick walked forward
        }

        // ------------------------------------------------------------------ in-process

        /// <summary>Records what the touch state held each frame, after TouchControls' Update.</summary>
        class Reader : MonoBehaviour
        {
            public bool click;
            public Vector2 look;
            public string field = "";
            void Update()
            {
                click |= TouchState.ClickDown;
                look += TouchState.Look;
                // A text field as the game's have it (NetChat, the PADD's order line): the frame's text, then a backspace.
                field += PadInput.DrainText();
                if (PadInput.BackspaceDown && field.Length > 0) field = field.Substring(0, field.Length - 1);
            }
        }

        /// <summary>TouchControls on the simulated touchscreen, in play (cursor locked), the mouse being the finger.</summary>
        sealed class Glass : IDisposable
        {
            readonly GameObject go;
            public readonly TouchControls controls;
            public readonly Reader reader;

            public Glass(int width = 1920, int height = 1080)
            {
                EngineHost.DataFolder = Path.Combine(Path.GetTempPath(), "enterprise-touch-" + Guid.NewGuid().ToString("N"));
                Screen.SetResolution(width, height, FullScreenMode.FullScreenWindow);
                Cursor.lockState = CursorLockMode.Locked;
                TouchSimulation.Enable();
                go = new GameObject("TouchControls");
                controls = go.AddComponent<TouchControls>();
                reader = go.AddComponent<Reader>();
                EngineHost.Frame();
            }

            public void Down(float x, float y) { InputFeed.MousePosition(new Vector2(x, y)); InputFeed.MouseButton(0, true); EngineHost.Frame(); }
            public void To(float x, float y) { InputFeed.MousePosition(new Vector2(x, y)); EngineHost.Frame(); }
            public void Up() { InputFeed.MouseButton(0, false); EngineHost.Frame(); }

            public void Dispose()
            {
                Up();
                PadInput.KeysCaptured = false;
                UnityEngine.Object.Destroy(go);
                Cursor.lockState = CursorLockMode.None;
                Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
                EngineHost.Frame();
                EngineHost.Frame();
            }
        }

        [Fact]
        public void TheStickHasADeadZoneRampsToTheRingAndRunsPastIt()
        {
            using var g = new Glass(1280, 720);
            float r = 110f * 720f / 1080f;                    // the ring's radius in pixels on this screen
            g.Down(200, 200);
            g.To(200, 200 + 0.1f * r);
            Assert.Equal(Vector2.zero, TouchState.Move);
            g.To(200, 200 + 0.5f * r);
            Assert.Equal(0.35f / 0.85f, TouchState.Move.y, 3);
            Assert.False(TouchState.Run);
            g.To(200 + 1.5f * r, 200);
            Assert.Equal(1f, TouchState.Move.x, 3);
            Assert.True(TouchState.Run);
            g.Up();
            Assert.Equal(Vector2.zero, TouchState.Move);
        }

        [Fact]
        public void ATapOnTheLookAreaClicksADragOrALongPressDoesNot()
        {
            using var g = new Glass();
            g.Down(1200, 500);
            g.Up();
            Assert.True(g.reader.click);

            g.reader.click = false;
            g.Down(1200, 500);
            g.To(1300, 500);
            g.Up();
            Assert.False(g.reader.click);
            Assert.Equal(8f, g.reader.look.x, 3);             // 100 pixels at 0.08

            g.Down(1200, 500);
            for (int i = 0; i < 20; i++) EngineHost.Frame();  // a third of a second
            g.Up();
            Assert.False(g.reader.click);
        }

        [Fact]
        public void AnEditOnTheOnScreenKeyboardReachesTheFieldAsTyped()
        {
            using var g = new Glass();
            PadInput.KeysCaptured = true;                      // the game wants text: the keyboard opens
            EngineHost.Frame();
            var kb = (TouchScreenKeyboard)typeof(TouchControls).GetField("keyboard", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g.controls);
            kb.text = "hello";
            EngineHost.Frame();
            kb.text = "help";                                  // two backspaces, then "p"
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.Equal("help", g.reader.field);
        }
    }
}
