/*
 * Builds a merged items.xml in the same way as the blocks merger: it copies every child of the
 * base root into a new document, applies each listed mod file in order and saves the result to the
 * output path. idMap maps an id to the item node now in the output, nameMap maps a name to an id,
 * and availableIds holds the ids from 0 to MAX_ID that the base leaves free, lowest first. An item
 * entry with an id replaces or appends by that id, and an entry with only a name reuses its known
 * id or takes the lowest free one. Paths containing ModInfo.xml supply removals instead. Any
 * failure returns false before the file is saved.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace WorldConfigs.XmlUtils
{
    public class items
    {
        /// <summary>
        /// Processed in list order, so a later file overrides an earlier one for the same id or
        /// name.
        /// </summary>
        public List<string> moddedItemsFiles = new List<string>();
        public string baseFilePath;
        public string outputFilePath;

        /// <summary>
        /// Highest id handed out to an item added by name alone.
        /// </summary>
        private int MAX_ID = 2047;
        /// <summary>
        /// Maps each id to the node currently in outputDoc, which replacement and removal use to
        /// find the node to swap or drop.
        /// </summary>
        private Dictionary<int, XmlNode> idMap = new Dictionary<int, XmlNode>();
        /// <summary>
        /// Maps a name to its id; a base item named without a parseable id is stored with -1.
        /// </summary>
        private Dictionary<string, int> nameMap = new Dictionary<string, int>();
        /// <summary>
        /// Base ids mapped to their child index; only the keys are read, when availableIds is
        /// built.
        /// </summary>
        private Dictionary<int, int> usedIds = new Dictionary<int, int>();
        private Dictionary<string, int> usedNames = new Dictionary<string, int>();
        private Dictionary<int, string> usedNamesReversed = new Dictionary<int, string>();
        /// <summary>
        /// Filled in ascending order and only shrunk afterwards, so index 0 is the lowest free id.
        /// </summary>
        private List<int> availableIds = new List<int>();
        /// <summary>
        /// parseBaseXML adds the declaration and root here, and every later step edits this same
        /// document.
        /// </summary>
        private XmlDocument outputDoc = new XmlDocument();

        public items(string basePath, List<string> moddedFiles, string outputPath)
        {
            baseFilePath = basePath + Path.DirectorySeparatorChar + "items.xml";
            moddedItemsFiles = moddedFiles;
            outputFilePath = outputPath + Path.DirectorySeparatorChar + "items.xml";
        }

        /// <summary>
        /// The base must be parsed before any mod, because merging depends on the maps and output
        /// root it fills.
        /// </summary>
        public bool Merge()
        {
            API.WriteLog("Merging Item Files");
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

            foreach (string modXML in moddedItemsFiles)
            {
                API.WriteLog("Merging: " + modXML);
                // A path containing ModInfo.xml anywhere, including in a folder name, is read for
                // removals rather than merged.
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

            API.WriteLog("SAVING Merged Items xml FILE");
            // Writing happens only here, after every file has been applied, and replaces any
            // existing output file.
            outputDoc.Save(outputFilePath);

            return true;
        }

        private bool parseBaseXML()
        {
            XmlDocument baseDoc = new XmlDocument();
            // Without a resolver, external DTDs or entities that the file references are not
            // loaded.
            baseDoc.XmlResolver = null;
            try
            {
                // Only XmlException is caught below; an I/O error while loading propagates out of
                // Merge.
                baseDoc.Load(baseFilePath);
            }
            catch (XmlException e)
            {
                API.WriteLog(e.Message);
                return false;
            }

            XmlNode baseRootNode = baseDoc.DocumentElement;

            // The shallow import keeps the root's name and attributes but drops its children,
            // which the loop re-adds one by one.
            XmlNode outputRoot = outputDoc.ImportNode(baseRootNode, false);
            // The base declaration is discarded and replaced by this one.
            XmlDeclaration xmldecl = outputDoc.CreateXmlDeclaration("1.0", "utf-8", "");
            outputDoc.AppendChild(xmldecl);
            outputDoc.AppendChild(outputRoot);

            for (int i = 0; i < baseRootNode.ChildNodes.Count; i++)
            {
                XmlNode curNode = baseRootNode.ChildNodes[i];
                int curId = -1;

                XmlNode newNode = outputDoc.ImportNode(curNode, true);
                outputDoc.DocumentElement.AppendChild(newNode);

                // Every child, comments included, is copied in base order, but only item elements,
                // compared case-insensitively, are indexed.
                if (curNode.Name.ToLower() == "item")
                {
                    XmlNode newId   = curNode.Attributes.GetNamedItem("id");
                    XmlNode newName = curNode.Attributes.GetNamedItem("name");

                    if (newId != null)
                    {
                        if (Int32.TryParse(newId.Value, out curId))
                        {
                            // A repeated id in the base makes Add throw ArgumentException, which
                            // nothing here catches.
                            idMap.Add(curId, newNode);
                            usedIds.Add(curId, i);
                        }
                    }
                    if (newName != null)
                    {
                        // With no usable id, curId is still -1, so the name maps to -1; two such
                        // named items, or one name used twice, make Add throw.
                        nameMap.Add(newName.Value, curId);
                        usedNames.Add(newName.Value, curId);
                        usedNamesReversed.Add(curId, newName.Value);
                    }
                }

            }

            // Free ids are those from 0 to MAX_ID that the base does not use.
            for (int i = 0; i <= MAX_ID; i++)
            {
                // For a base using ids 0, 2 and 3, the list begins 1, 4, 5 and ends at 2047.
                if (!usedIds.ContainsKey(i)) availableIds.Add(i);
            }

            return true;
        }

        /// <summary>
        /// Item elements, matched case-sensitively, are merged one by one; any other child of the
        /// mod root, such as a comment, is appended to the output root as it is.
        /// </summary>
        private bool MergeMod(string modPath)
        {
            XmlDocument modDoc = new XmlDocument();
            modDoc.XmlResolver = null;
            try
            {
                modDoc.Load(modPath);
            }
            catch (XmlException e)
            {
                API.WriteLog(e.Message);
                return false;
            }
            XmlNode modRootNode = modDoc.DocumentElement;
            for (int ctr = 0; ctr < modRootNode.ChildNodes.Count; ctr++)
            {
                XmlNode curNode = modRootNode.ChildNodes.Item(ctr);
                if (curNode.Name == "item")
                {
                    // The first failing item ends this file; earlier changes remain in outputDoc
                    // but are never saved, since Merge then returns false.
                    if (!MergeItemNode(curNode)) return false;
                }
                else
                {
                    XmlNode outputNode = outputDoc.ImportNode(curNode, true);
                    outputDoc.DocumentElement.AppendChild(outputNode);
                    continue;
                }
            }
            return true;
        }

        /// <summary>
        /// An id attribute wins over a name: an item with both is merged by id, and a non-numeric
        /// id fails even when a name exists.
        /// </summary>
        private bool MergeItemNode(XmlNode itemNode)
        {
            XmlNode itemId = itemNode.Attributes.GetNamedItem("id");
            if (itemId != null)
            {
                int itemInt = -1;

                if (Int32.TryParse(itemId.Value, out itemInt))
                {
                    return MergeItemById(itemInt, itemNode);
                }
                else
                {
                    API.WriteLog("Could not parse validate item id");
                    return false;
                }
            }

            XmlNode itemName = itemNode.Attributes.GetNamedItem("name");
            if (itemName != null)
            {
                return MergeItemByName(itemName.Value, itemNode);
            }
            else
            {
                API.WriteLog("No ID or name attribute for item");
                return false;
            }
        }

        /// <summary>
        /// A known id puts the new node where the old one stood, and an unknown id is appended. The
        /// name is then mapped to this id, while any other name mapped to the same id keeps it: id
        /// 7 named X, replaced by id 7 named Y, leaves X and Y both on 7.
        /// </summary>
        private bool MergeItemById(int itemId, XmlNode itemNode)
        {
            XmlNode importedNode = outputDoc.ImportNode(itemNode, true);


            if (idMap.ContainsKey(itemId))
            {
                XmlNode replacedNode;
                idMap.TryGetValue(itemId, out replacedNode);
                idMap.Remove(itemId);
                idMap.Add(itemId, importedNode);
                outputDoc.DocumentElement.ReplaceChild(importedNode, replacedNode);
            }
            else
            {
                // Ids outside 0 to MAX_ID were never in availableIds, so the Remove below leaves
                // the list unchanged for them.
                idMap.Add(itemId, importedNode);
                // A new id is taken, so no name added later may be given it.
                availableIds.Remove(itemId);
                outputDoc.DocumentElement.AppendChild(importedNode);
            }

            XmlNode namedItem = itemNode.Attributes.GetNamedItem("name");
            if (namedItem != null)
            {
                string curName = namedItem.Value;

                if (nameMap.ContainsKey(curName))
                    nameMap.Remove(curName);
                nameMap.Add(curName, itemId);
            }
            return true;
        }

        /// <summary>
        /// A known name reuses its id and an unknown one takes the lowest free id; the id attribute
        /// is set on the copy before it is inserted, so the output always carries it.
        /// </summary>
        private bool MergeItemByName(string itemName, XmlNode itemNode)
        {
            XmlNode importedNode = outputDoc.ImportNode(itemNode, true);
            XmlElement element = importedNode as XmlElement;

            int itemId = -1;
            if (nameMap.ContainsKey(itemName))
            {
                // A base item named without an id maps to -1, so its copy is written with id -1
                // and appended, since idMap holds no -1.
                itemId = nameMap[itemName];
            }
            else
            {
                // Getting next available ID
                itemId = availableIds[0];
                // With free ids 4, 5, 6, the first new name gets 4 and the next 5; once every id
                // up to MAX_ID is used, indexing the empty list throws
                // ArgumentOutOfRangeException.
                availableIds.RemoveAt(0);

            }

            element.SetAttribute("id", itemId.ToString());
            XmlNode replacedNode;
            // A known name whose item was removed earlier has left idMap, so its new node is
            // appended instead of replacing one.
            bool isReplace = idMap.TryGetValue(itemId, out replacedNode);
            if (isReplace)
            {
                outputDoc.DocumentElement.ReplaceChild(importedNode, replacedNode);
                idMap.Remove(itemId);
            }
            else
            {
                API.WriteLog("APPENDING: " + itemName);
                outputDoc.DocumentElement.AppendChild(importedNode);
            }
            // Added back after the replace branch removed the old entry, so either branch leaves
            // the new node mapped to this id.
            idMap.Add(itemId, importedNode);

            nameMap[itemName] = itemId;
            return true;
        }

        /// <summary>
        /// Reads only remove elements directly under the root, their items children and those
        /// children's item elements, skipping all else. Each entry is removed by id when it has one
        /// and otherwise by name; an unparseable id, or an entry with neither, fails the whole
        /// merge.
        /// </summary>
        private bool MergeModInfo(string modInfoPath)
        {
            XmlDocument modDoc = new XmlDocument();
            modDoc.XmlResolver = null;
            try
            {
                modDoc.Load(modInfoPath);
            }
            catch (XmlException e)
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
                        if (childNode.Name == "items")
                        {
                            foreach (XmlNode itemNode in childNode.ChildNodes)
                            {
                                if (itemNode.Name == "item")
                                {
                                    API.WriteLog("Removing Node");
                                    XmlNode id = itemNode.Attributes.GetNamedItem("id");
                                    XmlNode name = itemNode.Attributes.GetNamedItem("name");
                                    if (id != null)
                                    {
                                        int i;
                                        if (Int32.TryParse(id.Value, out i))
                                        {
                                            if (!RemoveItemById(i)) return false;
                                        }
                                        else
                                        {
                                            API.WriteLog("Could not Parse Item ID for Removal");
                                            return false;
                                        }

                                    }
                                    else
                                    {
                                        if (name != null)
                                        {
                                            if (!RemoveItemByName(name.Value)) return false;
                                        }
                                        else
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
            }

            return true;
        }

        /// <summary>
        /// Missing ids are ignored; the id leaves idMap but stays in nameMap and is not freed for
        /// reuse, so a later entry with it is appended again.
        /// </summary>
        private bool RemoveItemById(int itemId)
        {
            XmlNode node;
            bool isNode = idMap.TryGetValue(itemId, out node);
            if (isNode)
            {
                outputDoc.DocumentElement.RemoveChild(node);
                idMap.Remove(itemId);
            }

            return true;
        }
        /// <summary>
        /// An unknown name is ignored; after removal the name still maps to its id, so a later
        /// name-only item with it takes that id again and is appended.
        /// </summary>
        private bool RemoveItemByName(string itemName)
        {
            API.WriteLog(itemName);
            int itemId;
            bool isNode = nameMap.TryGetValue(itemName, out itemId);
            if (isNode)
            {
                return RemoveItemById(itemId);
            }

            return true;
        }
    }
}
