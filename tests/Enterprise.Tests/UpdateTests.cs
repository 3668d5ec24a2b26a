using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Enterprise.Update;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    public class UpdateTests
    {
        // Button centres on the 1920x1080 screen: the title's and the update gate's.
        const string Start = "960 760", Join = "960 538", CheckForUpdates = "960 464", UpdateButton = "960 300";

        [Fact]
        public void TheCheckRunsAtBootFromTheButtonAndOnOpeningTheLobbyAndANewerBuildGatesPlay()
        {
            using (var off = new GameRun { RealTime = true })   // nothing listens at its update address
                Assert.Contains("Couldn't check for updates.", GameRun.Screens(off.Play("wait 1s\nscreen\n"))[0]);

            // Boot, the button and F10 find build 1; JOIN GAME finds build 2. Unforced checks are 5 s apart.
            using var run = new GameRun().WithUpdateServer(1, 1, 1, 2);
            string output = run.Play($@"wait 1s
screen
click {CheckForUpdates}
wait 1s
click {Start}
wait 5s
key f10
wait 1s
key f10
wait 2
key escape
wait 5s
click {Join}
wait 1s
screen
key f10
wait 2
key escape
wait 2
key f10
wait 2
screen
");
            var s = GameRun.Screens(output);
            Assert.Contains("You have the newest version.", s[0]);
            Assert.Equal(3, Regex.Matches(output, @"Server has build 1, this is build 1 -> UpToDate").Count);
            foreach (var text in new[] { "UPDATE REQUIRED", "BUILD 1  ->  BUILD 2", "Version 0.2.0", "What build 2 brings." })
                Assert.Contains(text, s[1]);
            // F10 closed the lobby; Escape and F10 would open the menu and the lobby in play, but not behind the gate.
            Assert.Contains("UPDATE REQUIRED", s[2]);
            Assert.DoesNotContain("CREW NETWORK", s[2]);
            Assert.DoesNotContain("CONTINUE GAME", s[2]);
        }

        [Fact]
        public void TheUpdateButtonWithNoPlatformUpdaterSaysTheInstallerComesNext()
        {
            using var run = new GameRun().WithUpdateServer(2);
            var s = GameRun.Screens(run.Play($"wait 1s\nclick {UpdateButton}\nwait 2\nscreen\n"));
            Assert.Contains("The installer comes in the next step.", s[0]);
        }

        [Fact]
        public void UpdateIODownloadsChecksTheSizeAndTheSha256AndGivesUpOnAStall()
        {
            using var run = new GameRun().WithUpdateServer(2);
            byte[] zip = Encoding.UTF8.GetBytes("the files of build 2");
            run.Files["build2.zip"] = zip;
            string url = run.UpdateAddress + "build2.zip", path = Path.Combine(run.Data, "download", "build2.zip");
            string sha = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
            var r = new UpdateResult();

            Finish(UpdateIO.Download(url, path, zip.Length, null, r));
            Assert.True(r.ok, r.error);
            Finish(UpdateIO.VerifySha256(path, sha, r));
            Assert.True(r.ok, r.error);
            Finish(UpdateIO.VerifySha256(path, new string('0', 64), r));
            Assert.Contains("checksum differs", r.error);
            Assert.False(File.Exists(path));

            Finish(UpdateIO.Download(url, path, zip.Length + 1, null, r));
            Assert.Contains("wrong size (" + zip.Length + " instead of " + (zip.Length + 1), r.error);
            Assert.False(File.Exists(path));

            var quiet = new TcpListener(IPAddress.Loopback, 0);   // takes the connection and never answers
            quiet.Start();
            Finish(UpdateIO.Download("http://127.0.0.1:" + ((IPEndPoint)quiet.LocalEndpoint).Port + "/build2.zip", path, 0, null, r), frames: true);
            quiet.Stop();
            Assert.Equal("The download stalled.", r.error);
            Assert.False(File.Exists(path));
        }

        // Runs one of the game's coroutines to its end, a minute's steps at most; with frames, 1/60 s of game time passes at each step.
        static void Finish(IEnumerator routine, bool frames = false)
        {
            for (int step = 0; routine.MoveNext(); step++)
            {
                Assert.True(step < 3600, "still running after 3600 steps");
                if (frames) EngineHost.Frame(); else Thread.Sleep(1);
            }
        }
    }
}
