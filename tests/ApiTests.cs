/*
 * Starts the mod the way the game host does, on a scratch copy of the test output's game folder,
 * and checks what it leaves in that copy's Data folder and in the save's WorldConfigs folder. The
 * constructor builds a fresh temp tree per test, and Dispose removes it. Start sets the prefs and
 * dataPath before calling GameStartDone. Calling Start twice in one test plays a first launch and
 * then a later one over the same files.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace WorldConfigs
{
    /// <summary>
    /// Starts the mod as the game does, on a scratch copy of stubs/game. GamePrefs and dataPath are
    /// static, so every test that sets them stays in this class, whose tests never run in parallel.
    /// </summary>
    public class ApiTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so root already exists when the
        /// constructor combines paths under it.
        /// </summary>
        private string root = Directory.CreateTempSubdirectory("WorldConfigs").FullName;
        private string game;
        private string save;

        public ApiTests()
        {
            game = Path.Combine(root, "game");
            // UserData, then world, then game name: the same values Start sets, so this is where
            // the tests expect the mod's backups and Mods folder.
            save = Path.Combine(root, "UserData", "Meadow", "MySave", "WorldConfigs");
            // This folder is never changed, so it is the reference for what the game files held
            // before any start.
            string source = Path.Combine(AppContext.BaseDirectory, "game");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps the tree, so source/Data/Config/blocks.xml lands at
                // root/game/Data/Config/blocks.xml.
                string target = Path.Combine(game, Path.GetRelativePath(source, file));
                // File.Copy does not create missing parent folders.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private void Start()
        {
            GamePrefs.SetString(EnumGamePrefs.UserDataFolder, Path.Combine(root, "UserData"));
            GamePrefs.SetString(EnumGamePrefs.GameWorld, "Meadow");
            GamePrefs.SetString(EnumGamePrefs.GameName, "MySave");
            // Game_Data sits beside Data in the copy, so the mod's one-level-up Data folder is the
            // copy's Data folder.
            UnityEngine.Application.dataPath = Path.Combine(game, "Game_Data");
            // A new API object on each call, so nothing from an earlier start carries over in the
            // instance.
            new API().GameStartDone();
        }

        [Fact]
        public void FirstStartBacksUpConfigAndWorld()
        {
            Start();

            Assert.Equal(File.ReadAllText(Path.Combine(game, "Data", "Config", "blocks.xml")),
                File.ReadAllText(Path.Combine(save, "Config", "blocks.xml")));
            Assert.True(File.Exists(Path.Combine(save, "Config", "items.xml")));
            Assert.True(File.Exists(Path.Combine(save, "Worlds", "Meadow", "world.txt")));
        }

        [Fact]
        public void StartsWithoutWorldFolderInGame()
        {
            // With no world folder in the game, both starts must still finish, and no world backup
            // may appear.
            Directory.Delete(Path.Combine(game, "Data", "Worlds", "Meadow"), true);

            Start();
            Start();

            Assert.True(File.Exists(Path.Combine(save, "Config", "blocks.xml")));
            Assert.False(Directory.Exists(Path.Combine(save, "Worlds", "Meadow")));
        }

        [Fact]
        public void LaterStartRestoresChangedGameFile()
        {
            string worldFile = Path.Combine(game, "Data", "Worlds", "Meadow", "world.txt");
            string original = File.ReadAllText(worldFile);
            Start();
            // The change is made after the first start has taken its backup, so only a restore
            // from that backup can bring the original text back.
            File.WriteAllText(worldFile, "changed");

            Start();

            Assert.Equal(original, File.ReadAllText(worldFile));
        }

        [Fact]
        public void StartMergesSaveModsIntoGameConfig()
        {
            // The mod is written before the first start, so that start both backs up and merges.
            string mod = Directory.CreateDirectory(Path.Combine(save, "Mods", "mod")).FullName;
            File.WriteAllText(Path.Combine(mod, "blocks.xml"),
                "<blocks><block id=\"1\" name=\"granite\" /><block id=\"50\" name=\"ore\" /></blocks>");
            File.WriteAllText(Path.Combine(mod, "items.xml"), "<items><item id=\"1\" name=\"pebble\" /></items>");
            File.WriteAllText(Path.Combine(mod, "ModInfo.xml"),
                "<ModInfo><remove><blocks><block name=\"dirt\" /></blocks><items><item id=\"2\" /></items></remove></ModInfo>");

            Start();

            // dirt is gone through the ModInfo removal, granite holds id 1, and ore keeps the id
            // 50 it was given.
            Assert.Equal("air=0 granite=1 grass=3 ore=50", Entries(Path.Combine(game, "Data", "Config", "blocks.xml")));
            Assert.Equal("stick=0 pebble=1", Entries(Path.Combine(game, "Data", "Config", "items.xml")));
            // Compared with the untouched source, not the game copy, since the copy's Config now
            // holds the merged result; the backup must show no trace of the mod.
            Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "game", "Data", "Config", "blocks.xml")),
                File.ReadAllText(Path.Combine(save, "Config", "blocks.xml")));
        }

        /// <summary>
        /// The name=id pairs of a merged file's entries, in document order.
        /// </summary>
        internal static string Entries(string path)
        {
            XElement root = XElement.Load(path);
            // Every child must carry both name and id, or .Value on a null attribute throws and
            // the test fails.
            return string.Join(" ", root.Elements().Select(e => e.Attribute("name").Value + "=" + e.Attribute("id").Value));
        }
    }
}
