using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PelneZa.Tests
{
    public class LinuxTests
    {
        private static string Run(string command, params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(command, string.Join(" ", arguments.Select(argument => "\"" + argument + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void DeclassifyOnALinuxServerRewritesTheFilesExtendedAttributesOverSsh()
        {
            //The Linux server is this machine: the file's path there is also where its share \\127.0.0.1\lxdocs lies.
            string path = Agent.ShareFile("lxdocs", "a.txt", "a file");
            //The sshd user writes its attributes; the agent, as root, sees a file that others may write as not read-only.
            Run("chmod", "666", path);
            Run("setfattr", "-n", "user.lp_ddc", "-v", "<ps><p><n>SSN</n><c>2</c><rl>5</rl><mv>10</mv></p><p><n>CreditCard</n><c>3</c><rl>8</rl><mv>20</mv></p></ps>", path);
            Run("setfattr", "-n", "user.DATE_SIZE", "-v", "<PCHK>815</PCHK><SIZE>6</SIZE>", path);
            DateTime lastWrite = new DateTime(2021, 1, 2, 3, 4, 5);
            File.SetLastWriteTime(path, lastWrite);

            using (Agent agent = new Agent("Linux", "127.0.0.1|lxdocs|/127.0.0.1/lxdocs"))
            {
                agent.WriteProfile("p1.xml", agent.Profile(1, "linux", "DOM\\" + Agent.SshUser, Agent.SshPasswordEncrypted, Agent.Templates, "127.0.0.1", @"\\127.0.0.1\lxdocs"));
                agent.Sql("DELETE FROM RiskAnalysis");
                agent.Sql("INSERT INTO RiskAnalysis (FilePath, ClassificationType, RiskLevel, MonetaryValue, Count, Compliance) VALUES (@p0, 'SSN ; CreditCard', 34, 80, 5, 'PII ; PCI')", path);
                agent.Start();

                agent.Drop("", "DeclassifyRequestCollection", Agent.Request("ProfileId", "1", "FileServer", "127.0.0.1", "FilePath", path, "ContentType", "SSN"));
                Agent.WaitFor(() => agent.Sql("SELECT ClassificationType FROM RiskAnalysis").Single()[0].Equals("CreditCard"));

                Assert.Equal(new object[] { "CreditCard", 24L, 60L, 3L, "PCI" }, agent.Sql("SELECT ClassificationType, RiskLevel, MonetaryValue, Count, Compliance FROM RiskAnalysis").Single());
                Assert.Equal("<ps><p><n>CreditCard</n><c>3</c><rl>8</rl><mv>20</mv></p></ps>", Run("getfattr", "--only-values", "-n", "user.lp_ddc", path));
                Assert.Equal("<crm><cps><t>PCI</t></cps><rlt>24</rlt><mvt>60</mvt><count>3</count></crm>", Run("getfattr", "--only-values", "-n", "user.lp_comp", path));
                Agent.WaitFor(() => Run("getfattr", "--only-values", "-n", "user.DATE_SIZE", path) == "<PCHK>937</PCHK><SIZE>6</SIZE>", 10);
                Assert.Equal(lastWrite, File.GetLastWriteTime(path));
            }
        }
    }
}
