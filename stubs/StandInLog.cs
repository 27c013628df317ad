// Stand-in helper: the SharePoint, OneDrive, Dropbox and Exchange stand-ins record here what they are asked to do,
// one line an item, in <agent folder>\<service>.txt, since those services can't be reached from this machine.
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;

namespace DDC_Extented
{
    internal static class StandInLog
    {
        private static int s_Calls;

        public static void Write(string folder, string service, string action, string profile, IEnumerable items)
        {
            int call = Interlocked.Increment(ref s_Calls);
            foreach (object item in items)
            {
                string fields = string.Join("\t", item.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(item, null)));
                File.AppendAllText(Path.Combine(folder, service + ".txt"), action + "\tcall=" + call + "\tprofile=" + profile + "\t" + fields + "\n");
            }
        }

        public static string FindProfile(System.Lazy<System.Collections.Generic.List<XMLManager.Profile>> profiles, string profileId)
        {
            XMLManager.Profile profile = profiles.Value.Find(prof => prof.ProfileID.ToString() == profileId);
            return profile == null ? "none" : profile.ProfileID.ToString();
        }
    }
}
