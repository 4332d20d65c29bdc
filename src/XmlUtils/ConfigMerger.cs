/*
 * Checks that the base config, mods and output folders exist, then merges blocks.xml and after it
 * items.xml, each through its own merger fed the base folder, a list of mod files and the output
 * folder. GetModXMLs builds each list from the direct subfolders of the mods folder, placing a
 * subfolder's ModInfo.xml ahead of its data file so that mod's removals run before its own
 * entries. Any failure returns false at once, and because blocks.xml is saved before items are
 * merged, a failed items merge leaves the new blocks.xml in place.
 */
using System.Collections.Generic;
using System.IO;

namespace WorldConfigs.XmlUtils
{
    public class ConfigMerger
    {
        string baseConfigPath;
        string modsPath;
        string outputPath;

        public ConfigMerger(string _baseConfigPath, string _modsPath, string _outputPath)
        {
            baseConfigPath = _baseConfigPath;
            modsPath = _modsPath;
            outputPath = _outputPath;
        }

        /// <summary>
        /// Returns true only when both merges succeed; a missing folder fails before any file is
        /// read.
        /// </summary>
        public bool Merge()
        {
            //Check paths
            if (!Directory.Exists(baseConfigPath))
            {
                API.WriteLog("Invalid Base Config Path: " + baseConfigPath);
                return false;
            }
            if (!Directory.Exists(modsPath))
            {
                API.WriteLog("Invalid Mods Path: " + modsPath);
                return false;
            }
            if (!Directory.Exists(outputPath))
            {
                API.WriteLog("Invalid Output Path: " + outputPath);
                return false;
            }

            //Merge Blocks file
            List<string> modBlocksXMLs = GetModXMLs(modsPath, "blocks.xml");
            blocks curBlocks = new blocks(baseConfigPath, modBlocksXMLs, outputPath);
            if (!curBlocks.Merge())
            {
                API.WriteLog("Could not merge blocks.xml");
                return false;
            }

            //Merge Items file
            List<string> modItemXMLs = GetModXMLs(modsPath, "items.xml");
            items curItems = new items(baseConfigPath, modItemXMLs, outputPath);
            if (!curItems.Merge())
            {
                API.WriteLog("Could not merge items.xml");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each subfolder adds its ModInfo.xml and then fileName when they exist, so Mods/A holding
        /// both yields A/ModInfo.xml followed by A/blocks.xml, and a subfolder holding neither adds
        /// nothing.
        /// </summary>
        private static List<string> GetModXMLs(string modPath, string fileName)
        {
            API.WriteLog("Checking Mods folder: " + modPath);
            List<string> output = new List<string>();

            DirectoryInfo modDir = new DirectoryInfo(modPath);
            if (!modDir.Exists) return output;

            DirectoryInfo[] dirs = modDir.GetDirectories();

            foreach (DirectoryInfo dir in dirs)
            {
                API.WriteLog(dir.FullName);
                if (File.Exists(dir.FullName + Path.DirectorySeparatorChar + "ModInfo.xml"))
                {
                    API.WriteLog("Adding " + fileName + ": " + dir.FullName + Path.DirectorySeparatorChar + "ModInfo.xml");
                    output.Add(dir.FullName + Path.DirectorySeparatorChar + "ModInfo.xml");
                }
                if (File.Exists(dir.FullName + Path.DirectorySeparatorChar + fileName))
                {
                    API.WriteLog("Adding " + fileName + ": " + dir.FullName + Path.DirectorySeparatorChar + fileName);
                    output.Add(dir.FullName + Path.DirectorySeparatorChar + fileName);
                }
            }

            return output;
        }
    }
}
