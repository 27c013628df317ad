/*
 * Checks how the agent starts up, works through the request files dropped into its folder, and
 * follows profile files as they are added, replaced and deleted. Most steps drop files, then poll
 * the agent's log or database until the expected result shows. The fixed sleeps come after a
 * profile file changes and before the next requests are dropped.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace PelneZa.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Builds an exchange-style request with a fixed ContentType for the given profile and mail
        /// path.
        /// </summary>
        private static string ExchRequest(string profileId, string mailPath)
        {
            return Agent.Request("ProfileId", profileId, "MailPath", mailPath, "ContentType", "SSN");
        }

        [Fact]
        public void AgentCreatesItsProfilesFolderAndWorksThroughTheRequestFiles()
        {
            using (Agent agent = new Agent("Start").Start())
            {
                Assert.True(Directory.Exists(Path.Combine(agent.Folder, "Profiles")));

                string unknown = agent.Drop("", "UnknownRequestCollection", ExchRequest("1", "m1"));
                string known = agent.Drop("", "ExchDeclassifyRequestCollection", ExchRequest("9", "m2"));
                // This file goes into the DelFailed subfolder rather than the top folder.
                string failed = agent.Drop("DelFailed", "ReclassifyRequestCollection", Agent.Request("FilePath", "f", "FileServer", "s", "ClassificationId", "1"));

                // Passes only once all three dropped files, including the one with an unknown
                // collection name, are gone.
                Agent.WaitFor(() => !File.Exists(unknown) && !File.Exists(known) && !File.Exists(failed));
                Assert.Contains("Profile Object is null 9", agent.Log("Exchange "));
                Assert.Contains(Path.GetFileName(unknown), agent.Log("Delete"));
            }
        }

        [Fact]
        public void ProfilesAreLoadedAddedReplacedAndDroppedAsTheirFilesCome()
        {
            using (Agent agent = new Agent("Profiles"))
            {
                agent.WriteProfile("first.xml", agent.Profile(1, "windows", "DOM\\user", "pw", ""));
                // Emptied before start so that the later count of one row can only come from this
                // run.
                agent.Sql("DELETE FROM tblErrorInfo");
                agent.Start();

                agent.Drop("", "ExchDeclassifyRequestCollection", ExchRequest("1", "m1"));
                Agent.WaitFor(() => agent.Log("Exchange ").Contains("Count 1"));

                // Points this profile at a database named with an "_old" suffix, so its writes do
                // not land in the agent's database.
                agent.WriteProfile("second.xml", Agent.Profile(2, agent.Database + "_old", "netapp", "DOM\\user", "pw", ""));
                // Pauses so the new profile file can be picked up before requests for it arrive.
                Thread.Sleep(3000);
                agent.Drop("", "ExchDeclassifyRequestCollection", ExchRequest("2", "m2"), ExchRequest("2", "m3"));
                Agent.WaitFor(() => agent.Log("Exchange ").Contains("Count 2"));
                Assert.DoesNotContain("refetch", agent.Log("Exchange "));

                //A changed profile is replaced: its requests now write to the database that it names.
                agent.WriteProfile("second.xml", agent.Profile(2, "netapp", "DOM\\user", "pw", ""));
                Thread.Sleep(3000);
                // A host under .invalid cannot resolve, so the request fails and an error row is
                // expected.
                agent.Drop("", "DeclassifyRequestCollection", Agent.Request("ProfileId", "2", "FileServer", "nosuchserver.invalid", "FilePath", @"\\nosuchserver.invalid\docs\a.txt", "ContentType", "SSN"));
                // Exactly one row shows the error went to the database the replaced profile names.
                Agent.WaitFor(() => agent.Sql("SELECT ProfileId FROM tblErrorInfo").Count == 1);

                File.Delete(Path.Combine(agent.Folder, "Profiles", "first.xml"));
                // Longer pause so the deletion is noticed before the request for profile 1 is
                // dropped.
                Thread.Sleep(8000);
                agent.Drop("", "ExchDeclassifyRequestCollection", ExchRequest("1", "m4"));
                Agent.WaitFor(() => agent.Log("Exchange ").Contains("Profile Object is null 1"));
            }
        }
    }
}
