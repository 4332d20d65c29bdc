using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace WorldConfigs
{
    /// <summary>
    /// Mod entry point that keeps a per-save copy of the base Config folder and the current world
    /// folder under the save's own directory.
    /// </summary>
    public class API : ModApiAbstract
    {
        public API()
        {
            // Every derived path hangs off this per-save folder, so two saves of the same world
            // keep separate copies.
            string basePath   = GamePrefs.GetString(EnumGamePrefs.UserDataFolder) + Path.DirectorySeparatorChar + GamePrefs.GetString(EnumGamePrefs.GameWorld) + Path.DirectorySeparatorChar + GamePrefs.GetString(EnumGamePrefs.GameName);
            string configPath = basePath + Path.DirectorySeparatorChar + "WorldConfigs/Config";
            string worldPath  = basePath + Path.DirectorySeparatorChar + "WorldConfigs/Worlds/" + GamePrefs.GetString(EnumGamePrefs.GameWorld);
            // Game data lives one level above the Unity data folder, hence the ".." segment.
            string dstConfig  = UnityEngine.Application.dataPath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "Data/Config";
            string dstWorld   = UnityEngine.Application.dataPath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "Data/Worlds" + Path.DirectorySeparatorChar + GamePrefs.GetString(EnumGamePrefs.GameWorld);
            string modPath    = basePath + Path.DirectorySeparatorChar + "WorldConfigs" + Path.DirectorySeparatorChar + "Mods";

            // The presence of the saved Config folder is the only marker checked; a world folder that
            // is not there, in the game or in the save, is skipped.
            if (!Directory.Exists(configPath))
            {
                WriteLog("Backing up Base Config Files");
                // Dir doesnt exist, copy the base folders OVER the wc location
                DirectoryCopy(dstConfig, configPath, true);
                if (Directory.Exists(dstWorld)) DirectoryCopy(dstWorld,  worldPath,  true);
            }
            else
            {

                WriteLog("Base Config Already Backed Up");
                // Restoring overwrites same-named game files but never deletes files that exist
                // only in the game folders.
                DirectoryCopy(configPath, dstConfig, true);
                if (Directory.Exists(worldPath)) DirectoryCopy(worldPath, dstWorld, true);
            }

            // The save's Config copy is the base, so each start merges the save's mods afresh.
            new XmlUtils.ConfigMerger(configPath, modPath, dstConfig).Merge();
        }

        /// <summary>
        /// Prefixes every line so this mod's output can be found in the shared game log.
        /// </summary>
        public static void WriteLog(string message)
        {
            Log.Out("[WorldConfigs] " + message);
        }

        public override void GameStartDone()
        {
        }

        /// <summary>
        /// Returns the full path of fileName in each direct subfolder of modPath that has one; a
        /// missing modPath gives an empty list rather than an error.
        /// </summary>
        private static List<string> GetModXMLs(string modPath, string fileName)
        {
            WriteLog("Checking Mods folder: " + modPath);
            List<string> output = new List<string>();

            DirectoryInfo modDir = new DirectoryInfo(modPath);
            if (!modDir.Exists) return output;

            DirectoryInfo[] dirs = modDir.GetDirectories();

            foreach (DirectoryInfo dir in dirs)
            {
                WriteLog(dir.FullName);
                if (File.Exists(dir.FullName + Path.DirectorySeparatorChar + fileName))
                {
                    WriteLog("Adding " + fileName + ": " + dir.FullName + Path.DirectorySeparatorChar + fileName);
                    output.Add(dir.FullName + Path.DirectorySeparatorChar + fileName);
                }
            }

            return output;
        }

    /// <summary>
    /// Recursive copy that overwrites existing files in the destination and leaves extra
    /// destination files in place.
    /// </summary>
    private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                // Thrown, not logged, so a missing source aborts the caller; in the constructor
                // this escapes to the game.
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // Subfolders are listed before any copying so folders created during the copy are not
            // picked up.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    // Recursion has no depth limit; a junction pointing back into the source would
                    // loop.
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

    }
}
