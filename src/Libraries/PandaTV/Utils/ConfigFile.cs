/*
 * Keeps string settings in memory, read from and written back to an XML file of Root/Attribute
 * elements, each holding a Key and a Value child. Load is the only way to build an instance and
 * fills the dictionary once; every Set rewrites the whole file through Save. Get with a fallback
 * calls Set when the key is absent, so reading a missing setting also persists it. Integers and
 * booleans are stored as text and parsed back on each read.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace Pandan.Utils
{
    public class ConfigFile
    {
        public string File { get; private set; }
        private Dictionary<string, string> config;

        /// <summary>
        /// Any failure while reading is swallowed, such as a missing file, bad XML or no Root
        /// element (SelectSingleNode then returns null). The result then holds whatever entries
        /// were read before the error, and the path is kept either way so a later Save can create
        /// the file.
        /// </summary>
        public static ConfigFile Load(string file)
        {
            ConfigFile cfg = new ConfigFile(file);
            try {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(file);
                XmlNodeList childNodes = xmlDocument.SelectSingleNode("Root").ChildNodes;
                foreach (XmlNode element in childNodes)
                {
                    // Only Attribute children are read; other elements are skipped.
                    if (element.Name != "Attribute") continue;
                    string key = null;
                    string value = null;
                    foreach (XmlNode field in element.ChildNodes)
                    {
                        switch (field.Name)
                        {
                            case "Key":
                                key = field.InnerText;
                                break;
                            case "Value":
                                value = field.InnerText;
                                break;
                        }
                    }
                    // An Attribute without a Key is dropped, and one without a Value stores null.
                    // A repeated key keeps the last value found in the file.
                    if (key != null) cfg.config[key] = value;
                }
            } catch {}
            return cfg;
        }

        private ConfigFile(string file)
        {
            this.File = file;
            this.config = new Dictionary<string, string>();
        }

        public void Set(string key, string value)
        {
            if (this.config.ContainsKey(key))
            {
                this.config[key] = value;
            }
            else
            {
                this.config.Add(key, value);
            }
            // Save's result is ignored, so a failed write leaves the change only in memory.
            this.Save();
        }

        public void Set(string key, int value)
        {
            Set(key, value.ToString());
        }

        public void Set(string key, bool value)
        {
            Set(key, value ? "True" : "False");
        }

        public string Get(string key)
        {
            if (this.config.ContainsKey(key))
            {
                return this.config[key];
            }
            return null;
        }

        public string Get(string key, string value)
        {
            if (this.config.ContainsKey(key))
            {
                return this.config[key];
            }
            // The fallback is stored and written to disk, so the next plain Get returns it.
            Set(key, value);
            return value;
        }

        public int GetInt(string key)
        {
            // A missing key passes null to Int32.Parse, which throws; non-numeric text throws
            // FormatException.
            return Int32.Parse(Get(key));
        }

        public int GetInt(string key, int value)
        {
            string val = Get(key, value.ToString());
            return Int32.Parse(val);
        }

        public bool GetBoolean(string key)
        {
            // The match is exact and case-sensitive, so "true" or a missing key gives false.
            return Get(key) == "True";
        }

        public bool GetBoolean(string key, bool value)
        {
            string str = Get(key, value ? "True" : "False");
            return str == "True";
        }

        public bool Save()
        {
            try
            {
                XmlDocument document = new XmlDocument();
                XmlNode root = document.CreateElement("Root");
                // Every entry is rewritten on each call, in the dictionary's enumeration order.
                foreach (string key in this.config.Keys)
                {
                    XmlElement element = document.CreateElement("Attribute");
                    XmlElement field = document.CreateElement("Key");
                    field.InnerText = key;
                    element.AppendChild(field);
                    field = document.CreateElement("Value");
                    field.InnerText = this.config[key];
                    element.AppendChild(field);
                    root.AppendChild(element);
                }
                document.AppendChild(root);
                document.Save(this.File);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
