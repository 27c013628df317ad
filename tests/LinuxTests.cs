/*
 * Runs real commands through Run, which returns their standard output, to set and read the user.*
 * extended attributes of files on this machine, which is also the Linux server. The first test
 * declassifies over SSH: SSN comes off a file's attributes and rows, the write time is kept and no
 * SSH session is left open. The second reclassifies files on a unix and a linux profile from paths
 * without a leading slash, then declassifies them through the paths stored in the rows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PelneZa.Tests
{
    public class LinuxTests
    {
        private static string Run(string command, params string[] arguments)
        {
            // Each argument is wrapped in double quotes; quotes inside an argument are not
            // escaped. Standard error is not redirected.
            ProcessStartInfo startInfo = new ProcessStartInfo(command, string.Join(" ", arguments.Select(argument => "\"" + argument + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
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
            string plain = Agent.ShareFile("lxdocs", "b.txt", "a file without attributes");
            //The sshd user writes its attributes; the agent, as root, sees a file that others may write as not read-only.
            Run("chmod", "666", path, plain);
            // Same two types as DeclassifyTests: SSN 2×5 + CreditCard 3×8 = 34, 2×10 + 3×20 = 80,
            // count 5.
            Run("setfattr", "-n", "user.lp_ddc", "-v", "<ps><p><n>SSN</n><c>2</c><rl>5</rl><mv>10</mv></p><p><n>CreditCard</n><c>3</c><rl>8</rl><mv>20</mv></p></ps>", path);
            Run("setfattr", "-n", "user.DATE_SIZE", "-v", "<SIZE>6</SIZE><PCHK>815</PCHK>", path);
            DateTime lastWrite = new DateTime(2021, 1, 2, 3, 4, 5);
            File.SetLastWriteTime(path, lastWrite);

            // On this machine the share path and the file's local path are the same.
            using (Agent agent = new Agent("Linux", "127.0.0.1|lxdocs|/127.0.0.1/lxdocs"))
            {
                // The SSH user with its encrypted password; the DOM\ prefix is part of the
                // profile's username.
                agent.WriteProfile("p1.xml", agent.Profile(1, "linux", "DOM\\" + Agent.SshUser, Agent.SshPasswordEncrypted, Agent.Templates, "127.0.0.1", @"\\127.0.0.1\lxdocs"));
                agent.Sql("DELETE FROM RiskAnalysis");
                agent.Sql("INSERT INTO RiskAnalysis (FilePath, ClassificationType, RiskLevel, MonetaryValue, Count, Compliance) VALUES (@p0, 'SSN ; CreditCard', 34, 80, 5, 'PII ; PCI')", path);
                // The file without attributes has its own SSN row, which is expected to go as
                // well.
                agent.Sql("INSERT INTO RiskAnalysis (FilePath, ClassificationType, RiskLevel, MonetaryValue, Count, Compliance) VALUES (@p0, 'SSN', 5, 10, 1, 'PII')", plain);
                agent.Start();

                agent.Drop("", "DeclassifyRequestCollection", Agent.Request("ProfileId", "1", "FileServer", "127.0.0.1", "FilePath", path, "ContentType", "SSN"),
                    Agent.Request("ProfileId", "1", "FileServer", "127.0.0.1", "FilePath", plain, "ContentType", "SSN"));
                // Holds only when the second file's row is gone and the first keeps CreditCard.
                Agent.WaitFor(() => agent.Sql("SELECT ClassificationType FROM RiskAnalysis").Select(row => row[0]).SequenceEqual(new[] { "CreditCard" }));

                Assert.Equal(new object[] { "CreditCard", 24L, 60L, 3L, "PCI" }, agent.Sql("SELECT ClassificationType, RiskLevel, MonetaryValue, Count, Compliance FROM RiskAnalysis").Single());
                // --only-values prints the bare value with no trailing newline, so it compares
                // directly.
                Assert.Equal("<ps><p><n>CreditCard</n><c>3</c><rl>8</rl><mv>20</mv></p></ps>", Run("getfattr", "--only-values", "-n", "user.lp_ddc", path));
                Assert.Equal("<crm><cps><t>PCI</t></cps><rlt>24</rlt><mvt>60</mvt><count>3</count></crm>", Run("getfattr", "--only-values", "-n", "user.lp_comp", path));
                // PCHK is expected to go from 815 to 937; the attribute may lag behind the rows,
                // hence the wait.
                Agent.WaitFor(() => Run("getfattr", "--only-values", "-n", "user.DATE_SIZE", path) == "<SIZE>6</SIZE><PCHK>937</PCHK>", 10);
                Assert.Equal(lastWrite, File.GetLastWriteTime(path));
                //Each file's SSH connection is closed, that of the file without attributes too: the sshd user has no session left.
                Agent.WaitFor(() => Run("pgrep", "-u", Agent.SshUser) == "", 10);
            }
        }

        [Fact]
        public void ReclassifyOnUnixAndLinuxServersGivesTheServerPathsThatDeclassifyThenFinds()
        {
            //The unix share lies at /export/rcunix on its server; the linux server is this machine, as above.
            string unixFile = Agent.ShareFile("rcunix", "a.txt", "SSN 123-45-6789. Confidential.");
            string linuxFile = Agent.ShareFile("rclinux", "a.txt", "Card 4111-1111-1111-1111, SSN 123-45-6789");
            Run("chmod", "666", linuxFile);
            // One server with two shares: rcunix at /export/rcunix, rclinux at its local path.
            using (Agent agent = new Agent("ReclassifyUnixLinux", "127.0.0.1|rcunix|/export/rcunix", "127.0.0.1|rclinux|/127.0.0.1/rclinux"))
            {
                agent.WriteProfile("p1.xml", agent.Profile(1, "unix", "DOM\\user", "pw", Agent.Templates, "127.0.0.1", @"\\127.0.0.1\rcunix"));
                agent.Sql("DELETE FROM RiskAnalysis");
                agent.Sql("DELETE FROM tblErrorInfo");
                agent.Start();
                // Written after Start, so the agent has to pick up a profile that appears while it
                // runs; the pause gives it time.
                agent.WriteProfile("p2.xml", agent.Profile(2, "linux", "DOM\\" + Agent.SshUser, Agent.SshPasswordEncrypted, Agent.Templates, "127.0.0.1", @"\\127.0.0.1\rclinux"));
                Thread.Sleep(3000);

                // The paths have no leading slash; the third lies under no share of the server.
                agent.Drop("", "ReclassifyRequestCollection", Agent.Request("ProfileId", "1", "FileServer", "127.0.0.1", "FilePath", "export/rcunix/a.txt"),
                    Agent.Request("ProfileId", "2", "FileServer", "127.0.0.1", "FilePath", "127.0.0.1/rclinux/a.txt"), Agent.Request("ProfileId", "2", "FileServer", "127.0.0.1", "FilePath", "127.0.0.1/elsewhere/a.txt"));
                Agent.WaitFor(() => agent.Sql("SELECT FilePath FROM RiskAnalysis").Count == 2);
                //A linux file under none of the server's shares is an error of its own.
                Assert.Equal(new object[] { "127.0.0.1/elsewhere/a.txt", "Could not reclassify file. Could not resolve network path.", 2L }, agent.Sql("SELECT FilePath, ErrorMessage, ProfileId FROM tblErrorInfo").Single());

                // SELECT * columns are FilePath, ClassificationType, RiskLevel, MonetaryValue,
                // Count, Compliance; the stored paths gain a leading slash. Linux: 1×8 + 1×5 = 13;
                // unix: 1×5 + 1×3 = 8, PII alone since both types sit in PII. The templates give
                // no monetary values, hence 0.
                Assert.Equal(new[] { "/127.0.0.1/rclinux/a.txt|CreditCard ; SSN|13|0|2|PCI ; PII", "/export/rcunix/a.txt|SSN ; Confidential|8|0|2|PII" },
                    agent.Sql("SELECT * FROM RiskAnalysis ORDER BY FilePath").Select(row => string.Join("|", row)));
                Assert.Equal("<crm><cps><t>PII</t></cps><rlt>8</rlt><mvt>0</mvt><count>2</count></crm>", Agent.Stream(unixFile, "lp_comp"));
                Assert.Equal("<ps><p><n>CreditCard</n><c>1</c><rl>8</rl><mv>0</mv></p><p><n>SSN</n><c>1</c><rl>5</rl><mv>0</mv></p></ps>", Run("getfattr", "--only-values", "-n", "user.lp_ddc", linuxFile));
                Assert.Equal("<crm><cps><t>PCI</t><t>PII</t></cps><rlt>13</rlt><mvt>0</mvt><count>2</count></crm>", Run("getfattr", "--only-values", "-n", "user.lp_comp", linuxFile));
                Assert.StartsWith("<PCHK>", Run("getfattr", "--only-values", "-n", "user.DATE_SIZE", linuxFile));
                // The linux file gets extended attributes, not stream files.
                Assert.Null(Agent.Stream(linuxFile, "lp_ddc"));

                // Uses the paths as stored in the rows, with their leading slash.
                agent.Drop("", "DeclassifyRequestCollection", Agent.Request("ProfileId", "1", "FileServer", "127.0.0.1", "FilePath", "/export/rcunix/a.txt", "ContentType", "SSN"),
                    Agent.Request("ProfileId", "2", "FileServer", "127.0.0.1", "FilePath", "/127.0.0.1/rclinux/a.txt", "ContentType", "SSN"));
                Agent.WaitFor(() => agent.Sql("SELECT FilePath FROM RiskAnalysis WHERE ClassificationType LIKE '%SSN%'").Count == 0);

                // Each file keeps its other type: CreditCard 8 under PCI, Confidential 3 under
                // PII.
                Assert.Equal(new[] { "/127.0.0.1/rclinux/a.txt|CreditCard|8|0|1|PCI", "/export/rcunix/a.txt|Confidential|3|0|1|PII" },
                    agent.Sql("SELECT * FROM RiskAnalysis ORDER BY FilePath").Select(row => string.Join("|", row)));
                Assert.Equal("<ps><p><n>Confidential</n><c>1</c><rl>3</rl><mv>0</mv></p></ps>", Agent.Stream(unixFile, "lp_ddc"));
                Assert.Equal("<ps><p><n>CreditCard</n><c>1</c><rl>8</rl><mv>0</mv></p></ps>", Run("getfattr", "--only-values", "-n", "user.lp_ddc", linuxFile));
            }
        }
    }
}
