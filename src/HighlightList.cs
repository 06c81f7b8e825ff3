using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Autodesk.Windows.Palettes;

/// <summary>
/// The classes in this file are used to handle the XML serialization and
/// deserialization.
/// </summary>
namespace Autodesk.AutoCAD.AcSeamless
{
    [Serializable]
    public class HighlightItem
    {
        public string ElementID { get; set; }

        public string Id { get; set; }

        public string MenuMacroID { get; set; }

        public string HelpID { get; set; }

        public int UpdateVersion { get; set; }

        public string TypeName { get; set; }

        /// <summary>
        /// Written as an attribute, while the other properties are child elements named after the
        /// properties.
        /// </summary>
        [XmlAttribute("ItemType")]
        public ItemTypes ItemType { get; set; }

        [XmlElement("DialogId")]
        public string DialogId { get; set; }

        public string Reason { get; set; }

        public string Position { get; set; }
    }

    //XML root element that holds a sequence of HighlightItems
    [Serializable]
    public class HighlightList
    {
        public List<HighlightItem> Items { get; set; }


        // Takes a HighlightList XML file and returns a loaded HighlightList object
        // Any serialized classes need to have a zero argument constructor 
        // in order for the serializer to work properly. 
        public static HighlightList LoadXML(string filePath)
        {
            // Any failure, such as a missing file, malformed XML or an unknown ItemType value,
            // returns null; the exception is swallowed.
            try
            {
                // Check if highlights xml file exists.
                if (File.Exists(filePath))
                {
                    using (FileStream fs = File.OpenRead(filePath))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(HighlightList));
                        return serializer.Deserialize(fs) as HighlightList;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        public static HighlightList LoadXMLList(List<string> filePaths)
        {
            try
            {
                // An empty list, or only skipped files, gives a list with zero items rather than
                // null.
                HighlightList highlightList = new HighlightList();
                highlightList.Items = new List<HighlightItem>();
                // Files are merged in list order. Missing or unreadable files are skipped, and
                // duplicates are kept. A null list throws inside the try, which returns null.
                foreach (string fileName in filePaths)
                {
                    // Check if highlights xml file exists.
                    if (File.Exists(fileName))
                    {
                        HighlightList tempHighlightsData = LoadXML(fileName);
                        if (tempHighlightsData != null && tempHighlightsData.Items != null)
                        {
                            highlightList.Items.AddRange(tempHighlightsData.Items);
                        }
                    }
                }
                return highlightList;
            }
            catch
            {
            }
            return null;
        }

        public bool WriteXML(string filePath)
        {
            return WriteXML(filePath, this);
        }

        // Takes a HighlightList and writes it out to an xml file; false when it could not be written
        public static bool WriteXML(string filePath, HighlightList dataList)
        {
            try
            {
                // Write the data to an highlights xml file
                using (FileStream fs = File.Create(filePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(HighlightList));
                    serializer.Serialize(fs, dataList);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
