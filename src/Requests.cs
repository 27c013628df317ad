/*
 * Defines the shapes that request files are deserialized into. ClassificationRequest is one flat
 * record whose string fields cover every kind of source. The ten collection types differ only in
 * their names. XmlSerializer takes the root element from the type name, so the root element alone
 * tells one kind of request file from another. Which fields a request fills depends on the source.
 */
namespace DDC_Extented
{
    //A request file holds one of these collections, serialized with XmlSerializer's default names
    //(its first line starts with the root element, e.g. <DeclassifyRequestCollection>).
    public class ClassificationRequest
    {
        /// <summary>
        /// This is a string, while XMLManager.Profile.ProfileID is an int, so matching the two
        /// needs a conversion.
        /// </summary>
        public string ProfileId { get; set; }
        public string ClassificationId { get; set; }
        public string FileServer { get; set; }
        public string FilePath { get; set; }
        public string ContentType { get; set; }
        public string ItemID { get; set; }
        public string ItemName { get; set; }
        public string ListName { get; set; }
        public string SiteCollectionURL { get; set; }
        public string WebURL { get; set; }
        public string AbsolutePath { get; set; }
        public string CentralAdminURL { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string FolderName { get; set; }
        public string ServerName { get; set; }
        public string FileId { get; set; }
        public string FileName { get; set; }
        public string ExchangeServer { get; set; }
        public string GUID { get; set; }
        public string MailBoxName { get; set; }
        public string MailPath { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Held as text, so no date format is checked when the file is read.
        /// </summary>
        public string ReceiveDate { get; set; }
    }

    /// <summary>
    /// With default names, the array appears as &lt;ClassificationDetails&gt; wrapping one
    /// &lt;ClassificationRequest&gt; element per item. A file without that element leaves the array
    /// null.
    /// </summary>
    public class ReclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class DeclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class ExchDeclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class ExchReclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class SPReclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class SPDeclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class ODReclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class ODDeclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class DropboxReclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
    public class DropboxDeclassifyRequestCollection { public ClassificationRequest[] ClassificationDetails { get; set; } }
}
