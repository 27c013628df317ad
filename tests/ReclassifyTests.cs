/*
 * Reclassifies files of a windows share and checks the resulting RiskAnalysis rows and streams,
 * then declassifies one type off them. The second test reclassifies files that are gone, outside
 * the profile's share, or on a server that cannot resolve, and checks which leave error rows and
 * which leave rows or streams.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PelneZa.Tests
{
    public class ReclassifyTests
    {
        private static string Reclassify(string fileServer, string filePath)
        {
            return Agent.Request("ProfileId", "1", "FileServer", fileServer, "FilePath", filePath);
        }

        [Fact]
        public void ReclassifyClassifiesTheFilesOfAShareAndDeclassifyThenTakesATypeOff()
        {
            // Two SSN matches and one "Confidential": risk 2×5 + 1×3 = 13, count 3.
            string matching = Agent.ShareFile("rcdocs", "a.txt", "SSN 123-45-6789, again 987-65-4321. Confidential.");
            string plain = Agent.ShareFile("rcdocs", "b.txt", "Nothing to see here.");
            using (Agent agent = new Agent("Reclassify", @"127.0.0.1|rcdocs|D:\Shares\rcdocs"))
            {
                agent.WriteProfile("p1.xml", agent.Profile(1, "windows", "DOM\\user", "pw", Agent.Templates, "127.0.0.1", @"\\127.0.0.1\rcdocs"));
                agent.Sql("DELETE FROM RiskAnalysis");
                agent.Start();

                agent.Drop("", "ReclassifyRequestCollection", Reclassify("127.0.0.1", @"D:\Shares\rcdocs\a.txt"), Reclassify("127.0.0.1", @"D:\Shares\rcdocs\b.txt"));
                // b.txt matches nothing and is expected to get no row.
                Agent.WaitFor(() => agent.Sql("SELECT FilePath FROM RiskAnalysis").Count == 1);

                Assert.Equal(new object[] { @"D:\Shares\rcdocs\a.txt", "SSN ; Confidential", 13L, 0L, 3L, "PII" },
                    agent.Sql("SELECT FilePath, ClassificationType, RiskLevel, MonetaryValue, Count, Compliance FROM RiskAnalysis").Single());
                Assert.Equal("<ps><p><n>SSN</n><c>2</c><rl>5</rl><mv>0</mv></p><p><n>Confidential</n><c>1</c><rl>3</rl><mv>0</mv></p></ps>", Agent.Stream(matching, "lp_ddc"));
                Assert.Equal("<crm><cps><t>PII</t></cps><rlt>13</rlt><mvt>0</mvt><count>3</count></crm>", Agent.Stream(matching, "lp_comp"));
                Assert.StartsWith("<PCHK>", Agent.Stream(matching, "date_size"));
                // A file with no matches still gets an empty lp_ddc.
                Assert.Equal("<ps></ps>", Agent.Stream(plain, "lp_ddc"));
                // No .rdc files may remain in the agent folder once the requests are handled.
                Assert.Empty(Directory.GetFiles(agent.Folder, "*.rdc"));

                agent.Drop("", "DeclassifyRequestCollection", Agent.Request("ProfileId", "1", "FileServer", "127.0.0.1", "FilePath", @"D:\Shares\rcdocs\a.txt", "ContentType", "SSN"));
                Agent.WaitFor(() => agent.Sql("SELECT ClassificationType FROM RiskAnalysis").Single()[0].Equals("Confidential"));
                // The SSN entry goes from the stream; Confidential keeps its values.
                Assert.Equal("<ps><p><n>Confidential</n><c>1</c><rl>3</rl><mv>0</mv></p></ps>", Agent.Stream(matching, "lp_ddc"));
            }
        }

        [Fact]
        public void ReclassifyLeavesFilesOutsideTheProfileAndOfAServerThatDoesNotAnswer()
        {
            Agent.ShareFile("rcmine", "a.txt", "Confidential");
            // rcother is in the share table but not in the profile's share folders.
            string outside = Agent.ShareFile("rcother", "c.txt", "SSN 123-45-6789");
            using (Agent agent = new Agent("ReclassifyErrors", @"127.0.0.1|rcmine|D:\Shares\rcmine", @"127.0.0.1|rcother|D:\Shares\rcother"))
            {
                agent.WriteProfile("p1.xml", agent.Profile(1, "windows", "DOM\\user", "pw", Agent.Templates, "127.0.0.1", @"\\127.0.0.1\rcmine"));
                agent.Sql("DELETE FROM tblErrorInfo");
                agent.Sql("DELETE FROM RiskAnalysis");
                agent.Start();

                //A file that is gone doesn't stop the others. The agent writes its errors to the database of the profile
                //that it last handed files on.
                agent.Drop("", "ReclassifyRequestCollection", Reclassify("127.0.0.1", @"D:\Shares\rcmine\gone.txt"), Reclassify("127.0.0.1", @"D:\Shares\rcmine\a.txt"));
                Agent.WaitFor(() => agent.Sql("SELECT FilePath FROM RiskAnalysis").Count == 1);

                // c.txt lies outside the profile; nosuchserver.invalid never resolves.
                agent.Drop("", "ReclassifyRequestCollection", Reclassify("127.0.0.1", @"D:\Shares\rcother\c.txt"), Reclassify("nosuchserver.invalid", @"D:\Shares\rcmine\d.txt"));
                Agent.WaitFor(() => agent.Sql("SELECT FilePath FROM tblErrorInfo").Count == 2);

                // Only these two errors are present, so gone.txt left no row in tblErrorInfo.
                Assert.Equal(new[] { @"D:\Shares\rcmine\d.txt|Could not reclassify file. Could not resolve network path.", @"D:\Shares\rcother\c.txt|Could not reclassify file. No matching profile found." },
                    agent.Sql("SELECT FilePath, ErrorMessage FROM tblErrorInfo ORDER BY FilePath").Select(row => row[0] + "|" + row[1]));
                Assert.Null(Agent.Stream(outside, "lp_ddc"));
                // Only a.txt from the first drop has a row; nothing was added for c.txt or d.txt.
                Assert.Single(agent.Sql("SELECT FilePath FROM RiskAnalysis"));
            }
        }
    }
}
