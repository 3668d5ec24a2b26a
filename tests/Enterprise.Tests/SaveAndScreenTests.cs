/*
 * Saves written in-process through SaveSystem come back from ListSlots newest first. Pressing F11
 * in a played run switches the window mode and stores the choice in playerprefs.json. The next run
 * on the same data folder starts in that stored mode.
 */
using System.IO;
using Enterprise.Data;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    public class SaveAndScreenTests
    {
        [Fact]
        public void SavesAreListedNewestFirst()
        {
            using var run = new GameRun();
            EngineHost.DataFolder = run.Data;
            SaveSystem.Save(SaveSystem.AutosaveSlot, new SaveData { ship = new ShipState() });
            // Spaces the two write times apart. By name "autosave" sorts before "save_...", so
            // getting the dated slot first shows the list is ordered by age.
            System.Threading.Thread.Sleep(20);
            SaveSystem.Save("save_20260101_120000", new SaveData { ship = new ShipState() });
            Assert.Equal(new[] { "save_20260101_120000", "autosave" }, SaveSystem.ListSlots().ConvertAll(x => x.slot));
        }

        [Fact]
        public void F11TogglesTheWindowModeAndKeepsIt()
        {
            using var run = new GameRun();
            var first = GameRun.Screens(run.Play("wait 2\nkey f11\nwait 2\nscreen\n"));
            Assert.Contains("Screen 1440x810", first[0]);
            Assert.Contains("\"fullscreen\"", File.ReadAllText(Path.Combine(run.Data, "playerprefs.json")));

            // Same GameRun and data folder, so this play reads the preference the first one wrote.
            var second = GameRun.Screens(run.Play("wait 2\nscreen\nkey f11\nwait 2\nscreen\n"));
            Assert.Contains("Screen 1440x810", second[0]);   // the kept choice is applied at start
            Assert.Contains("Screen 1920x1080", second[1]);
        }
    }
}
