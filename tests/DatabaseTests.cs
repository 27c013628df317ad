/*
 * Runs one agent whose only profile, 3, names a server that cannot resolve, with its error tables
 * emptied before Start. Two declassify requests must each leave one row in tblErrorInfo: one for a
 * profile that isn't loaded and one for the unresolvable server. Rows seeded into all four error
 * tables are then named by requests dropped into DelFailed, and the test waits until exactly the
 * named rows are gone.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PelneZa.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void DeclassifyErrorsLandInTheProfilesDatabaseAndDelFailedRequestsDeleteTheRowsThatTheyName()
        {
            // No share rows: the share table is empty.
            using (Agent agent = new Agent("Database"))
            {
                agent.WriteProfile("p3.xml", agent.Profile(3, "windows", "DOM\\user", "pw", "", "nosuchserver.invalid", @"\\nosuchserver.invalid\docs"));
                foreach (string table in new[] { "tblErrorInfo", "tblSPErrorInfo", "tblODErrorInfo", "tblDropboxErrorInfo" })
                {
                    // Done before Start, so the counts below begin at zero.
                    agent.Sql("DELETE FROM " + table);
                }
                agent.Start();

                //An error before any profile was used lands in the database of the loaded profile.
                agent.Drop("", "DeclassifyRequestCollection", Agent.Request("ProfileId", "9", "FileServer", "other.invalid", "FilePath", @"\\other.invalid\docs\a.txt", "ContentType", "SSN"));
                Agent.WaitFor(() => agent.Sql("SELECT id FROM tblErrorInfo").Count == 1);
                Assert.Equal(new object[] { "DC", "Could not declassify file. No matching profile found." }, agent.Sql("SELECT ClassifierType, ErrorMessage FROM tblErrorInfo").Single());

                // The .invalid top-level domain is reserved and never resolves, and the Connection
                // class reports 53 for a path it cannot reach.
                agent.Drop("", "DeclassifyRequestCollection", Agent.Request("ProfileId", "3", "FileServer", "nosuchserver.invalid", "FilePath", @"\\nosuchserver.invalid\docs\a.txt", "ContentType", "SSN"));
                Agent.WaitFor(() => agent.Sql("SELECT id FROM tblErrorInfo").Count == 2);
                // ProfileId comes back as long, so the column is bigint.
                Assert.Equal(new object[] { "RC", @"\\nosuchserver.invalid\docs\a.txt", "Could not declassify file. Could not resolve network path.", "nosuchserver.invalid", 3L },
                    agent.Sql("SELECT ClassifierType, FilePath, ErrorMessage, FileServer, ProfileId FROM tblErrorInfo WHERE ClassifierType = 'RC'").Single());

                //Each table: two rows of one item (the second above the request's ClassificationId) and one of another item.
                string[] tables = { "tblErrorInfo (FilePath, FileServer)", "tblSPErrorInfo (AbsolutePath, CentralAdminURL)", "tblODErrorInfo (AbsolutePath, CentralAdminURL)", "tblDropboxErrorInfo (FilePath, ServerName)" };
                Dictionary<string, List<long>> ids = new Dictionary<string, List<long>>();
                foreach (string table in tables)
                {
                    // The column list is part of each table string; 'it''s' is SQL's escaping of
                    // it's.
                    agent.Sql("INSERT INTO " + table + " VALUES ('it''s', 'x')");
                    agent.Sql("INSERT INTO " + table + " VALUES ('it''s', 'x')");
                    agent.Sql("INSERT INTO " + table + " VALUES ('other', 'x')");
                    // tblErrorInfo already holds the two declassify errors, so its "it's" rows sit
                    // at index 2 and 3 and "other" at 4; the other tables start at 0.
                    ids[table.Split(' ')[0]] = agent.Sql("SELECT id FROM " + table.Split(' ')[0] + " ORDER BY id").Select(row => (long)row[0]).ToList();
                }
                string errorRow = ids["tblErrorInfo"][2].ToString();
                // The apostrophe reaches the agent as &apos; and has to match the stored it's; the
                // second request names no row (999999) and is expected to delete nothing.
                agent.Drop("DelFailed", "ReclassifyRequestCollection",
                    Agent.Request("FilePath", "it's", "FileServer", "x", "ClassificationId", errorRow), Agent.Request("FilePath", "nothing", "FileServer", "x", "ClassificationId", "999999"));
                agent.Drop("DelFailed", "SPReclassifyRequestCollection", Agent.Request("AbsolutePath", "it's", "CentralAdminURL", "x", "ClassificationId", ids["tblSPErrorInfo"][0].ToString()));
                agent.Drop("DelFailed", "ODReclassifyRequestCollection", Agent.Request("AbsolutePath", "it's", "CentralAdminURL", "x", "ClassificationId", ids["tblODErrorInfo"][0].ToString()));
                agent.Drop("DelFailed", "DropboxReclassifyRequestCollection", Agent.Request("FilePath", "it's", "ServerName", "x", "ClassificationId", ids["tblDropboxErrorInfo"][0].ToString()));

                //The first "it's" row of each table goes; the Declassify error rows, the second "it's" row and the "other" row stay.
                ids["tblErrorInfo"].RemoveAt(2);
                foreach (string table in new[] { "tblSPErrorInfo", "tblODErrorInfo", "tblDropboxErrorInfo" })
                {
                    ids[table].RemoveAt(0);
                }
                // Waits until every table holds exactly the remaining ids, so a row deleted by
                // mistake or a named row left behind ends in a time-out rather than an immediate
                // failure.
                Agent.WaitFor(() => ids.All(table => table.Value.SequenceEqual(agent.Sql("SELECT id FROM " + table.Key + " ORDER BY id").Select(row => (long)row[0]))));
            }
        }
    }
}
