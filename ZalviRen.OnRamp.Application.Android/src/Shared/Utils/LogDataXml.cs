/*
 * Keeps the app's data snapshot in one XML file, ApplicationDataLog.xml, inside a given folder.
 * CreateIfNotExists builds an empty skeleton: a root nConfigData element with one child element
 * per data section, named by XMLData. LoadData replaces one section's text, chosen by the event
 * id, and GetData and GetTextData read the file back. Every method opens and parses the whole file
 * again; nothing is cached between calls. CreateIfNotExists must have run before the other calls
 * can load the file.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ZalviRen.OnRamp.Application.Shared.Utils
{
    public class LogDataXml
    {
        private string _filePath;
        public string LogFilePath
        {
            get { return _filePath; }
        }
        private string _folderPath;

        /// <summary>
        /// The special folder is resolved to a path once, here; the string constructor uses its
        /// path as given.
        /// </summary>
        public LogDataXml(Environment.SpecialFolder dirPath)
        {
            _folderPath = Environment.GetFolderPath(dirPath);
            _filePath = Path.Combine(_folderPath, string.Format("ApplicationDataLog.xml"));
        }

        public LogDataXml(string dirPath)
        {
            _folderPath = dirPath;
            _filePath = Path.Combine(_folderPath, string.Format("ApplicationDataLog.xml"));
        }

        /// <summary>
        /// Creates a file if does not exists
        /// </summary>
        public void CreateIfNotExists()
        {
            //Delete the existing files to have a new empty file
            DeleteIfExists();

            // The file was deleted just above, so this branch runs on every call and each call
            // discards previous contents.
            if (File.Exists(_filePath) == false)
            {
                if (!Directory.Exists(_folderPath))
                {
                    // Missing folders are created, so a fresh install can write the file.
                    Directory.CreateDirectory(_folderPath);
                }

                var fileStream = new FileStream(_filePath, FileMode.Create);
                using (var xmlWriter = new XmlTextWriter(fileStream, Encoding.UTF8))
                {
                    xmlWriter.Formatting = Formatting.Indented;
                    xmlWriter.WriteStartDocument();
                    // Root element; each section below is an empty element preceded by a comment
                    // naming it.
                    xmlWriter.WriteStartElement(XMLData.nConfigData);


                    xmlWriter.WriteComment("Accesspoint Data");
                    xmlWriter.WriteStartElement(XMLData.AccessPointData);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteComment("Device Data");
                    xmlWriter.WriteStartElement(XMLData.DeviceData);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteComment("Control Data");
                    xmlWriter.WriteStartElement(XMLData.ControlData);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteComment("Behavior Data");
                    xmlWriter.WriteStartElement(XMLData.BehaviorsData);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteComment("Trim Data");
                    xmlWriter.WriteStartElement(XMLData.TrimData);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteComment("Photosensor Data");
                    xmlWriter.WriteStartElement(XMLData.PhotosensorData);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteComment("Selected Photosensor Data - Real Time");
                    xmlWriter.WriteStartElement(XMLData.PhotosensorSelectedData);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteComment("Photosensor Offset Data");
                    xmlWriter.WriteStartElement(XMLData.PhotosensorOffsetData);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteComment("Scene Data");
                    xmlWriter.WriteStartElement(XMLData.SceneData);
                    xmlWriter.WriteEndElement();

                    // Closes the root element after the nine sections.
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                    xmlWriter.Flush();
                }
                fileStream.Close();

            }
        }

        private void DeleteIfExists()
        {
            if (File.Exists(_filePath) == true)
                File.Delete(_filePath);
        }

        /// <summary>
        /// Loading Xml Data from mobile and storing in XML file.
        /// </summary>
        /// <param name="tagName"></param>
        /// <param name="data"></param>
        public void LoadData(string tagName, string data)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(_filePath);
            var xmlId = XMLData.GetXMLId(tagName);
            // An id that GetXMLId does not know gives null, and the file is left unchanged. Only
            // the first element with the mapped name is ever updated.
            var nodeList = xmlId == null ? null : doc.DocumentElement.GetElementsByTagName(xmlId);
            if (nodeList != null && nodeList.Item(0) != null && nodeList.Item(0).InnerText != data)
            {
                // Setting InnerText replaces all children with one text node. Markup in data is
                // stored escaped, so "<a/>" is saved as "&lt;a/&gt;".
                nodeList.Item(0).InnerText = String.Empty;
                nodeList.Item(0).InnerText = data;
            }
            // The file is rewritten even when nothing changed.
            doc.Save(_filePath);
        }

        /// <summary>
        /// Get XML Document
        /// </summary>
        /// <returns></returns>
        internal XmlDocument GetData()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(_filePath);
            return doc;
        }

        /// <summary>
        /// Get text data from xml record
        /// </summary>
        /// <returns></returns>
        internal string GetTextData()
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(_filePath);
            // Returns the markup of the whole document as one string; SendMail appends it to the
            // mail body.
            return doc.InnerXml;
        }
    }
}
