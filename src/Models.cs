using System.Collections.Generic;
using System.Xml.Serialization;

namespace DDC_Extented
{
    public class FSAShareInfo
    {
        public string DomainNameWithUserName { get; set; }
        public string Password { get; set; }
        public string LogicalPath { get; set; }
        public string SharePath { get; set; }
        public string ServerIP { get; set; }
        public string ServerName { get; set; }
    }

    public class UnixShareInfo
    {
        public string ShareName { get; set; }
        public string SharePath { get; set; }
        public string LogicalPath { get; set; }
    }

    public class TempVsPattern
    {
        public string Temp { get; set; }
        public List<string> Pattern { get; set; }
    }

    //The lp_ddc stream of a classified file: the content types found in it.
    [XmlRoot("ps")]
    public class PatternCollection
    {
        [XmlElement("p")]
        public PatternDDC[] Patterns { get; set; }
    }

    public class PatternDDC
    {
        [XmlElement("n")]
        public string Name { get; set; }

        [XmlElement("c")]
        public int Count { get; set; }

        [XmlElement("rl")]
        public int RiskLevel { get; set; }

        [XmlElement("mv")]
        public int MonetaryValue { get; set; }

        //The templates of the profile that hold the pattern; not kept in the stream.
        [XmlElement("pr")]
        public string Templates { get; set; }
    }

    public static class ProfileExtension
    {
        public static bool IsNull(object obj)
        {
            return obj == null;
        }
    }

    public class WaitingQueue<T> : Queue<T>
    {
    }

    //A profile as the central database's tblProfileInfo holds it.
    public class Profile
    {
        public string ProfileId { get; set; }
    }
}
