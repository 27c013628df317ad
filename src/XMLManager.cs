/*
 * Maps the profile XML onto classes for XmlSerializer with lower-case element names: profile, then
 * dataset and templates, then template, tag and pattern. ParseXML reads a file into whatever type
 * it is given. It returns null instead of throwing when the file can't be opened or doesn't fit
 * the type. Callers must therefore check for null and cast the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    [XmlRoot("profile")]
    public class Profile
    {
        /// <summary>
        /// A profileid that isn't an integer makes the whole deserialization fail, which ParseXML
        /// turns into null.
        /// </summary>
        [XmlElement("profileid")]
        public int ProfileID { get; set; }

        [XmlElement("dbconnectionstring")]
        public string DBConnectionString { get; set; }

        [XmlElement("dataset")]
        public Dataset Dataset { get; set; }

        [XmlElement("templates")]
        public Templates Templates { get; set; }
    }

    public class Dataset
    {
        [XmlElement("username")]
        public string Username { get; set; }

        [XmlElement("password")]
        public string Password { get; set; }

        [XmlElement("component")]
        public string Component { get; set; }

        /// <summary>
        /// XmlElement on a list flattens it, so repeated &lt;sharefolder&gt; elements sit directly
        /// inside &lt;dataset&gt; with no wrapper element.
        /// </summary>
        [XmlElement("sharefolder")]
        public List<Sharefolder> Sharefolders { get; set; }
    }

    public class Sharefolder
    {
        [XmlElement("server")]
        public string Server { get; set; }

        [XmlElement("folderpath")]
        public string FolderPath { get; set; }
    }

    public class Templates
    {
        /// <summary>
        /// Templates, Tags and Patterns each wrap a flattened list. ClassifySelected skips a null
        /// wrapper at each level.
        /// </summary>
        [XmlElement("template")]
        public List<Template> TemplateList { get; set; }
    }

    public class Template
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("type")]
        public string Type { get; set; }

        [XmlElement("tags")]
        public Tags Tags { get; set; }
    }

    public class Tags
    {
        [XmlElement("tag")]
        public List<Tag> TagList { get; set; }
    }

    public class Tag
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("type")]
        public string Type { get; set; }

        [XmlElement("patterns")]
        public Patterns Patterns { get; set; }
    }

    public class Patterns
    {
        [XmlElement("pattern")]
        public List<Pattern> PatternList { get; set; }
    }

    public class Pattern
    {
        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("type")]
        public string Type { get; set; }

        /// <summary>
        /// Kept as text. ClassifySelected parses it and uses 0 when it isn't an integer.
        /// </summary>
        [XmlElement("risklevel")]
        public string RiskLevel { get; set; }

        /// <summary>
        /// ClassifySelected treats only "regex", in any case, as a regular expression. Every other
        /// value, including null, searches SearchFor literally.
        /// </summary>
        [XmlElement("searchtype")]
        public string SearchType { get; set; }

        [XmlElement("searchfor")]
        public string SearchFor { get; set; }
    }

    public static class XMLParser
    {
        public static object ParseXML(string path, Type type)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                using (FileStream objFileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return new XmlSerializer(type).Deserialize(objFileStream);
                }
            }
            catch
            {
                // The bare catch covers every failure, so a caller can't tell a missing file from
                // XML that doesn't fit.
                return null;
            }
        }
    }
}
