/*
 * A background thread started by the constructor scans the agent folder every five seconds for
 * names that match the given pattern, and loads each file over its own connection. For each row,
 * earlier rows with the same FilePath are deleted first. A new row is then inserted unless its
 * count is 0. A reclassified file therefore replaces its earlier result, and a file with no match
 * leaves no row.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using DDC_Extented;

namespace DistributionServer
{
    //Picks up the result files of the agent folder that DistributedClassification writes and puts their rows
    //into RiskAnalysis of the database that the first line names; a file is deleted once it is in.
    public class InsertDataInSQL
    {
        private readonly string m_Pattern;

        public InsertDataInSQL(string pattern)
        {
            m_Pattern = pattern;
            // IsBackground lets the process exit while the loop is still running. Each
            // InsertDataInSQL instance starts a polling thread of its own.
            new Thread(InsertFiles) { IsBackground = true }.Start();
        }

        private void InsertFiles()
        {
            while (true)
            {
                foreach (string resultFile in Directory.GetFiles(global::PelneZa.Common.GetCurrentPath, m_Pattern))
                {
                    try
                    {
                        string[] lines = File.ReadAllLines(resultFile);
                        // An empty file makes lines[0] throw. The catch below keeps that file, so
                        // it is tried again on every round.
                        using (SqlConnection conn = new SqlConnection(DDC_Extented.PelneZa.GetCentralDbConnString(new XMLManager.Profile { DBConnectionString = lines[0] })))
                        {
                            conn.Open();
                            foreach (string[] values in lines.Skip(1).Select(line => line.Split('\t')))
                            {
                                using (SqlCommand cmd = new SqlCommand("DELETE FROM RiskAnalysis WHERE FilePath = @FilePath", conn))
                                {
                                    cmd.Parameters.AddWithValue("@FilePath", values[0]);
                                    cmd.ExecuteNonQuery();
                                }
                                // A count of 0 means no pattern matched. The old rows are already
                                // gone, and no new row is added.
                                if (long.Parse(values[4]) == 0)
                                {
                                    continue;
                                }
                                using (SqlCommand cmd = new SqlCommand("INSERT INTO RiskAnalysis (FilePath, ClassificationType, RiskLevel, MonetaryValue, Count, Compliance) VALUES (@FilePath, @ClassificationType, @RiskLevel, @MonetaryValue, @Count, @Compliance)", conn))
                                {
                                    cmd.Parameters.AddWithValue("@FilePath", values[0]);
                                    cmd.Parameters.AddWithValue("@ClassificationType", values[1]);
                                    // A value that fails to parse throws after earlier rows of the
                                    // file are already written, and the file is kept. On the next
                                    // round, the delete before each insert stops those rows from
                                    // being stored twice.
                                    cmd.Parameters.AddWithValue("@RiskLevel", long.Parse(values[2]));
                                    cmd.Parameters.AddWithValue("@MonetaryValue", long.Parse(values[3]));
                                    cmd.Parameters.AddWithValue("@Count", long.Parse(values[4]));
                                    cmd.Parameters.AddWithValue("@Compliance", values[5]);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        File.Delete(resultFile);
                    }
                    catch (Exception)
                    {
                        //The database can't be reached now: the file stays for the next round.
                    }
                }
                // Files that arrive during the pause wait for the next scan.
                Thread.Sleep(5000);
            }
        }
    }
}
