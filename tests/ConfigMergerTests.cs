/*
 * Runs ConfigMerger directly on temp Config, Mods and Output folders, without the game start. The
 * constructor writes one base with ids 0 to 3 as both blocks.xml and items.xml. Each test writes
 * files into one mod folder, then checks Merge's result and reads the output through
 * ApiTests.Entries.
 */
using System;
using System.IO;
using WorldConfigs.XmlUtils;
using Xunit;

namespace WorldConfigs
{
    /// <summary>
    /// Merges on folders made here; each block case is written again for items, so both mergers
    /// take the same rules.
    /// </summary>
    public class ConfigMergerTests : IDisposable
    {
        private string root = Directory.CreateTempSubdirectory("WorldConfigs").FullName;
        private string baseDir;
        private string modsDir;
        private string outDir;
        private string mod;

        public ConfigMergerTests()
        {
            baseDir = Directory.CreateDirectory(Path.Combine(root, "Config")).FullName;
            modsDir = Directory.CreateDirectory(Path.Combine(root, "Mods")).FullName;
            outDir = Directory.CreateDirectory(Path.Combine(root, "Output")).FullName;
            mod = Directory.CreateDirectory(Path.Combine(modsDir, "mod")).FullName;
            // Ids 0 to 3 with no gap, so a new name must take an id past the highest.
            WriteBoth(baseDir, "<blocks><block id=\"0\" name=\"a\" /><block id=\"1\" name=\"b\" />"
                + "<block id=\"2\" name=\"c\" /><block id=\"3\" name=\"d\" /></blocks>");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private static void WriteBoth(string dir, string blocksXml)
        {
            File.WriteAllText(Path.Combine(dir, "blocks.xml"), blocksXml);
            // Replacing block with item turns the blocks text into a matching items text, tags and
            // all, so one string sets up both files.
            File.WriteAllText(Path.Combine(dir, "items.xml"), blocksXml.Replace("block", "item"));
        }

        [Fact]
        public void MergeAppliesIdNameAndRemovalRules()
        {
            // Removal of 2 by id and again by its name, of 3 by name, with a comment among them.
            string removals = "<blocks><!-- old --><block id=\"2\" /><block name=\"c\" /><block name=\"d\" /></blocks>";
            // One ModInfo carries the block removals and the item removals side by side under
            // remove.
            File.WriteAllText(Path.Combine(mod, "ModInfo.xml"),
                "<ModInfo><remove>" + removals + removals.Replace("block", "item") + "</remove></ModInfo>");
            // Traced against the expected line: b2 takes b's id 1, z and y keep 9 and 4, and a
            // keeps its base id 0. n1 and n2 get 5 and 6, skipping the 4 that y took and not
            // following z's 9. c and d come back after removal, c at its given 2 and d at 3.
            WriteBoth(mod, "<blocks><block id=\"1\" name=\"b2\" /><block id=\"9\" name=\"z\" /><block name=\"a\" />"
                + "<block id=\"4\" name=\"y\" /><block name=\"n1\" /><block name=\"n2\" /><block id=\"2\" name=\"c\" /><block name=\"d\" /></blocks>");

            // Merge reports success as true.
            Assert.True(new ConfigMerger(baseDir, modsDir, outDir).Merge());

            string expected = "a=0 b2=1 z=9 y=4 n1=5 n2=6 c=2 d=3";
            Assert.Equal(expected, ApiTests.Entries(Path.Combine(outDir, "blocks.xml")));
            Assert.Equal(expected, ApiTests.Entries(Path.Combine(outDir, "items.xml")));
        }

        [Theory]
        [InlineData("blocks.xml", "<blocks><block id=\"x\" /></blocks>")]
        [InlineData("blocks.xml", "<blocks><block id=\"1\"")]
        [InlineData("items.xml", "<items><item id=\"x\" /></items>")]
        [InlineData("items.xml", "<items><item id=\"1\"")]
        public void BadModFailsAndWritesNoOutput(string fileName, string xml)
        {
            // A non-numeric id or a cut-off document in either file must fail the merge.
            File.WriteAllText(Path.Combine(mod, fileName), xml);

            Assert.False(new ConfigMerger(baseDir, modsDir, outDir).Merge());
            // On failure that file is not written at all, so no partial output remains.
            Assert.False(File.Exists(Path.Combine(outDir, fileName)));
        }

        [Fact]
        public void MissingFolderFails()
        {
            string missing = Path.Combine(root, "missing");

            // A missing folder in any of the three places gives false rather than an exception.
            Assert.False(new ConfigMerger(missing, modsDir, outDir).Merge());
            Assert.False(new ConfigMerger(baseDir, missing, outDir).Merge());
            Assert.False(new ConfigMerger(baseDir, modsDir, missing).Merge());
        }
    }
}
