using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PelneZa.Tests
{
    public class DeclassifyTests
    {
        /// <summary>
        /// In the seeded row each entry adds c times rl and c times mv: SSN 2×5 + CreditCard 3×8 =
        /// 34 and 2×10 + 3×20 = 80, with count 2 + 3 = 5.
        /// </summary>
        private const string TwoTypes = "<ps><p><n>SSN</n><c>2</c><rl>5</rl><mv>10</mv></p><p><n>CreditCard</n><c>3</c><rl>8</rl><mv>20</mv></p></ps>";

        private static string Declassify(string filePath, string contentType)
        {
            return Agent.Request("ProfileId", "1", "FileServer", "127.0.0.1", "FilePath", filePath, "ContentType", contentType);
        }

        /// <summary>
        /// The windows row names the file by its server path, netapp by its UNC path and unix by
        /// its export path; the unix date_size has its elements in the other order.
        /// </summary>
        [Theory]
        [InlineData("windows", @"D:\Shares\dcwindows\a.txt", "<PCHK>4711</PCHK><SIZE>6</SIZE>")]
        [InlineData("netapp", @"\\127.0.0.1\dcnetapp\a.txt", "<PCHK>4711</PCHK><SIZE>6</SIZE>")]
        [InlineData("unix", "/export/dcunix/a.txt", "<SIZE>6</SIZE><PCHK>4711</PCHK>")]
        public void DeclassifyTakesOneContentTypeOffAFileAndTheLastOneOffItsRow(string component, string filePath, string dateSize)
        {
            string share = "dc" + component;
            // "a file" has 6 characters, matching SIZE 6.
            string path = Agent.ShareFile(share, "a.txt", "a file", "lp_ddc", TwoTypes, "lp_comp", "<crm></crm>", "date_size", dateSize);
            DateTime lastWrite = new DateTime(2020, 5, 6, 7, 8, 9);
            // Set so that the test can check that the write time survives the rewriting of the
            // streams.
            File.SetLastWriteTime(path, lastWrite);

            // The share table path follows the component: /export/<share> for unix,
            // D:\Shares\<share> otherwise.
            using (Agent agent = new Agent("Declassify_" + component, "127.0.0.1|" + share + "|" + (component == "unix" ? "/export/" + share : @"D:\Shares\" + share)))
            {
                agent.WriteProfile("p1.xml", agent.Profile(1, component, "DOM\\user", "pw", Agent.Templates, "127.0.0.1", @"\\127.0.0.1\" + share));
                agent.Sql("DELETE FROM RiskAnalysis");
                // Values follow TwoTypes, as worked out above.
                agent.Sql("INSERT INTO RiskAnalysis (FilePath, ClassificationType, RiskLevel, MonetaryValue, Count, Compliance) VALUES (@p0, 'SSN ; CreditCard', 34, 80, 5, 'PII ; PCI')", filePath);
                agent.Start();

                agent.Drop("", "DeclassifyRequestCollection", Declassify(filePath, "SSN"));
                Agent.WaitFor(() => agent.Sql("SELECT ClassificationType, RiskLevel, MonetaryValue, Count, Compliance FROM RiskAnalysis").Single()[0].Equals("CreditCard"));

                // Only CreditCard remains: 3×8 = 24, 3×20 = 60, count 3, and PCI is CreditCard's
                // template.
                Assert.Equal(new object[] { "CreditCard", 24L, 60L, 3L, "PCI" }, agent.Sql("SELECT ClassificationType, RiskLevel, MonetaryValue, Count, Compliance FROM RiskAnalysis WHERE FilePath = @p0", filePath).Single());
                Assert.Equal("<ps><p><n>CreditCard</n><c>3</c><rl>8</rl><mv>20</mv></p></ps>", Agent.Stream(path, "lp_ddc"));
                Assert.Equal("<crm><cps><t>PCI</t></cps><rlt>24</rlt><mvt>60</mvt><count>3</count></crm>", Agent.Stream(path, "lp_comp"));
                // Only PCHK is expected to change, from 4711 to 4833, with the element order kept.
                Assert.Equal(dateSize.Replace("4711", "4833"), Agent.Stream(path, "date_size"));
                Assert.Equal(lastWrite, File.GetLastWriteTime(path));

                agent.Drop("", "DeclassifyRequestCollection", Declassify(filePath, "CreditCard"));
                // Taking off the last type is expected to remove the row altogether.
                Agent.WaitFor(() => agent.Sql("SELECT FilePath FROM RiskAnalysis").Count == 0);
            }
        }

        [Fact]
        public void DeclassifyOfAMissingFileWritesItsError()
        {
            using (Agent agent = new Agent("DeclassifyMissing", @"127.0.0.1|dcmissing|D:\Shares\dcmissing"))
            {
                // The share exists but gone.txt is never created.
                Directory.CreateDirectory("/127.0.0.1/dcmissing");
                agent.WriteProfile("p1.xml", agent.Profile(1, "windows", "DOM\\user", "pw", Agent.Templates, "127.0.0.1", @"\\127.0.0.1\dcmissing"));
                agent.Sql("DELETE FROM tblErrorInfo");
                agent.Start();

                agent.Drop("", "DeclassifyRequestCollection", Declassify(@"D:\Shares\dcmissing\gone.txt", "SSN"));
                Agent.WaitFor(() => agent.Sql("SELECT ErrorMessage FROM tblErrorInfo WHERE FilePath = @p0", @"D:\Shares\dcmissing\gone.txt").Count == 1);
                Assert.Equal("Could not declassify file. Selected file could not be found.", agent.Sql("SELECT ErrorMessage FROM tblErrorInfo").Single()[0]);
            }
        }

        [Fact]
        public void DeclassifyOfFilesThatHoldNothingDeletesTheirRowsInBatches()
        {
            using (Agent agent = new Agent("DeclassifyMany", @"127.0.0.1|dcmany|D:\Shares\dcmany"))
            {
                agent.WriteProfile("p1.xml", agent.Profile(1, "windows", "DOM\\user", "pw", Agent.Templates, "127.0.0.1", @"\\127.0.0.1\dcmany"));
                agent.Sql("DELETE FROM RiskAnalysis");
                string[] requests = new string[150];
                for (int i = 0; i < requests.Length; i++)
                {
                    // Each file's lp_ddc lists no types, while its seeded row still claims SSN.
                    Agent.ShareFile("dcmany", i + ".txt", "nothing", "lp_ddc", "<ps></ps>");
                    requests[i] = Declassify(@"D:\Shares\dcmany\" + i + ".txt", "SSN");
                    agent.Sql("INSERT INTO RiskAnalysis (FilePath, ClassificationType, RiskLevel, MonetaryValue, Count, Compliance) VALUES (@p0, 'SSN', 5, 0, 1, 'PII')", @"D:\Shares\dcmany\" + i + ".txt");
                }
                agent.Start();

                // All 150 requests go in one file; the longer time-out allows for that.
                agent.Drop("", "DeclassifyRequestCollection", requests);
                Agent.WaitFor(() => agent.Sql("SELECT FilePath FROM RiskAnalysis").Count == 0, 120);
            }
        }
    }
}
