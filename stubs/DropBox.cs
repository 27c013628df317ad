// Stand-in for the Dropbox classifier library (DDCDropBox): Dropbox can't be reached here.
// It records each item that it is asked to reclassify or declassify in <agent folder>\Dropbox.txt.
using System;
using System.Collections.Generic;
using DDC_Extented;

namespace DDCDropBox
{
    public class DropBoxDeclassification
    {
        public string ProfileId { get; set; }
        public string FolderName { get; set; }
        public string ServerName { get; set; }
        public string FileId { get; set; }
        public string FileName { get; set; }
        public string ObjectType { get; set; }
        public string ContentType { get; set; }
        public string FilePath { get; set; }
    }

    public class DropBoxREDEClassification
    {
        public void ClassifySelectedDropbox(List<DropBoxDeclassification> items, Lazy<List<XMLManager.Profile>> profiles)
        {
            StandInLog.Write(global::PelneZa.Common.GetCurrentPath, "Dropbox", "Reclassify", StandInLog.FindProfile(profiles, items[0].ProfileId), items);
        }

        public void DeClassifyODDropBox(List<DropBoxDeclassification> items, Lazy<List<XMLManager.Profile>> profiles)
        {
            StandInLog.Write(global::PelneZa.Common.GetCurrentPath, "Dropbox", "Declassify", StandInLog.FindProfile(profiles, items[0].ProfileId), items);
        }
    }

    public class DropBoxSQLInsertion
    {
    }
}
