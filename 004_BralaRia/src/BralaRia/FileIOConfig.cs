/*
 * Describes backup settings as XML: a FileIOConfig root lists watched paths, each with its source
 * items, plus a target UNC and path, credentials, domain, copy count, period and a mode flag.
 * XmlSerializer reads and writes the public properties, so the private fields reach XML only
 * through them. Password is the one property that converts its value: it goes out through
 * SecureStr.EncryptString and comes in through SecureStr.DecryptString.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security;
using CalraTor;

namespace BralaRia
{
    [XmlRoot("FileIOConfig")]
    public class FileIOConfig
    {
        [NonSerialized]
        private WatchedPath[] watchedPaths;
        [NonSerialized]
        private SecureString secureStr;

        [XmlArray("WatchedPaths")]
        [XmlArrayItem("Path")]
        public WatchedPath[] WatchedPaths
        {
            set
            {
                watchedPaths = value;
            }
            get { return watchedPaths; }
        }

        [XmlElement("TargetUnc")]
        public string TargetUnc { get; set; }

        [XmlElement("TargetPath")]
        public string TargetPath { get; set; }

        [XmlElement("UserName")]
        public string UserName { get; set; }

        [XmlElement("Password")]
        public string Password
        {
            get { return SecureStr.EncryptString(secureStr); }
            set { secureStr = SecureStr.DecryptString(value); }
        }

        [XmlElement("DomainName")]
        public string DomainName { get; set; }

        /// <summary>
        /// The XML element is spelled NumberofCopies with a lowercase o, unlike the property, and
        /// files must use that spelling.
        /// </summary>
        [XmlElement("NumberofCopies")]
        public int NumberOfCopies { get; set; }

        [XmlElement("Period")]
        public string Period { get; set; }

        [XmlElement("MegaCheckMode")]
        public bool MegaCheckMode { get; set; }
    }

    /// <summary>
    /// One watched location; PathName, IsFile and Recursive are XML attributes, while its source
    /// items nest inside a SourceItems element.
    /// </summary>
    public class WatchedPath
    {
        [NonSerialized]
        private SourceItem[] items;
        [NonSerialized]
        private string pathName;

        #region Properties

        [XmlArray("SourceItems")]
        [XmlArrayItem("SourceItem")]
        public SourceItem[] SourceItems
        {
            set
            {
                items = value;
            }
            get { return items; }
        }

        [XmlAttribute("PathName")]
        public string PathName
        {
            set
            {
                pathName = value;
            }
            get { return pathName; }
        }

        [XmlAttribute("IsFile")]
        public bool IsFile { get; set; }

        [XmlAttribute("Recursive")]
        public bool Recursive { get; set; }
        #endregion
    }

    public class SourceItem
    {
        #region Properties
        [XmlAttribute("CheckOk")]
        public bool CheckOk { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }
        #endregion
    }
}
