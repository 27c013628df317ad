// Stand-in for the Exchange mailbox classifier library (DDCExchangeMB) and the engine's SQL insertion (DDEngine):
// Exchange can't be reached here. It records each item that it is asked to reclassify or declassify
// in <agent folder>\Exchange.txt.
using System.Collections.Generic;
using DDC_Extented;

namespace DDCExchangeMB
{
    public class ExchDeclassificationDetail
    {
        public string ContentType { get; set; }
        public string ExchangeServer { get; set; }
        public string GUID { get; set; }
        public string MailBoxName { get; set; }
        public string MailPath { get; set; }
        public string profileId { get; set; }
        public string Subject { get; set; }
        public string ReceiveDate { get; set; }
    }

    public class ExchReclassificationDetail : ExchDeclassificationDetail
    {
    }

    public class ExchDeclassification
    {
        public void StartDeclassification(XMLManager.Profile profile, List<ExchDeclassificationDetail> items, string agentFolder)
        {
            StandInLog.Write(agentFolder, "Exchange", "Declassify", profile.ProfileID.ToString(), items);
        }
    }

    public class ExchReclassification
    {
        public void StartReclassification(XMLManager.Profile profile, List<ExchReclassificationDetail> items, string agentFolder)
        {
            StandInLog.Write(agentFolder, "Exchange", "Reclassify", profile.ProfileID.ToString(), items);
        }
    }
}

namespace DDEngine
{
    public class SQLInsertion
    {
        public SQLInsertion(string type)
        {
        }
    }
}
