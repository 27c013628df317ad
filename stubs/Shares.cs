// Stand-in for the Windows share services (NetShareEnum, WNetAddConnection2) that this machine doesn't have.
// The shares of every server are the rows "server|share name|path" of one share table, the file that the
// setting ShareTable of PelneZa.exe.config names (relative to the agent folder); WMI's Win32_Share
// (stubs/Management.cs) answers from the same table.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace DDC_Extented
{
    public class GetNetShares
    {
        public struct SHARE_INFO_2
        {
            public string NetName;
            public string Path;
        }

        public static List<SHARE_INFO_2> BuildNetShareEnumList(string server)
        {
            return ReadShareTable(server).Select(row => new SHARE_INFO_2 { NetName = row[1], Path = row[2] }).ToList();
        }

        internal static IEnumerable<string[]> ReadShareTable(string server)
        {
            string table = Path.Combine(global::PelneZa.Common.GetCurrentPath, ConfigurationManager.AppSettings["ShareTable"]);
            return File.ReadAllLines(table).Select(line => line.Split('|'))
                .Where(row => row.Length == 3 && string.Equals(row[0], server, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class ErrorDetail
    {
    }

    public class Connection
    {
        //Connected (0) where \\server\folder is reachable from here, else "The network path was not found." (53).
        public void CheckOrCreateConnection(string domain, string user, string password, string server, ref string result, string folder, ref int logonCode, ref ErrorDetail errorDetail)
        {
            if (Directory.Exists(@"\\" + server + @"\" + folder))
            {
                logonCode = 0;
                result = "The operation completed successfully.";
            }
            else
            {
                logonCode = 53;
                result = "The network path was not found.";
            }
        }
    }
}
