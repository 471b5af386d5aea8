/*
 * Keeps an XML settings document in memory and reads or writes named values under one dortavel,
 * geodesy, software element chain whose software element carries an id equal to the lower-cased
 * file name without extension. The constructor loads the file and finds that element through
 * GetApplicationNode, which may first rewrite an older profile layout with ConvertOldXmlProfile
 * and save it. Each accessor then resolves a section with GetSection and a setting with
 * GetSetting, and each successful change saves the whole document back to the same path at once.
 * When loading or the lookup fails, filename is null and every public method returns its failure
 * or default value.
 */
namespace dortavel.geodesy
{
    using System;
    using System.IO;
    using System.Xml;

    public class AppSettings
    {
        /// <summary>
        /// The software element that every section lookup searches under; null when none was found.
        /// </summary>
        private XmlNode xmlSoftware;
        /// <summary>
        /// Path the document is saved back to; null marks the object as unusable, and every public
        /// method tests it first.
        /// </summary>
        private string filename = null;
        private XmlDocument xmlDoc = new XmlDocument();

        public AppSettings(string xmlFile)
        {
            try
            {
                // Set before Load because ConvertOldXmlProfile, reached through
                // GetApplicationNode, saves to this path.
                this.filename = xmlFile;
                this.xmlDoc.Load(xmlFile);
                // Example: for Settings.xml the software element must carry id="settings".
                this.xmlSoftware = this.GetApplicationNode(Path.GetFileNameWithoutExtension(xmlFile));
            }
            catch (Exception)
            {
                this.xmlSoftware = null;
            }
            // A load error and a missing software element both end here in the same unusable
            // state.
            if (this.xmlSoftware == null)
            {
                this.filename = null;
            }
        }

        /// <summary>
        /// Removes a setting only when its section resolves and the setting name occurs exactly
        /// once below it; zero or several matches return false and nothing is saved.
        /// </summary>
        public bool DeleteSetting(string section, string setting)
        {
            if (this.filename == null)
            {
                return false;
            }
            try
            {
                XmlNode node;
                XmlNode settingNode;
                // GetSection appends a missing section in memory, so even a false return can leave
                // an empty section that the next save writes out.
                if (((node = this.GetSection(section)) != null) && ((settingNode = this.GetSetting(node, setting)) != null))
                {
                    settingNode.ParentNode.RemoveChild(settingNode);
                    this.xmlDoc.Save(this.filename);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the first setting in document order whose attrName attribute equals attrValue;
        /// other settings with the same name are kept.
        /// </summary>
        public bool DeleteSetting(string section, string setting, string attrName, string attrValue)
        {
            if (this.filename == null)
            {
                return false;
            }
            try
            {
                XmlNode node;
                XmlNode settingNode;
                if (((node = this.GetSection(section)) != null) && ((settingNode = this.GetSetting(node, setting, attrName, attrValue)) != null))
                {
                    settingNode.ParentNode.RemoveChild(settingNode);
                    this.xmlDoc.Save(this.filename);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true even for a section that did not exist, because GetSection creates it before
        /// it is emptied and saved.
        /// </summary>
        public bool EmptySection(string section)
        {
            if (this.filename == null)
            {
                return false;
            }
            try
            {
                XmlNode node;
                if ((node = this.GetSection(section)) != null)
                {
                    // RemoveAll drops the section's attributes as well as its children, but the
                    // element itself stays in place.
                    node.RemoveAll();
                    this.xmlDoc.Save(this.filename);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Matches only when exactly one dortavel element exists and the first child node at each
        /// level is geodesy, then software; a comment placed first at either level makes the match
        /// fail.
        /// </summary>
        private XmlNode GetApplicationNode(string softwareName)
        {
            do
            {
                try
                {
                    XmlNodeList elementsByTagName = this.xmlDoc.GetElementsByTagName("dortavel");
                    if (((elementsByTagName.Count == 1) && (elementsByTagName.Item(0).ChildNodes.Item(0).Name == "geodesy")) && (elementsByTagName.Item(0).ChildNodes.Item(0).ChildNodes.Item(0).Name == "software"))
                    {
                        XmlNode node = elementsByTagName.Item(0).ChildNodes.Item(0).ChildNodes.Item(0);
                        if (node.Attributes["id"].InnerText == softwareName.ToLower())
                        {
                            return node;
                        }
                    }
                    // continue jumps to the while condition, so a non-matching document is
                    // converted and checked again; after a conversion no profile element remains,
                    // so a second conversion returns false and the loop ends.
                    continue;
                }
                catch (Exception)
                {
                    // A missing child or a missing id attribute throws here, and the loop ends
                    // without trying a conversion.
                    break;
                }
            }
            while (this.ConvertOldXmlProfile(softwareName));
            return null;
        }

        /// <summary>
        /// Needs exactly one profile element whose first child is named Global settings and has
        /// children; anything else returns false and leaves the document as it was.
        /// </summary>
        private bool ConvertOldXmlProfile(string softwareName)
        {
            try
            {
                XmlNodeList profiles = this.xmlDoc.GetElementsByTagName("profile");
                if (profiles.Count == 1)
                {
                    XmlNode globalNode = profiles.Item(0).ChildNodes.Item(0);
                    if ((globalNode.Attributes["name"].InnerText == "Global settings") && (globalNode.ChildNodes.Count > 0))
                    {
                        string language = "[AUTO]";
                        string procMode = "0";
                        string lastUpdCheck = "2008-09-01";
                        string id = null;
                        // Entries are taken from any depth below the global node; when a name
                        // occurs twice the later entry wins, and unknown names are ignored.
                        XmlNodeList entries = globalNode.SelectNodes("descendant::entry");
                        for (int i = 0; i < entries.Count; i++)
                        {
                            switch (entries.Item(i).Attributes["name"].InnerText)
                            {
                                case "ID":
                                    id = entries.Item(i).InnerText;
                                    break;

                                case "Language":
                                    language = entries.Item(i).InnerText;
                                    break;

                                case "ProcessingMode":
                                    procMode = entries.Item(i).InnerText;
                                    break;

                                case "LastUpdateCheck":
                                    lastUpdCheck = entries.Item(i).InnerText;
                                    break;
                            }
                        }
                        // Clears the whole document, declaration included, before the new tree is
                        // built; the values it needs were copied out above.
                        this.xmlDoc.RemoveAll();
                        XmlElement rootElement = this.xmlDoc.CreateElement("dortavel");
                        XmlElement geodesyElement = this.xmlDoc.CreateElement("geodesy");
                        XmlElement softwareElement = this.xmlDoc.CreateElement("software");
                        XmlElement generalElement = this.xmlDoc.CreateElement("general");
                        // The id element is written only for a non-empty ID, while the other three
                        // always get a value, which is their default when no entry was found.
                        if (!string.IsNullOrEmpty(id))
                        {
                            XmlElement idElement = this.xmlDoc.CreateElement("id");
                            idElement.InnerText = id;
                            generalElement.AppendChild(idElement);
                        }
                        XmlElement languageElement = this.xmlDoc.CreateElement("language");
                        languageElement.InnerText = language;
                        generalElement.AppendChild(languageElement);
                        XmlElement procModeElement = this.xmlDoc.CreateElement("procMode");
                        procModeElement.InnerText = procMode;
                        generalElement.AppendChild(procModeElement);
                        XmlElement lastUpdCheckElement = this.xmlDoc.CreateElement("lastUpdCheck");
                        lastUpdCheckElement.InnerText = lastUpdCheck;
                        generalElement.AppendChild(lastUpdCheckElement);
                        XmlAttribute idAttribute = this.xmlDoc.CreateAttribute("id");
                        // Written in lower case, as GetApplicationNode compares it.
                        idAttribute.InnerText = softwareName.ToLower();
                        softwareElement.Attributes.Append(idAttribute);
                        softwareElement.AppendChild(generalElement);
                        geodesyElement.AppendChild(softwareElement);
                        rootElement.AppendChild(geodesyElement);
                        this.xmlDoc.AppendChild(rootElement);
                        // Saving here keeps the conversion on disk even if the caller never writes
                        // a setting.
                        this.xmlDoc.Save(this.filename);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the path as passed to the constructor, or an empty string when the object is
        /// unusable.
        /// </summary>
        public string GetFilePath()
        {
            if (this.filename != null)
            {
                return this.filename;
            }
            return "";
        }

        public string GetFilename()
        {
            if (this.filename != null)
            {
                return Path.GetFileName(this.filename);
            }
            return "";
        }

        /// <summary>
        /// Nodes made by this document can go straight into the SetSetting overloads that take an
        /// XmlNode, without an import step.
        /// </summary>
        public XmlAttribute GetEmptyAttribute(string name)
        {
            return this.xmlDoc.CreateAttribute(name);
        }

        public XmlElement GetEmptyElement(string name)
        {
            return this.xmlDoc.CreateElement(name);
        }

        public double GetDouble(string section, string setting)
        {
            return this.GetDouble(section, setting, 0.0);
        }

        /// <summary>
        /// GetValue hands back either the stored text or the boxed default; text that is not a
        /// number makes Convert throw, and this method does not catch it.
        /// </summary>
        public double GetDouble(string section, string setting, double defaultValue)
        {
            return Convert.ToDouble(this.GetValue(section, setting, defaultValue));
        }

        public int GetInt32(string section, string setting)
        {
            return this.GetInt32(section, setting, 0);
        }

        /// <summary>
        /// Example: a stored "2.5" makes Convert.ToInt32 throw a FormatException, while a missing
        /// setting returns defaultValue unchanged.
        /// </summary>
        public int GetInt32(string section, string setting, int defaultValue)
        {
            return Convert.ToInt32(this.GetValue(section, setting, defaultValue));
        }

        /// <summary>
        /// Returns every element named setting at any depth below the section, or null when there
        /// are none, so callers never receive an empty array.
        /// </summary>
        public XmlNode[] GetNodes(string section, string setting)
        {
            if (this.filename == null)
            {
                return null;
            }
            try
            {
                XmlNode node;
                if ((node = this.GetSection(section)) != null)
                {
                    XmlNodeList list;
                    if ((list = node.SelectNodes("descendant::" + setting)).Count > 0)
                    {
                        XmlNode[] nodeArray = new XmlNode[list.Count];
                        for (int i = 0; i < list.Count; i++)
                        {
                            nodeArray[i] = list.Item(i);
                        }
                        return nodeArray;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Searches all descendants of the software element, so an element of the same name nested
        /// inside another section also counts. One match is returned. No match creates and appends
        /// an empty section in memory only. Two or more matches return null, which makes every
        /// caller fail or fall back to its default.
        /// </summary>
        private XmlNode GetSection(string sectionName)
        {
            if (this.filename == null)
            {
                return null;
            }
            try
            {
                // A name that is not valid in an XPath step throws, and the method returns null.
                XmlNodeList list = this.xmlSoftware.SelectNodes("descendant::" + sectionName);
                if (list.Count == 1)
                {
                    return list.Item(0);
                }
                if (list.Count == 0)
                {
                    XmlElement newChild = this.xmlDoc.CreateElement(sectionName);
                    this.xmlSoftware.AppendChild(newChild);
                    return newChild;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string GetString(string section, string setting)
        {
            return this.GetString(section, setting, "");
        }

        public string GetString(string section, string setting, string defaultValue)
        {
            return Convert.ToString(this.GetValue(section, setting, defaultValue));
        }

        /// <summary>
        /// Only a name that occurs exactly once below the section counts; a duplicated setting is
        /// treated as absent.
        /// </summary>
        private XmlNode GetSetting(XmlNode xmlSection, string settingName)
        {
            if (this.filename == null)
            {
                return null;
            }
            try
            {
                XmlNodeList list;
                if ((list = xmlSection.SelectNodes("descendant::" + settingName)).Count == 1)
                {
                    return list.Item(0);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private XmlNode GetSetting(XmlNode xmlSection, string settingName, string attrName, string attrValue)
        {
            if (this.filename == null)
            {
                return null;
            }
            try
            {
                XmlNodeList list;
                if ((list = xmlSection.SelectNodes("descendant::" + settingName)).Count > 0)
                {
                    foreach (XmlNode node in list)
                    {
                        // A node without attrName is not a match.
                        if ((node.Attributes.Count > 0) && (node.Attributes[attrName] != null) && (node.Attributes[attrName].InnerText == attrValue))
                        {
                            return node;
                        }
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns InnerText, which joins the text of the setting and all its descendants. Returns
        /// defaultValue when the file is unusable, the section is ambiguous, or the setting is
        /// missing or ambiguous.
        /// </summary>
        private object GetValue(string section, string setting, object defaultValue)
        {
            if (this.filename == null)
            {
                return defaultValue;
            }
            try
            {
                XmlNode node;
                if ((node = this.GetSection(section)) != null)
                {
                    XmlNode settingNode;
                    if ((settingNode = this.GetSetting(node, setting)) != null)
                    {
                        return settingNode.InnerText;
                    }
                    return defaultValue;
                }
                return defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Overwrites the text of an existing setting or appends a new element to the section, then
        /// saves; a null newValue throws on ToString and the method returns false.
        /// </summary>
        public bool SetSetting(string section, string setting, object newValue)
        {
            if (this.filename == null)
            {
                return false;
            }
            try
            {
                XmlNode node;
                if ((node = this.GetSection(section)) != null)
                {
                    XmlNode settingNode;
                    if ((settingNode = this.GetSetting(node, setting)) != null)
                    {
                        // Setting InnerText replaces any child elements the setting had with a
                        // single text node.
                        settingNode.InnerText = newValue.ToString();
                    }
                    else
                    {
                        XmlElement settingElement;
                        (settingElement = this.xmlDoc.CreateElement(setting)).InnerText = newValue.ToString();
                        node.AppendChild(settingElement);
                    }
                    this.xmlDoc.Save(this.filename);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// newNode must belong to this document, for example from GetEmptyElement; a node from
        /// another document throws on insertion and the method returns false. An existing setting
        /// is replaced in place; otherwise newNode is appended to the section.
        /// </summary>
        public bool SetSetting(string section, string setting, XmlNode newNode)
        {
            if (this.filename == null)
            {
                return false;
            }
            try
            {
                XmlNode node;
                if ((node = this.GetSection(section)) != null)
                {
                    XmlNode oldChild;
                    if ((oldChild = this.GetSetting(node, setting)) != null)
                    {
                        oldChild.ParentNode.ReplaceChild(newNode, oldChild);
                    }
                    else
                    {
                        node.AppendChild(newNode);
                    }
                    this.xmlDoc.Save(this.filename);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the first setting whose attrName attribute equals attrValue, or appends newNode
        /// when none matches, then saves.
        /// </summary>
        public bool SetSetting(string section, string setting, string attrName, string attrValue, XmlNode newNode)
        {
            if (this.filename == null)
            {
                return false;
            }
            while (true)
            {
                try
                {
                    XmlNode node;
                    if ((node = this.GetSection(section)) != null)
                    {
                        XmlNode oldChild;
                        if ((oldChild = this.GetSetting(node, setting, attrName, attrValue)) != null)
                        {
                            oldChild.ParentNode.ReplaceChild(newNode, oldChild);
                        }
                        else
                        {
                            node.AppendChild(newNode);
                        }
                        this.xmlDoc.Save(this.filename);
                        return true;
                    }
                    return false;
                }
                catch (ArgumentException)
                {
                    // A node owned by another document throws ArgumentException on insertion, so a
                    // deep copy owned by this document is made and the loop retries with it; the
                    // caller's own node is not placed in the tree.
                    newNode = this.xmlDoc.ImportNode(newNode, true);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
