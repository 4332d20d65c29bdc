using System;
using System.IO;
using Xunit;

namespace WorldConfigs
{
    /// <summary>
    /// Starts the mod as the game does, on a scratch copy of stubs/game. GamePrefs and dataPath are
    /// static, so every test that sets them stays in this class, whose tests never run in parallel.
    /// </summary>
    public class ApiTests : IDisposable
    {
        private string root = Directory.CreateTempSubdirectory("WorldConfigs").FullName;
        private string game;
        private string save;

        public ApiTests()
        {
            game = Path.Combine(root, "game");
            save = Path.Combine(root, "UserData", "Meadow", "MySave", "WorldConfigs");
            string source = Path.Combine(AppContext.BaseDirectory, "game");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(game, Path.GetRelativePath(source, file));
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
            UnityEngine.Application.dataPath = Path.Combine(game, "Game_Data");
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
        public void LaterStartRestoresChangedGameFile()
        {
            string worldFile = Path.Combine(game, "Data", "Worlds", "Meadow", "world.txt");
            string original = File.ReadAllText(worldFile);
            Start();
            File.WriteAllText(worldFile, "changed");

            Start();

            Assert.Equal(original, File.ReadAllText(worldFile));
        }
    }
}
