/*
 * Checks that reclassify and declassify request files for each service reach the service's log
 * file, grouped so that each call carries the requests of one profile. Every test writes profile
 * files into an Agent's folder, starts it, drops request collections, then polls with
 * Agent.WaitFor until the expected log lines appear. Each log line is split on tabs: the action
 * comes first, then a call field, then the profile, then the request fields as name=value pairs.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PelneZa.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// Each space-separated entry is one request field; an entry "A=B" means field A is
        /// expected in the log under the name B, with A's value.
        /// </summary>
        private const string SiteFields = "ContentType ItemID=ListItemId ListName ProfileId SiteCollectionURL WebURL AbsolutePath CentralAdminURL ObjectName ObjectType ItemName=ListItemName";

        [Theory]
        [InlineData("SharePoint", "SP", SiteFields)]
        [InlineData("OneDrive", "OD", SiteFields)]
        [InlineData("Dropbox", "Dropbox", "ProfileId FolderName ServerName FileId FileName ObjectType ContentType FilePath")]
        public void ReclassifyAndDeclassifyRequestsReachTheStandInOneCallAProfile(string service, string prefix, string fields)
        {
            using (Agent agent = new Agent("Service" + service))
            {
                // Two profiles for the same service, so requests can be split between ids 1 and 2.
                agent.WriteProfile("p1.xml", agent.Profile(1, service, "DOM\\user", "pw", ""));
                agent.WriteProfile("p2.xml", agent.Profile(2, service, "DOM\\user", "pw", ""));
                agent.Start();

                string[][] mapping = fields.Split(' ').Select(field => field.Split('=')).ToArray();
                foreach (string action in new[] { "Reclassify", "Declassify" })
                {
                    // Request number i takes profile "1" when i is even and "2" when odd; every
                    // other field gets its own name plus i, so request 3 has ProfileId=2 and
                    // ContentType=ContentType3.
                    string[] requests = new[] { "1", "2", "1", "2" }.Select((profile, item) => Agent.Request(mapping.SelectMany(field =>
                        new[] { field[0], field[0] == "ProfileId" ? profile : field[0] + item }).ToArray())).ToArray();
                    agent.Drop("", prefix + action + "RequestCollection", requests);
                }
                string log = Path.Combine(agent.Folder, service + ".txt");
                // Eight lines are expected: four requests for each of the two actions.
                Agent.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length == 8);

                string[][] lines = File.ReadAllLines(log).Select(line => line.Split('\t')).ToArray();
                // OrderBy is stable and false sorts before true, so Reclassify lines come first;
                // this checks only that each action appears four times.
                Assert.Equal(new[] { "Reclassify", "Reclassify", "Reclassify", "Reclassify", "Declassify", "Declassify", "Declassify", "Declassify" }, lines.Select(line => line[0]).OrderBy(action => action[0] == 'D'));
                foreach (string[] line in lines)
                {
                    string profile = line[2].Substring("profile=".Length);
                    // Recovers the request number from the ContentType value, for example
                    // ContentType=ContentType3 gives 3.
                    int item = int.Parse(line.First(field => field.StartsWith("ContentType=")).Substring("ContentType=ContentType".Length));
                    Assert.Equal(item % 2 == 0 ? "1" : "2", profile);
                    // The remaining fields must follow the mapping's order and use the mapped
                    // names.
                    Assert.Equal(mapping.Select(field => field.Last() + "=" + (field[0] == "ProfileId" ? profile : field[0] + item)), line.Skip(3));
                    // Each pair of call and profile fields must appear on exactly two lines, so
                    // both requests of one profile in one action share a single call.
                    Assert.Equal(2, lines.Count(other => other[1] == line[1] && other[2] == line[2]));
                }
            }
        }

        [Fact]
        public void ExchangeRequestsOfALoadedProfileReachTheStandInWithIt()
        {
            using (Agent agent = new Agent("ServiceExchange"))
            {
                agent.WriteProfile("p4.xml", agent.Profile(4, "exchange", "DOM\\user", "pw", ""));
                agent.Start();

                string[] fields = { "ContentType", "ExchangeServer", "GUID", "MailBoxName", "MailPath", "Subject", "ReceiveDate" };
                foreach (string action in new[] { "Reclassify", "Declassify" })
                {
                    // The second request names profile 9, which has no profile file, so it must be
                    // logged as missing rather than sent on.
                    agent.Drop("", "Exch" + action + "RequestCollection", Agent.Request(new[] { "ProfileId", "4" }.Concat(fields.SelectMany(field => new[] { field, action + field })).ToArray()),
                        Agent.Request("ProfileId", "9", "MailPath", "unknown"));
                }
                // One missing-profile message is expected for each action.
                Agent.WaitFor(() => agent.Log("Exchange ").Split('\n').Count(line => line.Contains("Profile Object is null 9")) == 2);

                // The call field is cut from each line before comparing; the ordinal sort puts
                // Declassify first, and only the two profile 4 lines may appear.
                Assert.Equal(new[] { "Declassify", "Reclassify" }.Select(action => action + "\tprofile=4\t" + string.Join("\t", fields.Take(5).Select(field => field + "=" + action + field))
                    + "\tprofileId=4\t" + string.Join("\t", fields.Skip(5).Select(field => field + "=" + action + field))),
                    File.ReadAllLines(Path.Combine(agent.Folder, "Exchange.txt")).Select(line => line.Remove(line.IndexOf("\tcall="), line.IndexOf("\tprofile=") - line.IndexOf("\tcall="))).OrderBy(line => line));
            }
        }
    }
}
