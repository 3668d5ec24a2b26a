using System.IO;
using Enterprise.Data;
using UnityEngine;
using Xunit;

namespace Enterprise.Tests
{
    public class SaveAndScreenTests
    {
        [Fact]
        public void SavesAreWrittenListedNewestFirstLoadedAndArchived()
        {
            using var run = new GameRun();
            EngineHost.DataFolder = run.Data;
            var ship = new ShipState { hull = 42f };
            SaveSystem.Save("older", new SaveData { ship = new ShipState() });
            System.Threading.Thread.Sleep(20);
            SaveSystem.Save(SaveSystem.AutosaveSlot, new SaveData { ship = ship });
            File.WriteAllText(Path.Combine(SaveSystem.FolderPath, "settings.json"), "{\"volume\":3}");

            var slots = SaveSystem.ListSlots();
            Assert.Equal(new[] { "autosave", "older" }, slots.ConvertAll(x => x.slot));
            Assert.Equal(42f, SaveSystem.Load(SaveSystem.AutosaveSlot).ship.hull);
            Assert.Null(SaveSystem.Load("missing"));

            SaveSystem.ArchiveAutosave();
            Assert.False(SaveSystem.Exists(SaveSystem.AutosaveSlot));
            var archived = SaveSystem.ListSlots().Find(x => x.slot.StartsWith("save_"));
            Assert.Equal(42f, SaveSystem.Load(archived.slot).ship.hull);
        }

        [Fact]
        public void F11TogglesTheWindowModeAndKeepsIt()
        {
            using var run = new GameRun();
            var first = GameRun.Screens(run.Play("wait 2\nkey f11\nwait 2\nscreen\n"));
            Assert.Contains("Screen 1440x810", first[0]);
            Assert.Contains("\"fullscreen\"", File.ReadAllText(Path.Combine(run.Data, "playerprefs.json")));

            var second = GameRun.Screens(run.Play("wait 2\nscreen\nkey f11\nwait 2\nscreen\n"));
            Assert.Contains("Screen 1440x810", second[0]);   // the kept choice is applied at start
            Assert.Contains("Screen 1920x1080", second[1]);
        }
    }
}
