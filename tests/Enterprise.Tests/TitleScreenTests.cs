/*
 * Clicks the title screen's button centres in a played run and reads its screen dumps. It checks
 * the menu labels, the save list behind LOAD SAVE and BACK out of it, START into play, Escape to
 * the pause menu and EXIT ending the run. It also checks that the list shows only real saves found
 * on disk.
 */
using System.IO;
using Enterprise.Data;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    public class TitleScreenTests
    {
        // Button centres on the 1920x1080 screen, as the title lays them out.
        const string Start = "960 760", NewSave = "960 686", Load = "960 612", Exit = "960 390", Back = "960 330";

        [Fact]
        public void TitleButtonsOpenTheSavesCloseTheMenuAndExit()
        {
            using var run = new GameRun().WithUpdateServer(1);
            string output = run.Play($@"wait 7s
screen
click {Load}
wait 2
screen
click {Back}
wait 2
screen
click {Start}
wait 2
screen
key escape
wait 2
screen
click {Exit}
wait 2
screen
");
            var s = GameRun.Screens(output);
            Assert.Equal(5, s.Length);   // EXIT ended the run before the sixth
            foreach (var label in new[] { "ENTERPRISE", "START GAME", "NEW SAVE", "LOAD SAVE", "JOIN GAME", "CHECK FOR UPDATES", "EXIT", "Build 1" })
                Assert.Contains(label, s[0]);
            Assert.Contains("No saves yet.", s[1]);
            Assert.Contains("BACK", s[1]);
            Assert.DoesNotContain("START GAME", s[1]);
            Assert.Contains("START GAME", s[2]);
            Assert.DoesNotContain("TitleCanvas", s[3]);
            Assert.Contains("CONTINUE GAME", s[4]);
        }

        [Fact]
        public void LoadSaveListsTheSavesOnDisk()
        {
            using var run = new GameRun().WithUpdateServer(1);
            EngineHost.DataFolder = run.Data;
            SaveSystem.Save(SaveSystem.AutosaveSlot, new SaveData { ship = new ShipState() });
            SaveSystem.Save("save_20260101_120000", new SaveData { ship = new ShipState() });
            // A JSON file in the saves folder with no ship data.
            File.WriteAllText(Path.Combine(SaveSystem.FolderPath, "notes.json"), "{\"text\":\"not a save\"}");

            var s = GameRun.Screens(run.Play($"wait 7s\nclick {Load}\nwait 2\nscreen\n"));
            Assert.Contains("CURRENT SHIP", s[0]);
            // Split yields one piece more than there are occurrences. The autosave's CURRENT SHIP
            // row plus the dated slot's SAVE row make 2, so notes.json adds no row.
            Assert.Equal(2, s[0].Split("SAVE   ").Length - 1 + s[0].Split("CURRENT SHIP").Length - 1);
            Assert.DoesNotContain("No saves yet.", s[0]);
        }
    }
}
