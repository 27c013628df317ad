// Stand-in for the SharePoint classifier library (SharePointClassifier): SharePoint can't be reached here.
// It records each item that it is asked to reclassify or declassify in <agent folder>\SharePoint.txt.
using System;
using System.Collections.Generic;
using DDC_Extented;

namespace SharePointClassifier
{
    public class SPDeclassification
    {
        public string ContentType { get; set; }
        public string ListItemId { get; set; }
        public string ListName { get; set; }
        public string ProfileId { get; set; }
        public string SiteCollectionURL { get; set; }
        public string WebURL { get; set; }
        public string AbsolutePath { get; set; }
        public string CentralAdminURL { get; set; }
        public string ObjectName { get; set; }
        public string ObjectType { get; set; }
        public string ListItemName { get; set; }
    }

    public class SPREDEClassification
    {
        public void ClassifySelectedSP(List<SPDeclassification> items, Lazy<List<XMLManager.Profile>> profiles)
        {
            StandInLog.Write(global::PelneZa.Common.GetCurrentPath, "SharePoint", "Reclassify", StandInLog.FindProfile(profiles, items[0].ProfileId), items);
        }

        public void DeClassifySP(List<SPDeclassification> items, Lazy<List<XMLManager.Profile>> profiles)
        {
            StandInLog.Write(global::PelneZa.Common.GetCurrentPath, "SharePoint", "Declassify", StandInLog.FindProfile(profiles, items[0].ProfileId), items);
        }
    }

    public class SPSQLInsertion
    {
    }
}
