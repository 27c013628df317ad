using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace PelneZa.Tests
{
    //One agent, run as the program runs: mono PelneZa.exe with MONO_IOMAP=all, from a copy of its build in a folder of its own.
    public sealed class Agent : IDisposable
    {
        //The SQL Server stand-in and the sshd user that the README's test command starts, and their passwords, encrypted as the README shows.
        public const string SqlServer = "127.0.0.1,14330";
        /// <summary>
        /// Used in plain text only by the test's own connections in Sql; the profiles that Profile
        /// writes carry the encrypted form instead.
        /// </summary>
        public const string SqlPassword = "Ddc-Sql-1";
        public const string SqlPasswordEncrypted = "b8b540b2c586136da531d187abeff736";
        public const string SshUser = "ddcssh";
        public const string SshPasswordEncrypted = "a6f2473f1fd79f97be728a77ffc5c12b";

        /// <summary>
        /// Read from the test assembly's AgentBuild metadata; First throws at type load if that
        /// attribute is absent.
        /// </summary>
        private static readonly string Build = typeof(Agent).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "AgentBuild").Value;
        private Process m_Process;

        public Agent(string name, params string[] shareTable)
        {
            // Each test passes its own name, so every agent gets its own folder; what an earlier
            // run left there is deleted first.
            Folder = Path.Combine(Path.GetTempPath(), "ddc-agents", name);
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            foreach (string file in Directory.GetFiles(Build, "*", SearchOption.AllDirectories))
            {
                // Keeps the last character of Build, so Build is expected to end in a separator:
                // with Build "/b/bin/" and file "/b/bin/x/y.dll" the copy is Folder + "/x/y.dll".
                string copy = Folder + file.Substring(Build.Length - 1);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Each row is "server|share name|path"; GetNetShares.ReadShareTable skips rows that
            // don't split into three fields and matches the server without regard to case. No rows
            // gives an empty table.
            File.WriteAllLines(Path.Combine(Folder, "shares.txt"), shareTable);
            // The lower-cased test name, e.g. "Declassify_windows" gives "declassify_windows".
            Database = name.ToLowerInvariant();
        }

        public string Folder { get; private set; }

        //The central database of this agent's profiles: one database of the stand-in for each test.
        public string Database { get; private set; }

        public Agent Start()
        {
            // The path is quoted so that a temporary folder with spaces still arrives as one
            // argument.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "PelneZa.exe") + "\"") { UseShellExecute = false };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            m_Process = Process.Start(startInfo);
            // If WriteProfile ran before Start, Profiles already exists and this returns at once,
            // leaving the fixed pause as the only wait.
            WaitFor(() => Directory.Exists(Path.Combine(Folder, "Profiles")));
            Thread.Sleep(2000);
            return this;
        }

        public void Dispose()
        {
            // Does nothing if Start was never called or the process already ended; otherwise it
            // waits for the exit, so no agent of this test is still running when Dispose returns.
            if (m_Process != null && !m_Process.HasExited)
            {
                m_Process.Kill();
                m_Process.WaitForExit();
            }
        }

        public void WriteProfile(string fileName, string xml)
        {
            // Safe to call before Start; the folder is created if it is missing.
            Directory.CreateDirectory(Path.Combine(Folder, "Profiles"));
            File.WriteAllText(Path.Combine(Folder, "Profiles", fileName), xml);
        }

        //A request file as the agent reads it: UTF-16, its root element on the first line; it lands whole, under its .tmp name.
        public string Drop(string subFolder, string root, params string[] requests)
        {
            // An empty subFolder drops the file straight into the agent folder.
            string folder = Path.Combine(Folder, subFolder);
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark; the root
            // element and a CRLF come first, then all requests inside one ClassificationDetails
            // element.
            File.WriteAllText(file, "<" + root + ">\r\n<ClassificationDetails>" + string.Concat(requests) + "</ClassificationDetails></" + root + ">", Encoding.Unicode);
            // Written under a name without extension and only then renamed, so the .tmp file never
            // exists half-written.
            File.Move(file, file + ".tmp");
            return file + ".tmp";
        }

        public static string Request(params string[] fieldsAndValues)
        {
            // Takes field names and values in pairs; an odd count throws on the last name.
            // Request("ProfileId", "1") gives
            // "<ClassificationRequest><ProfileId>1</ProfileId></ClassificationRequest>".
            StringBuilder request = new StringBuilder("<ClassificationRequest>");
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
            {
                // Values are escaped (it's becomes it&apos;s), names are not.
                request.Append("<" + fieldsAndValues[i] + ">" + System.Security.SecurityElement.Escape(fieldsAndValues[i + 1]) + "</" + fieldsAndValues[i] + ">");
            }
            return request.Append("</ClassificationRequest>").ToString();
        }

        //A profile of this agent's database; shareFolders are pairs of server and folder path.
        public string Profile(int id, string component, string username, string password, string templates, params string[] shareFolders)
        {
            return Profile(id, Database, component, username, password, templates, shareFolders);
        }

        public static string Profile(int id, string database, string component, string username, string password, string templates, params string[] shareFolders)
        {
            // shareFolders holds server, folder, server, folder…; an odd count throws. Values are
            // inserted without escaping.
            StringBuilder folders = new StringBuilder();
            for (int i = 0; i < shareFolders.Length; i += 2)
            {
                folders.Append("<sharefolder><server>" + shareFolders[i] + "</server><folderpath>" + shareFolders[i + 1] + "</folderpath></sharefolder>");
            }
            // The connection details sit in a CDATA block with user sa and windowlogin 0;
            // templates may be "" for a profile without templates.
            return "<profile><profileid>" + id + "</profileid><dbconnectionstring><![CDATA[<server>" + SqlServer + "</server><database>" + database
                + "</database><userid>sa</userid><password>" + SqlPasswordEncrypted + "</password><windowlogin>0</windowlogin>]]></dbconnectionstring>"
                + "<dataset><username>" + username + "</username><password>" + password + "</password><component>" + component + "</component>" + folders
                + "</dataset>" + templates + "</profile>";
        }

        public string Log(string name)
        {
            string log = Path.Combine(Folder, "Logs", name + ".txt");
            // Gives "" when the agent has not yet written that log.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        //Runs a statement on this agent's database, with the values as parameters @p0, @p1, …; returns the rows that it reads.
        public List<object[]> Sql(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            // Goes straight to the database server, independent of the agent process.
            using (SqlConnection conn = new SqlConnection("Data Source=" + SqlServer + ";Initial Catalog=" + Database + ";User ID=sa;Password=" + SqlPassword))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                conn.Open();
                // ExecuteReader is used for every statement; a DELETE or INSERT simply reads no
                // rows and returns an empty list.
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        // Null columns come back as DBNull.Value; numbers keep their SQL types, so
                        // bigint columns arrive as long.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        //Two templates: PCI holds CreditCard (a regular expression), PII holds SSN (a regular expression) and Confidential (plain text).
        public const string Templates = "<templates>"
            + "<template><name>PCI</name><tags><tag><name>Cards</name><patterns><pattern><name>CreditCard</name><risklevel>8</risklevel><searchtype>regex</searchtype><searchfor>\\b4\\d{3}(-\\d{4}){3}\\b</searchfor></pattern></patterns></tag></tags></template>"
            + "<template><name>PII</name><tags><tag><name>Ids</name><patterns><pattern><name>SSN</name><risklevel>5</risklevel><searchtype>regex</searchtype><searchfor>\\b\\d{3}-\\d{2}-\\d{4}\\b</searchfor></pattern>"
            + "<pattern><name>Confidential</name><risklevel>3</risklevel><searchtype>text</searchtype><searchfor>confidential</searchfor></pattern></patterns></tag></tags></template>"
            + "</templates>";

        //A file of \\127.0.0.1\<share> where MONO_IOMAP=all finds it, /127.0.0.1/<share>/<name>, with its streams beside it.
        public static string ShareFile(string share, string name, string text, params string[] streamsAndValues)
        {
            // An absolute path on this machine; the directory is created as needed.
            string path = "/127.0.0.1/" + share + "/" + name;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            for (int i = 0; i < streamsAndValues.Length; i += 2)
            {
                // Takes stream names and values in pairs; each stream is written to the name
                // path:stream.
                File.WriteAllText(path + ":" + streamsAndValues[i], streamsAndValues[i + 1]);
            }
            return path;
        }

        public static string Stream(string path, string stream)
        {
            // Returns null rather than "" when the stream was never written, so tests can tell the
            // two apart.
            return File.Exists(path + ":" + stream) ? File.ReadAllText(path + ":" + stream) : null;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            // Checks the condition first, then the deadline, then sleeps 500 ms, so a condition
            // already true costs no wait; an exception thrown by the condition ends the wait at
            // once.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(500))
            {
                Assert.True(DateTime.Now < end, "timed out");
            }
        }
    }
}
