// Stand-in for the AMS.Profile library's Xml profile, which no package registry serves.
// Written from InControlCMD2's calls alone: it keeps settings in an XML file of the form
// <profile><section name="…"><entry name="…">value</entry></section></profile>,
// reading it at each call and saving it at once after each change.
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace AMS.Profile
{
    public class Xml
    {
        private readonly string fileName;

        public Xml(string fileName)
        {
            this.fileName = fileName;
        }

        public string GetValue(string section, string entry, string defaultValue)
        {
            object value = GetValue(section, entry);
            return value == null ? defaultValue : value.ToString();
        }

        public object GetValue(string section, string entry)
        {
            XmlDocument document = Load();
            XmlElement element = Child(Child(document.DocumentElement, "section", section), "entry", entry);
            return element == null ? null : element.InnerText;
        }

        public string[] GetEntryNames(string section)
        {
            XmlElement sectionElement = Child(Load().DocumentElement, "section", section);
            if (sectionElement == null)
            {
                return new string[0];
            }
            return sectionElement.SelectNodes("entry").Cast<XmlElement>().Select(e => e.GetAttribute("name")).ToArray();
        }

        public void SetValue(string section, string entry, object value)
        {
            XmlDocument document = Load();
            XmlElement sectionElement = Child(document.DocumentElement, "section", section) ?? Append(document.DocumentElement, "section", section);
            XmlElement element = Child(sectionElement, "entry", entry) ?? Append(sectionElement, "entry", entry);
            element.InnerText = Convert.ToString(value);
            Save(document);
        }

        public void RemoveEntry(string section, string entry)
        {
            XmlDocument document = Load();
            XmlElement element = Child(Child(document.DocumentElement, "section", section), "entry", entry);
            if (element != null)
            {
                element.ParentNode.RemoveChild(element);
                Save(document);
            }
        }

        private XmlDocument Load()
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            if (File.Exists(fileName))
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    document.Load(stream);
                }
            }
            else
            {
                document.AppendChild(document.CreateElement("profile"));
            }
            return document;
        }

        private void Save(XmlDocument document)
        {
            using (FileStream stream = File.Create(fileName))
            {
                document.Save(stream);
            }
        }

        private static XmlElement Child(XmlNode parent, string tag, string name)
        {
            if (parent == null)
            {
                return null;
            }
            return parent.SelectNodes(tag).Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("name") == name);
        }

        private static XmlElement Append(XmlNode parent, string tag, string name)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(tag);
            element.SetAttribute("name", name);
            return (XmlElement)parent.AppendChild(element);
        }
    }
}
