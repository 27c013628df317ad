/*
 * Classifies a list of files for one profile. Each readable file's text is searched for every
 * pattern of the profile, and the counts become two XML values plus a date and size value that are
 * stored on the file. They also become one tab-separated line of a result file. Patterns are
 * grouped by name, so a pattern held by several templates is counted once but credits all of those
 * templates. The dataset's component decides where the values go: for linux, extended attributes
 * over SSH through LinuxExtAttribute; for any other component, streams through PInvokeWin32Api.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using DDC_Extented;
using Renci.SshNet;

namespace DistributionServer
{
    public class DistributedClassification
    {
        [DllImport("advapi32.DLL", EntryPoint = "LogonUser", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername,
                 string lpszDomain, string lpszPassword, int dwLogonType,
                 int dwLogonProvider, ref IntPtr phToken);

        //The extension of the result files that InsertDataInSQL picks up from the agent folder.
        public string m_Extension;

        private readonly PInvokeWin32Api m_PInvokeWin32Api = new PInvokeWin32Api();
        private readonly LinuxExtAttribute m_LinuxExtAttribute = new LinuxExtAttribute();

        //Counts the matches of the profile's patterns in each file, writes the file's lp_ddc, lp_comp and date_size
        //(streams, or on a linux server extended attributes), and the results for RiskAnalysis into one result file:
        //the profile's DBConnectionString, then a line a file: FilePath, ClassificationType, RiskLevel, MonetaryValue, Count, Compliance.
        public void ClassifySelected(List<FileInfo> files, XMLManager.Profile profile, int profileId)
        {
            //The profile's patterns, each with the templates that hold it (Templates -> Tags -> Patterns).
            var patternsWithTemplates = (profile.Templates == null ? new List<XMLManager.Template>() : profile.Templates.TemplateList)
                .Where(template => template.Tags != null)
                .SelectMany(template => template.Tags.TagList.Where(tag => tag.Patterns != null)
                    .SelectMany(tag => tag.Patterns.PatternList.Select(pattern => new { Template = template.Name, Pattern = pattern })))
                .GroupBy(item => item.Pattern.Name)
                .ToList();

            // The first line names the database. InsertDataInSQL reads it as lines[0] and each
            // later line as one row.
            List<string> results = new List<string> { profile.DBConnectionString };
            foreach (FileInfo file in files)
            {
                string text;
                try
                {
                    text = File.ReadAllText(file.FullName);
                }
                catch (Exception)
                {
                    //A file that can't be read gets no classification.
                    continue;
                }

                List<PatternDDC> patternList = new List<PatternDDC>();
                List<string> matchedTemplates = new List<string>();
                foreach (var patternWithTemplates in patternsWithTemplates)
                {
                    // A group holds every pattern with that name, but only the first one is
                    // searched. If two templates give one name different SearchFor or RiskLevel
                    // values, the first template's values win.
                    XMLManager.Pattern pattern = patternWithTemplates.First().Pattern;
                    // A "regex" SearchType (any case) uses SearchFor as a case-sensitive
                    // expression. Any other type counts literal occurrences, ignoring case:
                    // SearchFor "a.b" in "A.B a.b axb" counts 2.
                    int count = string.Equals(pattern.SearchType, "regex", StringComparison.OrdinalIgnoreCase)
                        ? Regex.Matches(text, pattern.SearchFor).Count
                        : Regex.Matches(text, Regex.Escape(pattern.SearchFor), RegexOptions.IgnoreCase).Count;
                    if (count > 0)
                    {
                        int riskLevel;
                        // A RiskLevel that isn't an integer leaves riskLevel at 0. The pattern is
                        // still listed and counted but adds nothing to the risk total.
                        int.TryParse(pattern.RiskLevel, out riskLevel);
                        patternList.Add(new PatternDDC { Name = pattern.Name, Count = count, RiskLevel = riskLevel });
                        // Every template that holds the matched pattern is credited. Distinct
                        // below drops repeats when two matched patterns share a template.
                        matchedTemplates.AddRange(patternWithTemplates.Select(item => item.Template));
                    }
                }

                List<string> templates = matchedTemplates.Distinct().ToList();
                // The sums are taken in long. Three matches at risk 5 plus two at risk 10 give
                // riskTotal 3*5 + 2*10 = 35, and countTotal 5.
                long riskTotal = patternList.Sum(pattern => (long)pattern.Count * pattern.RiskLevel);
                long monetaryTotal = patternList.Sum(pattern => (long)pattern.Count * pattern.MonetaryValue);
                long countTotal = patternList.Sum(pattern => (long)pattern.Count);

                // With no match, lp_ddc is the bare <ps></ps> and lp_comp holds an empty <cps>
                // with totals of 0.
                string lpDdc = patternList.Count == 0 ? "<ps></ps>" : Serialize(new PatternCollection { Patterns = patternList.ToArray() });
                string lpComp = "<crm><cps>" + string.Concat(templates.Select(template => "<t>" + template + "</t>"))
                    + "</cps><rlt>" + riskTotal + "</rlt><mvt>" + monetaryTotal + "</mvt><count>" + countTotal + "</count></crm>";
                // PCHK holds the last write time as UTC ticks and SIZE holds the length in bytes.
                string dateSize = "<PCHK>" + file.LastWriteTimeUtc.Ticks + "</PCHK><SIZE>" + file.Length + "</SIZE>";

                //The file as the requests name it: the logical path on a Windows server, its path on a unix or linux
                //server (its share's path and the rest of the path), else its share path.
                string[] parts = file.FullName.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                // Splitting on both separators and dropping empty entries rebuilds one form from
                // either slash style: //srv/docs/a.txt gives \\srv\docs\a.txt. This makes parts[0]
                // the server and parts[1] the share.
                string uncPath = @"\\" + string.Join(@"\", parts);
                string filePath = uncPath;
                // A null or empty Component counts as windows, and this test ignores case. The
                // unix and linux tests below are exact, so "Linux" falls through and keeps the
                // share path.
                if (string.IsNullOrEmpty(profile.Dataset.Component) || string.Compare(profile.Dataset.Component, "windows", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    filePath = DDC_Extented.PelneZa.GetLogicalPathFromSharePath(uncPath, profile.Dataset.Username, profile.Dataset.Password);
                }
                else if (profile.Dataset.Component == "unix" || profile.Dataset.Component == "linux")
                {
                    // First throws InvalidOperationException when the server lists no share of
                    // that name. The exception leaves ClassifySelected, and no result file is
                    // written. With share path /srv/docs/ and parts srv, docs, a, b.txt, the
                    // result is /srv/docs/a/b.txt.
                    string sharePath = GetNetShares.BuildNetShareEnumList(parts[0]).First(share => string.Equals(share.NetName, parts[1], StringComparison.OrdinalIgnoreCase)).Path;
                    filePath = sharePath.TrimEnd('/') + "/" + string.Join("/", parts.Skip(2));
                }

                if (profile.Dataset.Component == "linux")
                {
                    //On a linux server the file keeps them as extended attributes, written over SSH at its path there.
                    string password = profile.Dataset.Password;
                    try
                    {
                        // The stored password is first tried as hex ciphertext. If decryption
                        // fails in any way, the password is used as it stands.
                        password = global::PelneZa.Common.DecryptString(password);
                    }
                    catch (Exception Err) { }
                    // Each file gets its own SSH connection, opened before the three writes and
                    // closed after them.
                    SshClient objSshClient = m_LinuxExtAttribute.LinuxSSHConnection(parts[0], profile.Dataset.Username, password);
                    m_LinuxExtAttribute.SetAttribute(objSshClient, filePath, "lp_ddc", lpDdc);
                    m_LinuxExtAttribute.SetAttribute(objSshClient, filePath, "lp_comp", lpComp);
                    // This attribute is named DATE_SIZE in upper case, while the stream written
                    // below is date_size.
                    m_LinuxExtAttribute.SetAttribute(objSshClient, filePath, "DATE_SIZE", dateSize);
                    m_LinuxExtAttribute.LinuxSSHClose(objSshClient);
                }
                else
                {
                    // Streams go on the file at the path it was listed under, whatever the
                    // component, so a unix file is written through its share path.
                    m_PInvokeWin32Api.WriteAlternateStream(file.FullName, "lp_ddc", lpDdc);
                    m_PInvokeWin32Api.WriteAlternateStream(file.FullName, "lp_comp", lpComp);
                    m_PInvokeWin32Api.WriteAlternateStream(file.FullName, "date_size", dateSize);
                }
                // The columns are the chosen path, the matched pattern names joined by " ; ", the
                // risk, monetary and count totals, and the templates. InsertDataInSQL parses the
                // totals by position with long.Parse.
                results.Add(string.Join("\t", filePath, string.Join(" ; ", patternList.Select(pattern => pattern.Name)), riskTotal, monetaryTotal, countTotal, string.Join(" ; ", templates)));
            }

            // A fresh GUID keeps result files apart, even those of one profile: profile 7 gives
            // "7_" followed by 32 hex digits. The file is written as .part and renamed to
            // m_Extension only once complete, so a reader that looks for that extension never gets
            // a half-written file.
            string resultFile = Path.Combine(global::PelneZa.Common.GetCurrentPath, profileId + "_" + Guid.NewGuid().ToString("N"));
            File.WriteAllLines(resultFile + ".part", results);
            File.Move(resultFile + ".part", resultFile + m_Extension);
        }

        private static string Serialize(PatternCollection patternCollection)
        {
            XmlSerializerNamespaces objXmlSerializerNamespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding xsi
            // and xsd declarations to the root. Together with the omitted declaration, lp_ddc is
            // just <ps><p><n>…</n><c>…</c><rl>…</rl><mv>…</mv></p></ps>. A null Templates value
            // leaves out <pr>.
            objXmlSerializerNamespaces.Add(string.Empty, string.Empty);
            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    new XmlSerializer(typeof(PatternCollection)).Serialize(xmlWriter, patternCollection, objXmlSerializerNamespaces);
                }
                return stringWriter.ToString();
            }
        }
    }
}
