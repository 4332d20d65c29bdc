/*
 * Builds a merged blocks.xml by copying every child of the base file's root into a new document,
 * then applying each listed mod file in order and saving the result to the output path. Block
 * entries are tracked by id in idMap, which maps an id to the node now in the output, and by name
 * in nameMap, which maps a name to an id. With these maps a mod entry can replace a block in
 * place, be appended, or take the lowest free id when it gives only a name. A path containing
 * ModInfo.xml is read for removals instead. Any failure returns false before saving, so the output
 * file is written only when every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace WorldConfigs.XmlUtils
{
    public class blocks
    {
        /// <summary>
        /// Processed in list order, so a later file overrides an earlier one for the same id or
        /// name.
        /// </summary>
        public List<string> moddedBlocksFiles = new List<string>();
        public string baseFilePath;
        public string outputFilePath;

        /// <summary>
        /// Highest id handed out to a block added by name alone.
        /// </summary>
        private int MAX_ID = 2047;
        /// <summary>
        /// Maps each id to the node currently in outputDoc; replacing and removing look up the node
        /// to swap or drop here.
        /// </summary>
        private Dictionary<int, XmlNode> idMap = new Dictionary<int, XmlNode>();
        /// <summary>
        /// Maps a name to its id; a base block with a name but no parseable id is stored with -1.
        /// </summary>
        private Dictionary<string, int> nameMap = new Dictionary<string, int>();
        /// <summary>
        /// Base ids mapped to their child index in the base root; only the keys are read, to build
        /// availableIds.
        /// </summary>
        private Dictionary<int, int> usedIds = new Dictionary<int, int>();
        private Dictionary<string, int> usedNames = new Dictionary<string, int>();
        private Dictionary<int, string> usedNamesReversed = new Dictionary<int, string>();
        /// <summary>
        /// Ids still free for name-only blocks, built ascending and only ever shrunk, so index 0 is
        /// the lowest free id.
        /// </summary>
        private List<int> availableIds = new List<int>();
        /// <summary>
        /// parseBaseXML appends its declaration and root here, so a second Merge on the same
        /// instance would start from a document that already has them.
        /// </summary>
        private XmlDocument outputDoc = new XmlDocument();

        public blocks(string basePath, List<string> moddedFiles, string outputPath)
        {
            baseFilePath = basePath + Path.DirectorySeparatorChar + "blocks.xml";
            moddedBlocksFiles = moddedFiles;
            outputFilePath = outputPath + Path.DirectorySeparatorChar + "blocks.xml";
        }

        /// <summary>
        /// The base is parsed first because every mod step relies on the maps and the output root
        /// it sets up.
        /// </summary>
        public bool Merge()
        {
            API.WriteLog("Merging Block Files");
            if (!File.Exists(baseFilePath))
            {
                Log.Out("Base file does not exist");
                return false;
            }
            if (!parseBaseXML())
            {
                API.WriteLog("Could not parse Base XML");
                return false;

            }

            foreach (string modXML in moddedBlocksFiles)
            {
                API.WriteLog("Merging: " + modXML);
                // Any path containing ModInfo.xml, even in a folder name, is treated as a removal
                // list rather than a blocks file.
                if (modXML.IndexOf("ModInfo.xml") > -1)
                {
                    API.WriteLog("NEED TO PROCESS ModInfo for Removals");
                    if (!MergeModInfo(modXML))
                    {
                        API.WriteLog("Could not Merge ModInfo");
                        return false;
                    }
                    continue;
                }

                if (!MergeMod(modXML))
                {
                    API.WriteLog("Could not merge file: " + modXML);
                    return false;
                }
            }

            API.WriteLog("SAVING Merged Blocks xml FILE");
            // Save overwrites an existing file at the output path.
            outputDoc.Save(outputFilePath);

            return true;
        }

        private bool parseBaseXML()
        {
            XmlDocument baseDoc = new XmlDocument();
            // With no resolver, DTDs or entities that the file references are not fetched from
            // outside.
            baseDoc.XmlResolver = null;
            try
            {
                // Only XmlException is caught; an I/O error while reading propagates out of Merge.
                baseDoc.Load(baseFilePath);
            } catch (XmlException e)
            {
                API.WriteLog(e.Message);
                return false;
            }

            XmlNode baseRootNode = baseDoc.DocumentElement;

            // A shallow import copies the root element and its attributes but none of its
            // children; the loop below adds those.
            XmlNode outputRoot = outputDoc.ImportNode(baseRootNode, false);
            // The base file's own declaration is not copied; the output gets this one instead.
            XmlDeclaration xmldecl = outputDoc.CreateXmlDeclaration("1.0", "utf-8", "");
            outputDoc.AppendChild(xmldecl);
            outputDoc.AppendChild(outputRoot);

            // Every child, comments included, is copied in base order; only block elements,
            // matched case-insensitively, are indexed.
            for (int i = 0; i < baseRootNode.ChildNodes.Count; i++)
            {
                XmlNode curNode = baseRootNode.ChildNodes[i];
                int curId = -1;

                XmlNode newNode = outputDoc.ImportNode(curNode, true);
                outputDoc.DocumentElement.AppendChild(newNode);

                if (curNode.Name.ToLower() == "block")
                {
                    XmlNode newId = curNode.Attributes.GetNamedItem("id");
                    XmlNode newName = curNode.Attributes.GetNamedItem("name");

                    if (newId != null)
                    {
                        if (Int32.TryParse(newId.Value, out curId))
                        {
                            // Add throws ArgumentException on a repeated id in the base, and
                            // neither this method nor Merge catches it.
                            idMap.Add(curId, newNode);
                            usedIds.Add(curId, i);
                        }
                    }
                    if (newName != null)
                    {
                        // curId stays -1 when the id is missing or unparseable, so the name maps
                        // to -1; a second such named block or a repeated name makes Add throw.
                        nameMap.Add(newName.Value, curId);
                        usedNames.Add(newName.Value, curId);
                        usedNamesReversed.Add(curId, newName.Value);
                    }
                }

            }

            // Free ids are those from 0 to MAX_ID that the base does not use.
            for (int i = 0; i <= MAX_ID; i++)
            {
                // If the base uses ids 0, 1 and 3, the list runs 2, 4, 5 and onward up to 2047.
                if (!usedIds.ContainsKey(i)) availableIds.Add(i);
            }

            return true;
        }

        /// <summary>
        /// Children of the mod root are handled in order: block elements, matched case-sensitively,
        /// go through MergeBlockNode, and any other node, comments included, is appended to the
        /// output root unchanged.
        /// </summary>
        private bool MergeMod(string modPath)
        {
            XmlDocument modDoc = new XmlDocument();
            modDoc.XmlResolver = null;
            try
            {
                modDoc.Load(modPath);
            } catch (XmlException e)
            {
                API.WriteLog(e.Message);
                return false;
            }
            XmlNode modRootNode = modDoc.DocumentElement;

            for (int ctr = 0; ctr < modRootNode.ChildNodes.Count; ctr++)
            {
                XmlNode curNode = modRootNode.ChildNodes.Item(ctr);
                if (curNode.Name == "block")
                {
                    // The first failing block stops this file; nodes already merged stay in
                    // outputDoc, but nothing is saved because Merge then returns false.
                    if (!MergeBlockNode(curNode)) return false;
                } else
                {
                    XmlNode outputNode = outputDoc.ImportNode(curNode, true);
                    outputDoc.DocumentElement.AppendChild(outputNode);
                    continue;
                }
            }
            return true; 
        }

        /// <summary>
        /// An id attribute takes precedence over a name, so a block with both goes by id, and a
        /// non-numeric id fails even when a name is present.
        /// </summary>
        private bool MergeBlockNode(XmlNode blockNode)
        {
            XmlNode blockId = blockNode.Attributes.GetNamedItem("id");
            if (blockId != null)
            {
                int blockInt = -1;

                if (Int32.TryParse(blockId.Value, out blockInt))
                {
                    return MergeBlockById(blockInt, blockNode);
                }
                else
                {
                    API.WriteLog("Could not parse validate block id");
                    return false;
                }
            } 

            XmlNode blockName = blockNode.Attributes.GetNamedItem("name");
            if (blockName != null)
            {
                return MergeBlockByName(blockName.Value, blockNode);
            } else
            {
                API.WriteLog("No ID or name attribute for block");
                return false;
            }
        }

        /// <summary>
        /// A known id swaps the new node into the old node's position, and an unknown id is
        /// appended. The name is then pointed at this id, but any other name already mapped to it
        /// keeps its mapping: base id 5 named A, replaced by id 5 named B, leaves both A and B
        /// mapping to 5.
        /// </summary>
        private bool MergeBlockById(int blockId, XmlNode blockNode)
        {
            XmlNode importedNode = outputDoc.ImportNode(blockNode, true);


            if (idMap.ContainsKey(blockId))
            {
                XmlNode replacedNode;
                idMap.TryGetValue(blockId, out replacedNode);
                idMap.Remove(blockId);
                idMap.Add(blockId, importedNode);
                outputDoc.DocumentElement.ReplaceChild(importedNode, replacedNode);
            }
            else
            {
                // An id below 0 or above MAX_ID was never in availableIds, so the Remove below
                // changes nothing for it.
                idMap.Add(blockId, importedNode);
                // A new id is taken, so no name added later may be given it.
                availableIds.Remove(blockId);
                outputDoc.DocumentElement.AppendChild(importedNode);
            }

            XmlNode namedItem = blockNode.Attributes.GetNamedItem("name");
            if (namedItem != null)
            {
                string curName = namedItem.Value;

                if (nameMap.ContainsKey(curName))
                    nameMap.Remove(curName);
                nameMap.Add(curName, blockId);
            }
            return true;
        }

        /// <summary>
        /// A known name reuses its id; an unknown one takes the lowest free id.
        /// The id attribute is written onto the copy before insertion.
        /// </summary>
        private bool MergeBlockByName(string blockName, XmlNode blockNode)
        {
            XmlNode importedNode = outputDoc.ImportNode(blockNode, true);
            XmlElement element = importedNode as XmlElement;

            int blockId = -1;
            if (nameMap.ContainsKey(blockName))
            {
                // A base block named without an id maps to -1, so its copy gets id -1 written and,
                // with no -1 in idMap, is appended beside the original.
                blockId = nameMap[blockName];
            } else
            {
                // Getting next available ID
                blockId = availableIds[0];
                // With the list starting 10, 11, the first new name gets 10 and the next 11; once
                // the list is empty, indexing it throws ArgumentOutOfRangeException.
                availableIds.RemoveAt(0);

            }

            element.SetAttribute("id", blockId.ToString());
            XmlNode replacedNode;
            // A known name whose block was removed earlier is no longer in idMap, so its new node
            // is appended rather than swapped in.
            bool isReplace = idMap.TryGetValue(blockId, out replacedNode);
            if (isReplace)
            {
                outputDoc.DocumentElement.ReplaceChild(importedNode, replacedNode);
                idMap.Remove(blockId);
            } else
            {
                API.WriteLog("APPENDING: " + blockName);
                outputDoc.DocumentElement.AppendChild(importedNode);
            }
            // Added again after the replace branch removed it, so idMap ends up holding the new
            // node for this id either way.
            idMap.Add(blockId, importedNode);

            nameMap[blockName] = blockId;
            return true;
        }

        /// <summary>
        /// Only remove elements under the root, their blocks children and those children's block
        /// elements are read; every other node is skipped. Each entry goes by id when it has one
        /// and otherwise by name, and an unparseable id or an entry with neither attribute fails
        /// the whole merge.
        /// </summary>
        private bool MergeModInfo(string modInfoPath)
        {
            XmlDocument modDoc = new XmlDocument();
            modDoc.XmlResolver = null;
            try
            {
                modDoc.Load(modInfoPath);
            } catch (XmlException e)
            {
                API.WriteLog(e.Message);
                return false;
            }


            XmlNode modInfoRootNode = modDoc.DocumentElement;
            foreach (XmlNode node in modInfoRootNode)
            {
                if (node.Name == "remove")
                {
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        if (childNode.Name == "blocks")
                        {
                            foreach (XmlNode blockNode in childNode.ChildNodes)
                            {
                                if (blockNode.Name != "block") continue;
                                API.WriteLog("Removing Node");
                                XmlNode id = blockNode.Attributes.GetNamedItem("id");
                                XmlNode name = blockNode.Attributes.GetNamedItem("name");
                                if (id != null)
                                {
                                    int i;
                                    if (Int32.TryParse(id.Value, out i))
                                    {
                                        if (!RemoveBlockById(i)) return false;
                                    }
                                    else
                                    {
                                        API.WriteLog("Could not Parse Block ID for Removal");
                                        return false;
                                    }
                                    
                                } else
                                {
                                    if (name != null)
                                    {
                                        if (!RemoveBlockByName(name.Value)) return false;
                                    } else
                                    {
                                        API.WriteLog("No ID or Name supplied for removal");
                                        return false;
                                    }
                                }

                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Missing ids are ignored. The id leaves idMap but stays in nameMap, so a later entry with
        /// it is appended again.
        /// </summary>
        private bool RemoveBlockById(int blockId)
        {
            XmlNode node;
            bool isNode = idMap.TryGetValue(blockId, out node);
            if (isNode)
            {
                // The id is not put back into availableIds, so no name-only block is given it
                // later.
                outputDoc.DocumentElement.RemoveChild(node);
                idMap.Remove(blockId);
            }

            return true;
        }
        /// <summary>
        /// An unknown name is ignored. After removal the name stays in nameMap, so a later
        /// name-only block with it reuses the same id and is appended.
        /// </summary>
        private bool RemoveBlockByName(string blockName)
        {
            API.WriteLog(blockName);
            int blockId;
            bool isNode = nameMap.TryGetValue(blockName, out blockId);
            if (isNode)
            {
                return RemoveBlockById(blockId);
            }

            return true;
        }
    }
}
