// Stand-in for the OneDrive classifier library (OneDriveClassifier): OneDrive can't be reached here.
// It records each item that it is asked to reclassify or declassify in <agent folder>\OneDrive.txt.
using System;
using System.Collections.Generic;
using DDC_Extented;

namespace OneDriveClassifier
{
    public class ODDeclassification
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

    public class ODREDEClassification
    {
        public void ClassifySelectedOD(List<ODDeclassification> items, Lazy<List<XMLManager.Profile>> profiles)
        {
            StandInLog.Write(global::PelneZa.Common.GetCurrentPath, "OneDrive", "Reclassify", StandInLog.FindProfile(profiles, items[0].ProfileId), items);
        }

        public void DeClassifyOD(List<ODDeclassification> items, Lazy<List<XMLManager.Profile>> profiles)
        {
            StandInLog.Write(global::PelneZa.Common.GetCurrentPath, "OneDrive", "Declassify", StandInLog.FindProfile(profiles, items[0].ProfileId), items);
        }
    }

    public class OneDriveSQLInsertion
    {
    }
}
