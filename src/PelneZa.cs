/*
 * Runs a hidden form whose background loops pick up request files from a working folder, parse
 * each as a reclassify or declassify request for file shares, Exch mailboxes or the SP, OD and
 * Dropbox sources, and hand it to a handler that records outcomes in a central SQL database.
 * Profiles are XML files in a Profiles folder, loaded into one shared list at start-up and kept
 * current by a file watcher; handlers take credentials, share folders and the connection string
 * from that list. One loop enqueues *.tmp paths, one dequeues and processes them, and one runs
 * queued SQL in batches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Reflection;
using XMLManager;
using PelneZa;
using DistributionServer;
using SharePointClassifier;
using OneDriveClassifier;
using DDCDropBox;
using System.Data.SQLite;
using SysazoDDCPro;
using System.Diagnostics;
using System.Threading;
using DDCExchangeMB;
using System.Management;
using System.Text.RegularExpressions;
using System.Globalization;
using Renci.SshNet;


namespace DDC_Extented
{
    /// <summary>
    /// Hosts the background workers and the profile watcher; InitializeComponent makes the form 10
    /// by 10 pixels, borderless, fully transparent, minimized and hidden from the taskbar, and the
    /// watcher delivers its events on the form's thread through SynchronizingObject.
    /// </summary>
    public class PelneZa : Form
    {
        #region DllImport

        /// <summary>
        /// Win32 logon import used by MakeTempConnection; a nonzero return means success and
        /// phToken then receives the token handle, while SetLastError keeps the failure code
        /// readable through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.DLL", EntryPoint = "LogonUser", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername,
                 string lpszDomain, string lpszPassword, int dwLogonType,
                 int dwLogonProvider, ref IntPtr phToken);

        #endregion

        /// <summary>
        /// Profile most recently picked by ClassifySelected or Declassify; GetCentralDbConnString
        /// uses it before falling back to the first loaded profile, so database writes follow
        /// whichever profile was set last, from whichever thread set it.
        /// </summary>
        private XMLManager.Profile m_ObjProfileExt;
        /// <summary>
        /// Impersonation context returned by the last successful logon in MakeTempConnection; each
        /// later success replaces it.
        /// </summary>
        public System.Security.Principal.WindowsImpersonationContext m_wic;
        /// <summary>
        /// Profiles shared by the loading thread, the watcher handlers and the worker threads; the
        /// Lazy builds the list on first access to Value. AddProfile locks the list while it checks
        /// for and adds a profile.
        /// </summary>
        private Lazy<List<XMLManager.Profile>> _profileInfo;
        /// <summary>
        /// Maps a profile file's full path to its ProfileID, so RemoveProfile can still find the
        /// profile after the file itself is gone; AddProfile is the only place that adds entries.
        /// </summary>
        private Dictionary<string, int> _profileIdVsFileDict;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Runs bgWorkerPushFiles_DoWork, the loop that dequeues request files and processes them.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgWorkerPushFiles;
        /// <summary>
        /// Runs bgWorkerCheckFile_DoWork, which scans the working folder and its DelFailed
        /// subfolder for *.tmp files.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgWorkerCheckFile;
        private System.ComponentModel.BackgroundWorker bgWorkerRefreshProfile;
        /// <summary>
        /// Runs bgWorkerSqlInterface_DoWork, which executes the SQL statements queued in
        /// _removedTagsList.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgWorkerSqlInterface;
        /// <summary>
        /// Watches *.xml files in the Profiles folder; created, changed and deleted events all go
        /// to ProfilesChanged.
        /// </summary>
        private System.IO.FileSystemWatcher _fsWatcherProfile;
        /// <summary>
        /// Directory of the executing assembly, set first in the constructor; the Exch handlers
        /// count profile files under it and pass it on to the Exch processing classes.
        /// </summary>
        string m_DllFolderPath = "";
        /// <summary>
        /// Shares listed by GetClusterSharePath for unix and linux servers; each call appends, and
        /// both Linux/Unix path mapping methods take the first entry whose path text is contained
        /// in their input.
        /// </summary>
        public List<UnixShareInfo> m_UnixShareInfo = new List<UnixShareInfo>();
        /// <summary>
        /// Opens SSH connections and reads or writes file attributes when the current component is
        /// linux.
        /// </summary>
        private LinuxExtAttribute m_ObjLinuxExtAttribute = new LinuxExtAttribute();
        /// <summary>
        /// Component of the profile in use, set by ClassifySelected and Declassify;
        /// GetClusterSharePath and the linux branches of Declassify read it, so it must be assigned
        /// before those calls.
        /// </summary>
        private string m_ComponentType = "";
        /// <summary>
        /// Server, account and decrypted password that Declassify stores just before an SSH
        /// connection is opened for a linux profile.
        /// </summary>
        private string m_LinuxIP = "";
        private string m_LinuxUserWithDomainName = "";
        private string m_LinuxPassword = "";
        private int m_LinuxPort = 22;
        private List<string> FailedFileInDeclassification = new List<string>();

        /// <summary>
        /// Creates the Profiles folder, builds components, queues and database helpers, starts
        /// profile loading on its own thread and starts three workers; the queues must exist before
        /// the workers start because their loops read them at once. Any exception is swallowed,
        /// which can leave the later steps undone.
        /// </summary>
        public PelneZa()
        {
            try
            {
                // Assembly folder; the Profiles folder here and the default log folder in
                // WriteErrorLog are both built under it.
                m_DllFolderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // TrimEnd keeps the separator single whether or not the folder path already ends
                // in a backslash.
                String strProfilePath = ((m_DllFolderPath.TrimEnd('\\')) + "\\Profiles");
                if (!Directory.Exists(strProfilePath))
                {
                    Directory.CreateDirectory(strProfilePath);
                }
                // Creates the workers and the watcher, which the assignments and RunWorkerAsync
                // calls below rely on.
                InitializeComponent();

                // Lazy wrappers defer creating each queue until its Value is first read; the
                // workers and Declassify share these same instances.
                this._filesWaitingQueue = new Lazy<WaitingQueue<string>>();
                this._DelfilesWaitingQueue = new Lazy<WaitingQueue<string>>();
                this._removedTagsList = new Lazy<WaitingQueue<string>>();

                this._pInvokeWin32Api = new Lazy<PInvokeWin32Api>();
                this._profileInfo = new Lazy<List<XMLManager.Profile>>();
                this._profileIdVsFileDict = new Dictionary<string, int>();

                // Loading runs on a separate thread so the constructor does not wait on disk;
                // workers may therefore handle requests before every profile is in the list, which
                // is why the Exch handlers reload when a lookup fails.
                Thread objAddAllProfiles = new Thread(this.AddAllProfiles);
                objAddAllProfiles.Start();
                // Watches the Profiles folder under Common.GetCurrentPath; GetFullPath normalises
                // the path, and the filter limits events to *.xml files.
                this._fsWatcherProfile.Path = Path.GetFullPath(global::PelneZa.Common.GetCurrentPath.TrimEnd('\\') + "\\Profiles\\");
                this._fsWatcherProfile.Filter = "*.xml";
                this.m_SPDBInsertion = new SPSQLInsertion();
                this.m_ODDBInsertion = new OneDriveSQLInsertion();
                this.m_DropboxInsertion = new DropBoxSQLInsertion();
                // This helper gets the "*.rdc" pattern, the same extension ClassifySelected sets
                // on DistributedClassification.
                this.m_InsertInSql = new InsertDataInSQL("*.rdc");
                new DDEngine.SQLInsertion("exchange"); 
                // Workers start only after every queue and helper above exists;
                // bgWorkerRefreshProfile is not started here.
                bgWorkerCheckFile.RunWorkerAsync();
                bgWorkerPushFiles.RunWorkerAsync();
                bgWorkerSqlInterface.RunWorkerAsync();
            }
            catch (Exception ex){ }
        }

        #region FSWatcher
        /// <summary>
        /// Dispatches watcher events by change type; events arrive on the form's thread because
        /// InitializeComponent sets the form as the watcher's SynchronizingObject, and any handler
        /// failure is logged to Profile .txt.
        /// </summary>
        private void ProfilesChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Created:
                        AddProfile(e.FullPath);
                        break;
                    case WatcherChangeTypes.Changed:
                        UpdateProfile(e.FullPath);
                        break;
                    // A delete goes to RemoveProfile, which waits and then checks whether the file
                    // exists again before removing anything.
                    case WatcherChangeTypes.Deleted:
                        RemoveProfile(e.FullPath);
                        break;
                }
            }
            catch (Exception err)
            {
                WriteErrorLog("Profile ", "Error in ProfilesChanged : " + err.Message);
            }
        }

        /// <summary>
        /// Re-reads a profile file and swaps the list entry that has the same ProfileID for the new
        /// object; a profile not yet in the list is not added here, and the path dictionary is left
        /// as it is.
        /// </summary>
        void UpdateProfile(string profileFullPath)
        {
            try
            {
                //Lets find the profile which was updated.
                XMLManager.Profile profileOutDated = (XMLManager.Profile) XMLManager.XMLParser.ParseXML(profileFullPath, typeof (XMLManager.Profile) );

                // ParseXML may yield null, and then nothing changes.
                if (profileOutDated != null)
                {
                    XMLManager.Profile outdatedProfile =
                        this._profileInfo.Value.Find(prof => prof.ProfileID == profileOutDated.ProfileID);
                    if (outdatedProfile != null)
                    {
                        // Removing and re-adding moves the profile to the end of the list; lookups
                        // use Find by ID, so the order does not change which entry is found.
                        this._profileInfo.Value.Remove(outdatedProfile);
                        this._profileInfo.Value.Add(profileOutDated);
                    }
                }
            }
            catch (Exception err)
            {
                WriteErrorLog("Profile ", "Error in UpdateProfile : " + err.Message);
            }
        }

        /// <summary>
        /// Handles a delete event after a five-second wait: if the file exists again it is added or
        /// updated according to CheckRuleFileUpdate, otherwise the profile recorded for that path
        /// is dropped from both the list and the dictionary.
        /// </summary>
        void RemoveProfile(string profileFullPath)
        {
            try
            {
                // Events come on the form's thread, so this wait holds that thread for five
                // seconds per delete event.
                System.Threading.Thread.Sleep(5000);
                if (File.Exists(profileFullPath))
                {
                    // CheckRuleFileUpdate may run twice: 1 re-adds the profile (AddProfile ignores
                    // an ID already loaded), 2 replaces it, 0 does nothing.
                    if (CheckRuleFileUpdate(profileFullPath) == 1)
                    {
                        AddProfile(profileFullPath);
                    }
                    else if ((CheckRuleFileUpdate(profileFullPath) == 2))
                    {
                        UpdateProfile(profileFullPath);
                    }
                }
                else
                {
                    //Since profile is already deleted we canot find it in XML, so find it by its file path.
                    if (this._profileIdVsFileDict.ContainsKey(profileFullPath))
                    {
                        // Lookup uses the exact path string AddProfile recorded for the file.
                        int profileId = this._profileIdVsFileDict[profileFullPath];
                        XMLManager.Profile deletedProfile = this._profileInfo.Value.Find(prof => prof.ProfileID == profileId);

                        if (deletedProfile != null)
                        {
                            // The list entry and the path mapping are removed only when the
                            // profile is still in the list; otherwise the dictionary entry stays.
                            this._profileInfo.Value.Remove(deletedProfile);
                            this._profileIdVsFileDict.Remove(profileFullPath);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                WriteErrorLog("Profile ", "Error in RemoveProfile : " + err.Message);
            }
        }

        /// <summary>
        /// Parses a profile file, decrypts its dataset password and adds it to the shared list
        /// unless a profile with the same ProfileID is already loaded, recording the file path
        /// against the ID. A second file carrying an ID already loaded is ignored and its path is
        /// not recorded.
        /// </summary>
        void AddProfile(string profileFullPath)
        {
            try
            {
                XMLManager.Profile profileAdded = (XMLManager.Profile)XMLManager.XMLParser.ParseXML(profileFullPath, typeof(XMLManager.Profile));

                try
                {
                    // The stored password is replaced by its decrypted form; a null parse result
                    // throws here and lands in the outer catch.
                    profileAdded.Dataset.Password = global::PelneZa.Common.DecryptString(profileAdded.Dataset.Password);
                }
                catch (Exception err)
                {
                    // This branch assigns the value to itself, so any decryption failure leaves
                    // the password exactly as read from the file.
                    if(err.Message.Contains("Could not find any recognizable digits."))
                        profileAdded.Dataset.Password = profileAdded.Dataset.Password;
                }

                if (profileAdded != null)
                {
                    // The lock keeps the find-then-add pair whole with respect to other AddProfile
                    // calls, such as the start-up thread running alongside a watcher event.
                    lock (this._profileInfo.Value)
                    {
                        XMLManager.Profile newProfile =
                            this._profileInfo.Value.Find(profile => profile.ProfileID == profileAdded.ProfileID);

                        if (newProfile == null)
                        {
                            this._profileInfo.Value.Add(profileAdded);
                            // Dictionary.Add throws when the path is already a key; the outer
                            // catch logs it after the profile has already been added to the list.
                            this._profileIdVsFileDict.Add(profileFullPath, profileAdded.ProfileID);
                        }
                    }
                }
            }
            catch (Exception err)
            {
                WriteErrorLog("Profile ", "Error in AddProfile : " + err.Message);
            }
        }

        /// <summary>
        /// Returns 1 when the file was last written within 60 seconds of its creation, 2 when it
        /// was written later and the current time differs from the last write time, and 0 if
        /// reading the timestamps throws. Example: created at 10:00:00 and written at 10:00:30
        /// gives 30 seconds, so 1; written at 10:05:00 gives 300 seconds, so 2.
        /// </summary>
        public int CheckRuleFileUpdate(string str_FilePath)
        {
            int retValue = 0;
            try
            {
                FileInfo c = new FileInfo(str_FilePath);
                if ((c.LastWriteTime - c.CreationTime).TotalSeconds < 60)
                {
                    return 1;
                }
                else if (DateTime.Now != c.LastWriteTime)
                {
                    retValue = 2;
                }
            }
            catch (Exception err)
            {
                WriteErrorLog("Profile ", "Error in CheckRuleFileUpdate : " + err.Message);
            }
            return retValue;
        }

        /// <summary>
        /// Adds every *.xml file in the Profiles folder through AddProfile; since AddProfile skips
        /// IDs already loaded, running it again only adds profiles not yet in the list. Errors such
        /// as an absent folder are swallowed.
        /// </summary>
        void AddAllProfiles()
        {
            try
            {
                foreach (var profXml in Directory.EnumerateFiles(Path.GetFullPath((global::PelneZa.Common.GetCurrentPath.TrimEnd('\\')) + "\\Profiles\\"), "*.xml"))
                {
                    AddProfile(profXml);
                }
            }
            catch (Exception err) { }
        }
        #endregion

        #region private properties
        InsertDataInSQL m_InsertInSql { get; set; }

        SPSQLInsertion m_SPDBInsertion { get; set; }
        OneDriveSQLInsertion m_ODDBInsertion { get; set; }
        DropBoxSQLInsertion m_DropboxInsertion { get; set; }

        /// <summary>
        /// Paths of *.tmp request files in the working folder, filled by bgWorkerCheckFile and
        /// drained by bgWorkerPushFiles; Enqueue and Dequeue take a lock on the queue object, while
        /// Count and Contains are read without one.
        /// </summary>
        private Lazy<WaitingQueue<string>> _filesWaitingQueue { get; set; }

        /// <summary>
        /// Paths of *.tmp files found in the DelFailed subfolder; bgWorkerPushFiles uses them to
        /// delete matching rows from the error tables.
        /// </summary>
        private Lazy<WaitingQueue<string>> _DelfilesWaitingQueue { get; set; }

        /// <summary>
        /// SQL statements against RiskAnalysis built by Declassify; bgWorkerSqlInterface executes
        /// them in batches, and Declassify skips a statement whose exact text is already queued.
        /// </summary>
        private Lazy<WaitingQueue<string>> _removedTagsList { get; set; }
        private Lazy<WaitingQueue<string>> _ExchremovedTagsList { get; set; }

        /// <summary>
        /// Instance used for writing named alternate streams; reads go through the static
        /// PInvokeWin32Api.ReadAlternateStream.
        /// </summary>
        private Lazy<PInvokeWin32Api> _pInvokeWin32Api { get; set; }


        private DateTime _dtLastProfileRefreshed { get; set; }
        #endregion
        #region Background Threads

        /// <summary>
        /// Endless loop: drain the request queue, then the DelFailed queue, then sleep five
        /// seconds. Each request file's first line, read as UTF-16, picks the request type by its
        /// root element prefix; the file is deserialized, given to the matching handler and deleted
        /// whether or not handling worked. An exception that leaves the per-file code ends DoWork,
        /// and the completion handler then starts the worker again.
        /// </summary>
        private void bgWorkerPushFiles_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                while (true)
                {
                    // Only this worker dequeues, so a nonzero Count means Dequeue below has an
                    // item even though Count is read without the lock.
                    while (_filesWaitingQueue.Value.Count() > 0)
                    {
                        string s_SubmittedFilePath = string.Empty;

                        lock (_filesWaitingQueue.Value)
                        {
                            s_SubmittedFilePath = _filesWaitingQueue.Value.Dequeue();
                        }

                        // bgWorkerCheckFile can enqueue a path again while it is still being
                        // handled; once the first pass deletes the file, this check skips the
                        // repeat.
                        if (File.Exists(s_SubmittedFilePath))
                        {
                            // Only the first line is read to choose the branch; File.ReadLines
                            // decodes it as UTF-16 (Encoding.Unicode), and an empty file makes
                            // First throw into the outer catch.
                            string _firstLine = File.ReadLines(s_SubmittedFilePath, Encoding.Unicode).First();
                            // Prefixes are tested in order and none of them is a prefix of
                            // another, so at most one branch runs; a file matching none is simply
                            // deleted below.
                            if (_firstLine.StartsWith("<Reclassify"))
                            {
                                // WriteErrorLog uses its first argument as the file name, so this
                                // goes to ReClassification.txt in the Logs folder.
                                WriteErrorLog("ReClassification", "Start Reclassify : ", "", true);
                                ReclassifyRequestCollection objReclassifySelected = null;

                                // First attempt deserializes the file exactly as it is on disk.
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(ReclassifyRequestCollection));
                                        objReclassifySelected =
                                            (ReclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);

                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch
                                {
                                    // Retry after the file failed to parse: the whole text is read
                                    // as UTF-16 and every ampersand, apostrophe and double quote
                                    // becomes an entity, so a raw value such as R&D becomes
                                    // R&amp;D. Because quotes in the markup are replaced too, this
                                    // retry only parses text whose markup needs no quotes; if it
                                    // also fails the request stays null.
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(ReclassifyRequestCollection));
                                            objReclassifySelected =
                                                (ReclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }

                                // With both parses failed nothing is classified, but the file is
                                // still deleted below.
                                if (objReclassifySelected != null)
                                {
                                    ClassifySelected(objReclassifySelected);
                                }
                            }
                            else if (_firstLine.StartsWith("<Declassify"))
                            {
                                // Declassify receives the result even when parsing failed; it does
                                // nothing for null.
                                DeclassifyRequestCollection objDeclassifySelected = null;
                                WriteErrorLog("DeClassification", "Start Declassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(DeclassifyRequestCollection));
                                        objDeclassifySelected =
                                            (DeclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(DeclassifyRequestCollection));
                                            objDeclassifySelected =
                                                (DeclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                Declassify(objDeclassifySelected);
                            }
                            else if (_firstLine.StartsWith("<ExchDeclassify"))
                            {
                                // Exch declassify requests go to ExchDeclassify, which also does
                                // nothing for null.
                                ExchDeclassifyRequestCollection objDeclassifySelected = null;
                                WriteErrorLog("ExchDeClassification", "Start Declassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof (ExchDeclassifyRequestCollection));
                                        objDeclassifySelected =
                                            (ExchDeclassifyRequestCollection) xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch (Exception Error)
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof (ExchDeclassifyRequestCollection));
                                            objDeclassifySelected =
                                                (ExchDeclassifyRequestCollection) xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                ExchDeclassify(objDeclassifySelected);
                            }
                            else if (_firstLine.StartsWith("<ExchReclassify"))
                            {
                                // Exch reclassify requests go to ExchREclassify, which does
                                // nothing for null.
                                ExchReclassifyRequestCollection objReclassifySelected = null;
                                WriteErrorLog("ExchReClassification", "Start ExchReclassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof (ExchReclassifyRequestCollection));
                                        objReclassifySelected =
                                            (ExchReclassifyRequestCollection) xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch (Exception Error)
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof (ExchReclassifyRequestCollection));
                                            objReclassifySelected =
                                                (ExchReclassifyRequestCollection) xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                ExchREclassify(objReclassifySelected);
                            }
                            else if (_firstLine.StartsWith("<SPReclassify"))
                            {
                                WriteErrorLog("Sharepoint", "Start Reclassify : ", "", true);
                                // Reclassify requests of the SP type reach SPClassifySelected only
                                // when parsing succeeded.
                                SPReclassifyRequestCollection objReclassifySelected = null;
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(SPReclassifyRequestCollection));
                                        objReclassifySelected =
                                            (SPReclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch (Exception Err)
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(SPReclassifyRequestCollection));
                                            objReclassifySelected =
                                                (SPReclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch (Exception Err1) { }
                                }

                                if (objReclassifySelected != null)
                                {
                                    SPClassifySelected(objReclassifySelected);
                                }
                            }
                            else if (_firstLine.StartsWith("<SPDeclassify"))
                            {
                                // SP declassify requests go to SPDeclassify, which does nothing
                                // for null.
                                SPDeclassifyRequestCollection objSPDeclassifySelected = null;
                                WriteErrorLog("Sharepoint", "Start Declassify : ", "",false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(SPDeclassifyRequestCollection));
                                        objSPDeclassifySelected =
                                            (SPDeclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch (Exception Err1)
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(SPDeclassifyRequestCollection));
                                            objSPDeclassifySelected =
                                                (SPDeclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                SPDeclassify(objSPDeclassifySelected);
                            }
                            else if (_firstLine.StartsWith("<ODReclassify"))
                            {
                                WriteErrorLog("OneDrive", "Start Reclassify : ", "", true);
                                // OD reclassify requests reach ODClassifySelected only when
                                // parsing succeeded.
                                ODReclassifyRequestCollection objReclassifySelected = null;
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(ODReclassifyRequestCollection));
                                        objReclassifySelected =
                                            (ODReclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch (Exception Err)
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(ODReclassifyRequestCollection));
                                            objReclassifySelected =
                                                (ODReclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch (Exception Err1) { }
                                }

                                if (objReclassifySelected != null)
                                {
                                    ODClassifySelected(objReclassifySelected);
                                }
                            }
                            else if (_firstLine.StartsWith("<ODDeclassify"))
                            {
                                // OD declassify requests go to ODDeclassify, which does nothing
                                // for null.
                                ODDeclassifyRequestCollection objODDeclassifySelected = null;
                                WriteErrorLog("OneDrive", "Start Declassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(ODDeclassifyRequestCollection));
                                        objODDeclassifySelected =
                                            (ODDeclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch (Exception Err1)
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(ODDeclassifyRequestCollection));
                                            objODDeclassifySelected =
                                                (ODDeclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                ODDeclassify(objODDeclassifySelected);
                            }
                            else if (_firstLine.StartsWith("<DropboxReclassify"))
                            {
                                WriteErrorLog("Dropbox", "Start Reclassify : ", "", true);
                                // Dropbox reclassify requests reach DropboxClassifySelected only
                                // when parsing succeeded.
                                DropboxReclassifyRequestCollection objDPReclassifySelected = null;
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(DropboxReclassifyRequestCollection));
                                        objDPReclassifySelected =
                                            (DropboxReclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch (Exception Err)
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(DropboxReclassifyRequestCollection));
                                            objDPReclassifySelected =
                                                (DropboxReclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch (Exception Err1) { }
                                }
                                if (objDPReclassifySelected != null)
                                {
                                    DropboxClassifySelected(objDPReclassifySelected);
                                }
                            }
                            else if (_firstLine.StartsWith("<DropboxDeclassify"))
                            {
                                // Dropbox declassify requests go to DropboxDeclassify, which does
                                // nothing for null.
                                DropboxDeclassifyRequestCollection objDPDeclassifySelected = null;
                                WriteErrorLog("Dropbox", "Start Declassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(DropboxDeclassifyRequestCollection));
                                        objDPDeclassifySelected =
                                            (DropboxDeclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch (Exception Err1)
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(DropboxDeclassifyRequestCollection));
                                            objDPDeclassifySelected =
                                                (DropboxDeclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                DropboxDeclassify(objDPDeclassifySelected);
                            }

                            // The request file is removed after its handler returns, successful or
                            // not; failures live on as rows written by the handlers, not as files
                            // left behind.
                            if (File.Exists(s_SubmittedFilePath))
                            {
                                WriteErrorLog("Delete", "File Name : " + s_SubmittedFilePath, "", false);
                                File.Delete(s_SubmittedFilePath);
                            }
                        }
                    }

                    // Second queue: DelFailed files carry reclassify-shaped lists whose entries
                    // name error rows to delete; only the plain, SP, OD and Dropbox reclassify
                    // forms are recognised here.
                    while (_DelfilesWaitingQueue.Value.Count() > 0)
                    {
                        string s_SubmittedFilePath = string.Empty;

                        lock (_DelfilesWaitingQueue.Value)
                        {
                            s_SubmittedFilePath = _DelfilesWaitingQueue.Value.Dequeue();
                        }

                        if (File.Exists(s_SubmittedFilePath))
                        {
                            string _firstLine = File.ReadLines(s_SubmittedFilePath, Encoding.Unicode).First();

                            if (_firstLine.StartsWith("<Reclassify"))
                            {
                                ReclassifyRequestCollection objReclassifySelected = null;
                                WriteErrorLog("DeClassification", "Start Declassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(ReclassifyRequestCollection));
                                        objReclassifySelected =
                                            (ReclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);

                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(ReclassifyRequestCollection));
                                            objReclassifySelected =
                                                (ReclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                if (objReclassifySelected != null)
                                {
                                    // Deletes the tblErrorInfo rows named in the request.
                                    DeleteSelectedFailedFile(objReclassifySelected);
                                }
                            }
                            else if (_firstLine.StartsWith("<SPReclassify"))
                            {
                                SPReclassifyRequestCollection objSPReclassifySelected = null;
                                WriteErrorLog("ReClassification", "Start Reclassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(SPReclassifyRequestCollection));
                                        objSPReclassifySelected =
                                            (SPReclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(SPReclassifyRequestCollection));
                                            objSPReclassifySelected =
                                                (SPReclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                if (objSPReclassifySelected != null)
                                {
                                    // Deletes the rows named in the request from tblSPErrorInfo.
                                    DeleteSelectedSPFailedFile(objSPReclassifySelected);
                                }
                            }
                            else if (_firstLine.StartsWith("<ODReclassify"))
                            {
                                ODReclassifyRequestCollection objODReclassifySelected = null;
                                WriteErrorLog("ReClassification", "Start Reclassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(ODReclassifyRequestCollection));
                                        objODReclassifySelected =
                                            (ODReclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(ODReclassifyRequestCollection));
                                            objODReclassifySelected =
                                                (ODReclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                if (objODReclassifySelected != null)
                                {
                                    // Deletes the rows named in the request from tblODErrorInfo.
                                    DeleteSelectedODFailedFile(objODReclassifySelected);
                                }
                            }
                            else if (_firstLine.StartsWith("<DropboxReclassify"))
                            {
                                DropboxReclassifyRequestCollection objDPReclassifySelected = null;
                                WriteErrorLog("ReClassification", "Start Reclassify : ", "", false);
                                try
                                {
                                    using (FileStream objFileStream = new FileStream(s_SubmittedFilePath, FileMode.Open))
                                    {
                                        XmlSerializer xmlSerializer =
                                            new XmlSerializer(typeof(DropboxReclassifyRequestCollection));
                                        objDPReclassifySelected =
                                            (DropboxReclassifyRequestCollection)xmlSerializer.Deserialize(objFileStream);
                                        objFileStream.Close();
                                        objFileStream.Dispose();
                                    }
                                }
                                catch
                                {
                                    try
                                    {
                                        using (
                                            TextReader objTextReader = new StringReader(
                                                File.ReadAllText(s_SubmittedFilePath, Encoding.Unicode)
                                                    .Replace("&", "&amp;")
                                                    .Replace("'", "&#39;")
                                                    .Replace("\"", "&#34;")))
                                        {
                                            XmlSerializer xmlSerializer =
                                                new XmlSerializer(typeof(DropboxReclassifyRequestCollection));
                                            objDPReclassifySelected =
                                                (DropboxReclassifyRequestCollection)xmlSerializer.Deserialize(objTextReader);
                                        }
                                    }
                                    catch { }
                                }
                                if (objDPReclassifySelected != null)
                                {
                                    // Deletes the rows named in the request from
                                    // tblDropboxErrorInfo.
                                    DeleteSelectedDropboxFailedFile(objDPReclassifySelected);
                                }
                            }

                            // Processed DelFailed files are deleted in the same way as request
                            // files.
                            if (File.Exists(s_SubmittedFilePath))
                            {
                                WriteErrorLog("Delete", "File Name : " + s_SubmittedFilePath, "", false);
                                File.Delete(s_SubmittedFilePath);
                            }
                        }
                    }
                    // Five-second pause between passes over both queues.
                    System.Threading.Thread.Sleep(5000);
                }
            }
            catch (Exception Err)
            {
                WriteErrorLog("bgWorkerPushFiles_DoWork ", "Error : " + Err.Message, "",false);
            }
        }

        /// <summary>
        /// Turns a UNC path such as \\srv\Docs\A\b.txt into the server-local path by asking WMI on
        /// srv for the Win32_Share named Docs and appending the remaining parts: with share path
        /// D:\Data the result is D:\Data\A\b.txt. Returns null when the server and share parts are
        /// not both present; when no share matches, the remaining parts are joined onto an empty
        /// string, giving \A\b.txt.
        /// </summary>
        public static string GetLogicalPathFromSharePath(string UNCPath, string DomainNameWithUserName, string Password, bool bIsFirst = false,bool bIsLocal = false)
        {
            string LogicalPath = String.Empty;
            try
            {

                try
                {
                    // Decryption failure is ignored, so a password that is not encrypted is used
                    // as given; the retry calls below pass the already decrypted value, which goes
                    // through the same attempt again.
                    Password = global::PelneZa.Common.DecryptString(Password);
                }
                catch (Exception Err) { }

                if (!bIsLocal)
                {
                    // Every double backslash is removed, not only the leading one, before
                    // splitting; empty parts are dropped.
                    UNCPath = UNCPath.Replace(@"\\", "");
                    string[] arrSharePath = UNCPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (arrSharePath.Length < 2)
                    {
                        return null;
                    }
                    ConnectionOptions objConnectionOptions = new ConnectionOptions();
                    objConnectionOptions.Username = DomainNameWithUserName;
                    objConnectionOptions.Password = Password;
                    ManagementScope objManagementScope = new ManagementScope("\\\\" + arrSharePath[0] + "\\root\\cimv2", objConnectionOptions);
                    // An apostrophe in the share name is escaped as \' inside the WQL string
                    // literal.
                    SelectQuery objSelectQuery = new SelectQuery("Select * From Win32_Share Where Name = '" + arrSharePath[1].Replace("'", "\\'") + "'");
                    ManagementObjectSearcher objManagementObjectSearcher = new ManagementObjectSearcher(objManagementScope, objSelectQuery);
                    foreach (ManagementObject taggedQueryResult in objManagementObjectSearcher.Get())
                    {
                        // If several shares were returned the last one wins.
                        LogicalPath = taggedQueryResult["path"].ToString();
                    }
                    if (arrSharePath.Length > 2)
                    {
                        for (int i = 2; i < (arrSharePath.Length); i++)
                        {
                            // Avoids a doubled separator when the share path is a drive root: D:\
                            // plus A gives D:\A, while D:\Data plus A gives D:\Data\A.
                            LogicalPath = (LogicalPath.EndsWith("\\")) ? (LogicalPath + arrSharePath[i]) : (LogicalPath + "\\" + arrSharePath[i]);
                        }
                    }
                }
                else
                {
                    UNCPath = UNCPath.Replace(@"\\", "");
                    string[] arrSharePath = UNCPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (arrSharePath.Length < 2)
                    {
                        return null;
                    }
                    // Local branch connects to WMI without credentials.
                    ManagementScope objManagementScope = new ManagementScope("\\\\" + arrSharePath[0] + "\\root\\cimv2");
                    SelectQuery objSelectQuery = new SelectQuery("Select * From Win32_Share Where Name = '" + arrSharePath[1].Replace("'", "\\'") + "'");
                    ManagementObjectSearcher objManagementObjectSearcher = new ManagementObjectSearcher(objManagementScope, objSelectQuery);
                    foreach (ManagementObject taggedQueryResult in objManagementObjectSearcher.Get())
                    {
                        LogicalPath = taggedQueryResult["path"].ToString();
                    }
                    if (arrSharePath.Length > 2)
                    {
                        for (int i = 2; i < (arrSharePath.Length); i++)
                        {
                            LogicalPath = (LogicalPath.EndsWith("\\")) ? (LogicalPath + arrSharePath[i]) : (LogicalPath + "\\" + arrSharePath[i]);
                        }
                    }
                }

                return LogicalPath;
            }
            catch (Exception err)
            {             
                // One retry at most, because each retry passes bIsFirst true: if WMI refused
                // credentials for a local connection, retry as local without them; otherwise retry
                // with only the user part after the last backslash. A failed retry returns null.
                if (!bIsFirst)
                {
                    if (err.Message.Contains("User credentials cannot be used for local connections"))
                    {
                        bIsLocal = true;
                        return GetLogicalPathFromSharePath(UNCPath, "", "", true,bIsLocal);
                    }

                    string strUserDomainName = DomainNameWithUserName.Split('\\').Last();
                    return GetLogicalPathFromSharePath(UNCPath, strUserDomainName, Password, true);
                }
                return null;
            }
        }

        /// <summary>
        /// Reclassifies file-server entries: groups them by profile ID, then file server, then file
        /// path, maps each path to a UNC path inside one of the profile's shares and passes the
        /// collected files to DistributedClassification once per profile and server. Every entry
        /// that cannot be handled becomes a tblErrorInfo row with type RC. Returns true when the
        /// profile list exists, false after logging every entry as unmatched.
        /// </summary>
        private bool ClassifySelected(ReclassifyRequestCollection objReclassifySelected)
        {
            DistributedClassification objDistributedClassification = new DistributedClassification();

            // Classification of the selected files uses the .rdc extension, matching the pattern
            // given to InsertDataInSQL in the constructor.
            objDistributedClassification.m_Extension = ".rdc";

            IEnumerable<IGrouping<string, ClassificationRequest>> profiles = from prof in objReclassifySelected.ClassificationDetails.ToList()
                                                                             group prof by prof.ProfileId;
            if (_profileInfo != null)
            {
                foreach (var profile in profiles)
                {
                    // Int32.Parse throws on a non-numeric ID and nothing here catches it, so the
                    // exception ends the worker pass. It also means profile.Key is a number when
                    // placed unquoted into the INSERT statements below.
                    int nProfileId = Int32.Parse(profile.Key);

                    foreach (var fileServerName in profile.ToList().GroupBy(x => x.FileServer))
                    {
                        string strFileServer = fileServerName.Key;
                        // Collects files for this profile and server; duplicates by full name are
                        // dropped before the single ClassifySelected call.
                        List<FileInfo> listFileInfo = new List<FileInfo>();
                        var classificationGroups = from files in fileServerName
                                                   group files by files.FilePath;
                        XMLManager.Profile objProfileExtended = this._profileInfo.Value.Find(prof => prof.ProfileID == nProfileId);

                        // No loaded profile has this ID: one error row is written, for the first
                        // path of the server group only.
                        if (objProfileExtended == null)
                        {
                            string FIlePath = classificationGroups.FirstOrDefault().Key;

                            System.DateTime today = System.DateTime.Now;
                            // Timestamp text in yyyy-MM-dd HH:mm:ss form, built part by part from
                            // the current local time.
                            string strSQLDateTime = today.ToString("yyyy") + "-" + today.ToString("MM") + "-" + today.ToString("dd") + " " + today.ToString("HH") + ":" + today.ToString("mm") + ":" + today.ToString("ss");
                            string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(FIlePath), "Could not reclassify file. No matching profile found.", strSQLDateTime, "",
                                                            EscapeSqlValue(fileServerName.ToList().FirstOrDefault().FileServer), profile.Key, Environment.NewLine);

                            ExecuteCommand(query);
                        }
                        else
                        {
                            foreach (var classificationGroup in classificationGroups)
                            {
                                bool bMatchingProfile = false;
                                bool bProfileContainsFolder = false;
                                // Every entry in a path group shares the path, so the first stands
                                // for the group in the checks below.
                                ClassificationRequest objClassificationDet = classificationGroup.FirstOrDefault();

                                // A profile matches when any share folder names the request's
                                // server, compared case-insensitively, either directly or after
                                // GetIPorHost converts the request's server between IP and host
                                // name.
                                foreach (XMLManager.Sharefolder objDataSetSharefolder in objProfileExtended.Dataset.Sharefolders)
                                {
                                    if (string.Compare(objDataSetSharefolder.Server, objClassificationDet.FileServer,
                                        StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        bMatchingProfile = true;
                                        break;
                                    }
                                    else
                                    {
                                        if (!bMatchingProfile)
                                        {
                                            //This looks for cases when sharefoldes are having ip as server names.
                                            //If the sharfolder entry is ip, it will not match to hostname in 
                                            //FileServer element of Reclassificaiton XML.

                                            //So as last option we shall try to covert sharefolder.Server ip to 
                                            //hostname and check if it matches wth FileServer from XML.
                                            string strServerName = GetIPorHost(objClassificationDet.FileServer);
                                            if (string.Compare(objDataSetSharefolder.Server, strServerName,
                                                StringComparison.OrdinalIgnoreCase) == 0)
                                            {
                                                bMatchingProfile = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                                List<FSAShareInfo> objFSAShareInfoList = new List<FSAShareInfo>();
                                // Builds one FSAShareInfo per share folder, recomputed for every
                                // path group; a windows share whose logical path cannot be
                                // resolved is skipped, so the list can end up shorter than the
                                // share folders or empty.
                                for (int i = 0; (i < objProfileExtended.Dataset.Sharefolders.Count()); ++i)
                                {
                                    FSAShareInfo objFSAShareInfo = new FSAShareInfo();
                                    objFSAShareInfo.DomainNameWithUserName = objProfileExtended.Dataset.Username;
                                    objFSAShareInfo.Password = objProfileExtended.Dataset.Password;
                                    string ComponentType = objProfileExtended.Dataset.Component;
                                    // GetClusterSharePath reads m_ComponentType, so it is set
                                    // before that call.
                                    m_ComponentType = objProfileExtended.Dataset.Component;
                                    if ((ComponentType == "unix") || (ComponentType == "linux"))
                                    {
                                        // For unix and linux the agent logs on to the first share
                                        // folder's server, then lists the shares of this folder's
                                        // server into m_UnixShareInfo, which
                                        // GetLogicalPathFromSharePathInLinuxAndUnix searches
                                        // below.
                                        MakeTempConnection(objProfileExtended.Dataset.Sharefolders[0].Server, objProfileExtended.Dataset.Username, objProfileExtended.Dataset.Password);
                                        GetClusterSharePath(objProfileExtended.Dataset.Sharefolders[i].Server);
                                    }

                                    // A folder path starting with \\ is already a UNC path;
                                    // otherwise it is a share name to combine with the server.
                                    if (objProfileExtended.Dataset.Sharefolders[i].FolderPath.StartsWith(@"\\"))
                                    {
                                        if (string.IsNullOrEmpty(objProfileExtended.Dataset.Component) || string.Compare(objProfileExtended.Dataset.Component, "windows", StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            // WMI resolves the share's local path on the server;
                                            // an empty or null result skips this share.
                                            string strLogicalPath = GetLogicalPathFromSharePath(objProfileExtended.Dataset.Sharefolders[i].FolderPath, objProfileExtended.Dataset.Username, objProfileExtended.Dataset.Password);
                                            if (string.IsNullOrEmpty(strLogicalPath))
                                                continue;
                                            objFSAShareInfo.LogicalPath = strLogicalPath;
                                        }
                                        else if ((ComponentType == "unix") || (ComponentType == "linux"))
                                        {
                                            objFSAShareInfo.LogicalPath = GetLogicalPathFromSharePathInLinuxAndUnix(objProfileExtended.Dataset.Sharefolders[i].FolderPath);
                                            objFSAShareInfo.SharePath = objProfileExtended.Dataset.Sharefolders[i].FolderPath;
                                        }
                                        else
                                        {
                                            // Other components get no logical path, so only the
                                            // share path is kept.
                                            objFSAShareInfo.LogicalPath = string.Empty;
                                        }
                                        objFSAShareInfo.SharePath = objProfileExtended.Dataset.Sharefolders[i].FolderPath;
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(objProfileExtended.Dataset.Component) || string.Compare(objProfileExtended.Dataset.Component, "windows", StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            string strLogicalPath = GetLogicalPathFromSharePath(@"\\" + objProfileExtended.Dataset.Sharefolders[i].Server + @"\" + objProfileExtended.Dataset.Sharefolders[i].FolderPath, objProfileExtended.Dataset.Username, objProfileExtended.Dataset.Password);
                                            if (string.IsNullOrEmpty(strLogicalPath))
                                                continue;
                                            objFSAShareInfo.LogicalPath = strLogicalPath;
                                        }
                                        else if ((ComponentType == "unix") || (ComponentType == "linux"))
                                        {
                                            objFSAShareInfo.LogicalPath = GetLogicalPathFromSharePathInLinuxAndUnix(objProfileExtended.Dataset.Sharefolders[i].FolderPath);
                                            objFSAShareInfo.SharePath = objProfileExtended.Dataset.Sharefolders[i].FolderPath;
                                        }
                                        else
                                        {
                                            objFSAShareInfo.LogicalPath = string.Empty;
                                        }
                                        // A relative folder becomes \\server\folder: server srv
                                        // and folder docs give \\srv\docs.
                                        objFSAShareInfo.SharePath = @"\\" + objProfileExtended.Dataset.Sharefolders[i].Server + @"\" + objProfileExtended.Dataset.Sharefolders[i].FolderPath;
                                    }
                                    // The share folder's Server value fills both ServerIP and
                                    // ServerName, whichever form it holds.
                                    objFSAShareInfo.ServerIP = objProfileExtended.Dataset.Sharefolders[i].Server;
                                    objFSAShareInfo.ServerName = objProfileExtended.Dataset.Sharefolders[i].Server;

                                    objFSAShareInfoList.Add(objFSAShareInfo);
                                }

                                // No share could be resolved, so the path cannot be mapped and an
                                // error row is written instead.
                                if (objFSAShareInfoList.Count == 0)
                                {
                                    DateTime CurrentDateTime = DateTime.Now;
                                    string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                    string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not reclassify file. Could not resolve network path.", strSQLDateTime, "",
                                                            EscapeSqlValue(classificationGroup.FirstOrDefault().FileServer), profile.Key, Environment.NewLine);

                                    ExecuteCommand(query);
                                }
                                else
                                {
                                    string ReclassifyFilePath;

                                    // Unreachable server: one error row for the path group, then
                                    // the next group; the server pinged is the group key from the
                                    // request.
                                    if (!PingIP(strFileServer))
                                    {
                                        DateTime CurrentDateTime = DateTime.Now;
                                        string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                        string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(objClassificationDet.FilePath), "Could not reclassify file. Could not resolve network path.", strSQLDateTime, "",
                                                            EscapeSqlValue(objClassificationDet.FileServer), profile.Key, Environment.NewLine);

                                        ExecuteCommand(query);
                                        continue;
                                    }

                                    ReclassifyFilePath = string.Empty;
                                    // Only these components map the request's local path to a UNC
                                    // path; any other uses the path as given.
                                    if (string.IsNullOrEmpty(objProfileExtended.Dataset.Component) || objProfileExtended.Dataset.Component == "windows" || objProfileExtended.Dataset.Component == "linux" || objProfileExtended.Dataset.Component == "unix")
                                    {
                                        try
                                        {
                                            // linux maps by the share list only; windows, unix and
                                            // an empty component go through GetFileUncPath.
                                            if (objProfileExtended.Dataset.Component == "linux")
                                            {
                                                // Picks shares whose logical path begins the file
                                                // path, ignoring case; First throws when none does,
                                                // and the inner catch passes that on to the error
                                                // handling below.
                                                IEnumerable<FSAShareInfo> objFqShareInfo = objFSAShareInfoList.Where(file => objClassificationDet.FilePath.ToLower().StartsWith(file.LogicalPath.ToLower()));
                                                try
                                                {
                                                    string ClassificationFilePath = objClassificationDet.FilePath;
                                                    string LogicalPath = objFqShareInfo.First().LogicalPath;
                                                    string SharePath = objFqShareInfo.First().SharePath;

                                                    int index = ClassificationFilePath.IndexOf(LogicalPath, StringComparison.OrdinalIgnoreCase);
                                                    // Swaps the logical prefix for the share path: file
                                                    // data\docs\a.txt with logical path data\docs and
                                                    // share path \\srv\docs gives \\srv\docs\a.txt.
                                                    ReclassifyFilePath = ClassificationFilePath.Remove(index, LogicalPath.Length).Insert(index, SharePath);
                                                }
                                                catch (Exception err) { throw; }
                                            }
                                            else
                                            {
                                                // The share list is tried first, with a live WMI
                                                // lookup on the request's server when the list gives
                                                // an empty string.
                                                ReclassifyFilePath = GetFileUncPath(objClassificationDet.FilePath, objFSAShareInfoList);
                                                if (ReclassifyFilePath == "")
                                                {
                                                    ReclassifyFilePath = GetFileUncPath(
                                                    objClassificationDet.FilePath, strFileServer,
                                                    objProfileExtended.Dataset.Username,
                                                    objProfileExtended.Dataset.Password);
                                                }
                                            }
                                        }
                                        catch (Exception err)
                                        {

                                            // An RPC failure from WMI is reported as an
                                            // unavailable server and any other failure as an
                                            // unresolvable path; either way the next path group
                                            // follows.
                                            if (err.Message.Contains("The RPC server is unavailable"))
                                            {
                                                DateTime CurrentDateTime = DateTime.Now;
                                                string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                                string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(objClassificationDet.FilePath), "Could not reclassify file. File server is unavailable.", strSQLDateTime, "",
                                                            EscapeSqlValue(objClassificationDet.FileServer), profile.Key, Environment.NewLine);

                                                ExecuteCommand(query);
                                                continue;
                                            }

                                            DateTime CurrentDateTime1 = DateTime.Now;
                                            string strSQLDateTime1 = CurrentDateTime1.ToString("yyyy") + "-" + CurrentDateTime1.ToString("MM") + "-" + CurrentDateTime1.ToString("dd") + " " + CurrentDateTime1.ToString("HH") + ":" + CurrentDateTime1.ToString("mm") + ":" + CurrentDateTime1.ToString("ss");
                                            string query1 = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(objClassificationDet.FilePath), "Could not reclassify file. Could not resolve network path.", strSQLDateTime1, "",
                                                            EscapeSqlValue(objClassificationDet.FileServer), profile.Key, Environment.NewLine);

                                            ExecuteCommand(query1);
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        ReclassifyFilePath = objClassificationDet.FilePath;
                                    }
                                    // The folder of the mapped path, with forward slashes turned
                                    // into backslashes, is what must lie inside a profile share.
                                    string ReclassifyFileFolderPath = Path.GetDirectoryName(ReclassifyFilePath).Replace('/', '\\');
                                    foreach (FSAShareInfo itr in objFSAShareInfoList)
                                    {
                                        // IsSameFolderOrSubFolder comes first, then a plain string
                                        // test: the folder must equal the share path or contain it
                                        // followed by a backslash. Example: share \\srv\docs
                                        // accepts \\srv\docs and \\srv\docs\a but not \\srv\docs2.
                                        if (IsSameFolderOrSubFolder(itr.SharePath, ReclassifyFileFolderPath))
                                        {
                                            if (ReclassifyFileFolderPath.Contains(itr.SharePath + "\\") || ReclassifyFileFolderPath == itr.SharePath)
                                            {
                                                bProfileContainsFolder = true;
                                                break;
                                            }
                                        }
                                    }
                                    // Second attempt when no share contained the folder: windows
                                    // profiles redo the share-list mapping and, if that gives
                                    // nothing, ask WMI with the share-folder check; other
                                    // components take the request's path as the alternative. A
                                    // non-empty mapping that differs from the alternative marks
                                    // the folder as contained, and a non-empty alternative then
                                    // replaces the path.
                                    if (!bProfileContainsFolder)
                                    {
                                        string ReclassifyFilePath1 = String.Empty;
                                        if (string.IsNullOrEmpty(objProfileExtended.Dataset.Component) || objProfileExtended.Dataset.Component == "windows")
                                        {
                                            ReclassifyFilePath = GetFileUncPath(objClassificationDet.FilePath, objFSAShareInfoList);
                                            if (ReclassifyFilePath == "")
                                            {
                                                ReclassifyFilePath1 = GetFileUncPath(
                                                objClassificationDet.FilePath, strFileServer,
                                                objProfileExtended.Dataset.Username,
                                                objProfileExtended.Dataset.Password, ReclassifyFilePath, objFSAShareInfoList);
                                            }
                                        }
                                        else
                                        {
                                            ReclassifyFilePath1 = objClassificationDet.FilePath;
                                        }
                                        if ((ReclassifyFilePath != "") && (!ReclassifyFilePath.Equals(ReclassifyFilePath1, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            if (ReclassifyFilePath1 != "")
                                            {
                                                ReclassifyFilePath = ReclassifyFilePath1;
                                            }
                                            bProfileContainsFolder = true;
                                        }
                                    }

                                    // Rejected when no share folder named the server or the folder
                                    // is outside every share; both flags are logged before the
                                    // error row.
                                    if ((!bMatchingProfile) || (!bProfileContainsFolder))
                                    {
                                        WriteErrorLog("ReClassification", "bMatchingProfile : " + bMatchingProfile.ToString(), "", true);
                                        WriteErrorLog("ReClassification", "bProfileContainsFolder : " + bProfileContainsFolder.ToString(), "", true);
                                        DateTime CurrentDateTime = DateTime.Now;
                                        string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                        string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(objClassificationDet.FilePath), "Could not reclassify file. No matching profile found.", strSQLDateTime, "",
                                                            EscapeSqlValue(objClassificationDet.FileServer), profile.Key, Environment.NewLine);

                                        ExecuteCommand(query);
                                        continue;
                                    }
                                    // FileInfo only represents the path; nothing is read from the
                                    // file here.
                                    FileInfo objFileInfo = new FileInfo(ReclassifyFilePath);

                                    List<FileInfo> fileInfoList = listFileInfo.FindAll(fileInfo => fileInfo.FullName == objFileInfo.FullName);
                                    if (fileInfoList == null || fileInfoList.Count == 0)
                                    {
                                        listFileInfo.Add(objFileInfo);
                                    }
                                }
                            }
                            // One call per profile and server, and only when at least one path
                            // survived; m_ObjProfileExt is set first so later database writes use
                            // this profile's connection.
                            if (listFileInfo.Count > 0)
                            {
                                m_ObjProfileExt = objProfileExtended;
                                 objDistributedClassification.ClassifySelected(listFileInfo, objProfileExtended, objProfileExtended.ProfileID);
                            }
                        }
                    }
                }
                return true;
            }
            //In some cases e.g. after server restart, _profileInfo is null because profiles are not yet loaded
            //in this case we will not be able to process any incoming reclassification request since we do not have
            //profile information. We simply log the error and mark the request as faild.
            else
            {
                // Reached only when the profile list was never created: every path becomes an
                // error row, batched into one command per profile. Here the timestamp is
                // MM/dd/yyyy HH:mm:ss and the profile ID is quoted and escaped, unlike the branch
                // above.
                foreach (var profile in profiles)
                {
                    List<FileInfo> listFileInfo = new List<FileInfo>();
                    var classificationGroups = from files in profile
                                               group files by files.FilePath;
                    string strErrorMsg = string.Empty;
                    foreach (var classificationGroup in classificationGroups)
                    {
                        string FIlePath = classificationGroup.Key;

                        System.DateTime today = System.DateTime.Now;
                        string strSQLDateTime = today.ToString("MM") + "/" + today.ToString("dd") + "/" + today.ToString("yyyy") + " " + today.ToString("HH") + ":" + today.ToString("mm") + ":" + today.ToString("ss");
                        strErrorMsg += String.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                        VALUES (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', N'{7}') {8}", "RC", Environment.MachineName, EscapeSqlValue(FIlePath), "Could not reclassify file. No matching profile found.", strSQLDateTime, "",
                                                        EscapeSqlValue(profile.FirstOrDefault().FileServer), EscapeSqlValue(profile.Key), Environment.NewLine);
                    }

                    // All INSERT statements for the profile, separated by newlines, run in one
                    // ExecuteCommand call.
                    ExecuteCommand(strErrorMsg);
                }

            }
            return false;
        }

        /// <summary>
        /// Lists the shares of a server through GetNetShares and appends a UnixShareInfo for each
        /// usable one, with UNC path \\server\name and a logical path stripped of its drive or
        /// leading slash. Drive roots, empty paths and paths ending in /, and for linux also names
        /// ending in $, are skipped. Errors are swallowed, and repeated calls append again.
        /// </summary>
        public void GetClusterSharePath(string strClusterIP)
        {
            try
            {
                List<GetNetShares.SHARE_INFO_2> shareInfoList = GetNetShares.BuildNetShareEnumList(strClusterIP);
                foreach (var SharesAvailable in shareInfoList)
                {
                    if ((SharesAvailable.Path.EndsWith(@":\")) || (SharesAvailable.Path == "") || (SharesAvailable.Path.EndsWith("/")))
                    {

                    }
                    else
                    {
                        if ((m_ComponentType == "linux") && (SharesAvailable.NetName.EndsWith("$")))
                        {

                        }
                        else
                        {
                            UnixShareInfo objUnixShareInfo = new UnixShareInfo();
                            int C_Drive_index, Linux_Drive_Index;
                            string LogicalPath;
                            // Example: C:\Shares\Docs has :\ at index 1, so the logical path is
                            // Shares\Docs; /export/docs starts with /, giving export/docs.
                            C_Drive_index = SharesAvailable.Path.IndexOf(@":\");
                            Linux_Drive_Index = SharesAvailable.Path.IndexOf("/");
                            LogicalPath = SharesAvailable.Path;
                            if (C_Drive_index > 0)
                            {
                                LogicalPath = SharesAvailable.Path.Substring(C_Drive_index + 2);
                            }
                            else if (Linux_Drive_Index == 0)
                            {
                                LogicalPath = SharesAvailable.Path.Substring(Linux_Drive_Index + 1);
                            }
                            objUnixShareInfo.ShareName = SharesAvailable.NetName;
                            objUnixShareInfo.SharePath = @"\\" + strClusterIP + @"\" + SharesAvailable.NetName;
                            objUnixShareInfo.LogicalPath = LogicalPath;
                            m_UnixShareInfo.Add(objUnixShareInfo);
                        }
                    }
                }
            }
            catch (Exception Err) { }
        }

        /// <summary>
        /// Maps a share path to a logical path using the first m_UnixShareInfo entry whose
        /// SharePath appears in it: \\srv\docs\sub with share \\srv\docs and logical path
        /// export/docs gives export/docs\sub. A remainder of two characters or fewer is not
        /// appended. With no matching entry the Replace below throws on null, and the empty string
        /// is returned.
        /// </summary>
        public string GetLogicalPathFromSharePathInLinuxAndUnix(string SharePath)
        {
            string Logicalpath = string.Empty;
            try
            {
                UnixShareInfo objUnixShareInfo = m_UnixShareInfo.Find(x => SharePath.Contains(x.SharePath));
                if (objUnixShareInfo != null)
                {
                    Logicalpath = objUnixShareInfo.LogicalPath;
                }
                // Replace removes every occurrence of the share path, not only the leading one.
                string remainingfilePath = SharePath.Replace(objUnixShareInfo.SharePath, "");
                if (!string.IsNullOrEmpty(remainingfilePath))
                {
                    if (remainingfilePath.Length > 2)
                    {
                        Logicalpath = Logicalpath + remainingfilePath;
                    }
                }
            }
            catch (Exception Err) { }
            return Logicalpath;
        }

        /// <summary>
        /// Reverse of GetLogicalPathFromSharePathInLinuxAndUnix: the first entry whose LogicalPath
        /// appears in the input supplies the share path, and a remainder longer than two characters
        /// is appended. Example: export/docs/a.txt with logical path export/docs and share
        /// \\srv\docs gives \\srv\docs/a.txt.
        /// </summary>
        public string GetSharePathFromLogicalPathInLinuxAndUnix(string LogicalPath)
        {
            string SharePath = string.Empty;
            try
            {
                UnixShareInfo objUnixShareInfo = m_UnixShareInfo.Find(x => LogicalPath.Contains(x.LogicalPath));
                if (objUnixShareInfo != null)
                {
                    SharePath = objUnixShareInfo.SharePath;
                }
                string remainingfilePath = LogicalPath.Replace(objUnixShareInfo.LogicalPath, "");
                if (!string.IsNullOrEmpty(remainingfilePath))
                {
                    if (remainingfilePath.Length > 2)
                    {
                        SharePath = SharePath + remainingfilePath;
                    }
                }
            }
            catch (Exception Err) { }
            return SharePath;
        }

        /// <summary>
        /// Logs on with the profile account, keeps the impersonation in m_wic, then asks Connection
        /// to open a connection to the server. Codes 0, 1219 and 71 from that call count as success
        /// and any other as failure; a failed LogonUser or an exception leaves the result true.
        /// </summary>
        public bool MakeTempConnection(string ServerIP, string DomainNameWithUserName, string Password)
        {
            bool retValue = true;
            try
            {
                try
                {
                    Password = global::PelneZa.Common.DecryptString(Password);
                }
                catch (Exception Err) { }

                IntPtr pExistingTokenHandle = IntPtr.Zero;
                Connection Connection = new Connection();
                ErrorDetail objErrorDetail = new ErrorDetail();
                string result = "";
                int logonCode = 0;

                string[] NetUser = DomainNameWithUserName.Split('\\');
                string DomainName = "";

                // A dotted domain loses its last label: for ab.cd.ef the last label ef is found at
                // index 6, Remove(6) leaves ab.cd. and TrimEnd gives ab.cd.
                if (NetUser.First().Contains("."))
                {
                    DomainName = NetUser.First().Remove((NetUser.First().LastIndexOf(NetUser.First().Split('.').Last())));
                    DomainName = DomainName.TrimEnd('.');
                }
                else
                {
                    DomainName = NetUser.First();
                }

                // Logon type 9 with provider 0, as passed here; a nonzero return means the token
                // handle is filled in.
                if (LogonUser(NetUser.Last(), DomainName.TrimEnd('.'), Password, 9, 0, ref pExistingTokenHandle) != 0)
                {
                    WindowsIdentity newId = new WindowsIdentity(pExistingTokenHandle);
                    m_wic = newId.Impersonate();
                    Connection.CheckOrCreateConnection(NetUser.First(), NetUser.Last(), Password, ServerIP, ref result, "", ref logonCode, ref objErrorDetail);
                    switch (logonCode)
                    {
                        case 0:
                            break;
                        case 1219:
                            break;
                        case 71:
                            break;
                        default:
                            retValue = false;
                            break;
                    }
                }
            }
            catch (Exception err)
            {

            }
            return retValue;
        }

        /// <summary>
        /// Groups SP reclassify entries by profile ID, copies each entry's list and item fields
        /// into an SPDeclassification and hands each non-empty group to
        /// SPREDEClassification.ClassifySelectedSP together with the whole profile list, which does
        /// the profile lookup. Any exception stops the remaining groups and is logged to
        /// SharePoint.txt.
        /// </summary>
        private void SPClassifySelected(SPReclassifyRequestCollection objReclassifySelected)
        {
            try
            {
                if (objReclassifySelected != null)
                {
                    var profiles = from prof in objReclassifySelected.ClassificationDetails.ToList()
                                   group prof by prof.ProfileId;

                    // One SPREDEClassification instance serves every group of the request.
                    SPREDEClassification objSPREDEClassification = new SPREDEClassification();

                    foreach (var profile in profiles)
                    {
                        List<SPDeclassification> objSPDeclassificationList = new List<SPDeclassification>();
                        // Groups produced by GroupBy always hold at least one element, so
                        // ElementAt(0) exists.
                        string strProfileId = profile.ElementAt(0).ProfileId;
                        this.WriteErrorLog("SharePoint", "Count " + profile.Count().ToString());
                        foreach (ClassificationRequest classificationGroup in profile)
                        {
                            SPDeclassification objSPDeclassification = new SPDeclassification();
                            objSPDeclassification.ContentType = classificationGroup.ContentType;
                            objSPDeclassification.ListItemId = classificationGroup.ItemID;
                            objSPDeclassification.ListName = classificationGroup.ListName;
                            objSPDeclassification.ProfileId = classificationGroup.ProfileId;
                            objSPDeclassification.SiteCollectionURL = classificationGroup.SiteCollectionURL;
                            objSPDeclassification.WebURL = classificationGroup.WebURL;
                            objSPDeclassification.AbsolutePath = classificationGroup.AbsolutePath;
                            objSPDeclassification.CentralAdminURL = classificationGroup.CentralAdminURL;
                            objSPDeclassification.ObjectName = classificationGroup.ObjectName;
                            objSPDeclassification.ObjectType = classificationGroup.ObjectType;
                            objSPDeclassification.ListItemName = classificationGroup.ItemName;

                            objSPDeclassificationList.Add(objSPDeclassification);
                        }
                        if (objSPDeclassificationList.Count > 0)
                        {
                            this.WriteErrorLog("SharePoint", "Call StartReclassification for profileid: " + strProfileId);
                            
                            objSPREDEClassification.ClassifySelectedSP(objSPDeclassificationList, _profileInfo);
                            this.WriteErrorLog("SharePoint", "Complete StartReclassification for profileid: " + strProfileId);
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                this.WriteErrorLog("SharePoint", "Error " + Err.Message);
            }
        }

        /// <summary>
        /// Same flow as SPClassifySelected with the OD types, passing each group to
        /// ODREDEClassification.ClassifySelectedOD; errors go to OneDrive.txt.
        /// </summary>
        private void ODClassifySelected(ODReclassifyRequestCollection objReclassifySelected)
        {
            try
            {
                if (objReclassifySelected != null)
                {
                    var profiles = from prof in objReclassifySelected.ClassificationDetails.ToList()
                                   group prof by prof.ProfileId;

                    ODREDEClassification objODREDEClassification = new ODREDEClassification();

                    foreach (var profile in profiles)
                    {
                        List<ODDeclassification> objODDeclassificationList = new List<ODDeclassification>();
                        string strProfileId = profile.ElementAt(0).ProfileId;
                        this.WriteErrorLog("OneDrive", "Count " + profile.Count().ToString());
                        foreach (ClassificationRequest classificationGroup in profile)
                        {
                            ODDeclassification objODDeclassification = new ODDeclassification();
                            objODDeclassification.ContentType = classificationGroup.ContentType;
                            objODDeclassification.ListItemId = classificationGroup.ItemID;
                            objODDeclassification.ListName = classificationGroup.ListName;
                            objODDeclassification.ProfileId = classificationGroup.ProfileId;
                            objODDeclassification.SiteCollectionURL = classificationGroup.SiteCollectionURL;
                            objODDeclassification.WebURL = classificationGroup.WebURL;
                            objODDeclassification.AbsolutePath = classificationGroup.AbsolutePath;
                            objODDeclassification.CentralAdminURL = classificationGroup.CentralAdminURL;
                            objODDeclassification.ObjectName = classificationGroup.ObjectName;
                            objODDeclassification.ObjectType = classificationGroup.ObjectType;
                            objODDeclassification.ListItemName = classificationGroup.ItemName;

                            objODDeclassificationList.Add(objODDeclassification);
                        }
                        if (objODDeclassificationList.Count > 0)
                        {
                            this.WriteErrorLog("OneDrive", "Call StartReclassification for profileid: " + strProfileId);

                            objODREDEClassification.ClassifySelectedOD(objODDeclassificationList, _profileInfo);
                            this.WriteErrorLog("OneDrive", "Complete StartReclassification for profileid: " + strProfileId);
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                this.WriteErrorLog("OneDrive", "Error " + Err.Message);
            }
        }

        /// <summary>
        /// Same grouping as SPClassifySelected but copies file-oriented fields (folder, server,
        /// file ID, name and path) into DropBoxDeclassification objects for
        /// ClassifySelectedDropbox; errors go to Dropbox.txt.
        /// </summary>
        private void DropboxClassifySelected(DropboxReclassifyRequestCollection objReclassifySelected)
        {
            try
            {
                if (objReclassifySelected != null)
                {
                    var profiles = from prof in objReclassifySelected.ClassificationDetails.ToList()
                                   group prof by prof.ProfileId;

                    DropBoxREDEClassification objDropboxREDEClassification = new DropBoxREDEClassification();

                    foreach (var profile in profiles)
                    {
                        List<DropBoxDeclassification> objDropboxDeclassificationList = new List<DropBoxDeclassification>();
                        string strProfileId = profile.ElementAt(0).ProfileId;
                        this.WriteErrorLog("Dropbox", "Count " + profile.Count().ToString());
                        foreach (ClassificationRequest classificationGroup in profile)
                        {
                            DropBoxDeclassification objDropboxDeclassification = new DropBoxDeclassification();
                            objDropboxDeclassification.ProfileId = classificationGroup.ProfileId;
                            objDropboxDeclassification.FolderName = classificationGroup.FolderName;
                            objDropboxDeclassification.ServerName = classificationGroup.ServerName;
                            objDropboxDeclassification.FileId = classificationGroup.FileId;
                            objDropboxDeclassification.FileName = classificationGroup.FileName;
                            objDropboxDeclassification.ObjectType = classificationGroup.ObjectType;
                            objDropboxDeclassification.ContentType = classificationGroup.ContentType;
                            objDropboxDeclassification.FilePath = classificationGroup.FilePath;
                            objDropboxDeclassificationList.Add(objDropboxDeclassification);
                        }
                        if (objDropboxDeclassificationList.Count > 0)
                        {
                            this.WriteErrorLog("Dropbox", "Call StartReclassification for profileid: " + strProfileId);

                            objDropboxREDEClassification.ClassifySelectedDropbox(objDropboxDeclassificationList, _profileInfo);
                            this.WriteErrorLog("Dropbox", "Complete StartReclassification for profileid: " + strProfileId);
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                this.WriteErrorLog("Dropbox", "Error " + Err.Message);
            }
        }

        /// <summary>
        /// Sends one echo request with a 5000 ms timeout; any status other than Success, or any
        /// exception such as an unresolvable name, gives false.
        /// </summary>
        public bool PingIP(string IP)
        {
            bool retValue = false;
            try

            {
                Ping pingSender = new Ping();
                if (pingSender.Send(IP, 5000).Status == IPStatus.Success)
                {
                    retValue = true;
                }
            }
            catch (Exception Err)
            {

            }
            return retValue;
        }

        /// <summary>
        /// Appends a line of current time, six spaces and the message to &lt;ProfileName&gt;.txt in
        /// LogFolderpath, or in the Logs folder beside the assembly when none is given; the two
        /// bIsReCla branches write the same text. Afterwards every .txt file in that folder over 1
        /// MB is deleted, including the one just written, so logs restart empty instead of rolling.
        /// The first argument is used verbatim, so "Exchange " with its trailing space makes
        /// Exchange .txt. All failures are swallowed.
        /// </summary>
        public void WriteErrorLog(string ProfileName, string Error,string LogFolderpath="", bool bIsReCla = false)
        {
            try
            {
                
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    LogFolderpath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + "\\Logs";
                }

                if (!System.IO.Directory.Exists(LogFolderpath))
                {
                    Directory.CreateDirectory(LogFolderpath);                   
                }
                if (bIsReCla)
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\" + ProfileName + ".txt", DateTime.Now.ToString() + "      " + Error + Environment.NewLine);
                }
                else
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\" + ProfileName + ".txt", DateTime.Now.ToString() + "      " + Error + Environment.NewLine);
                }

                foreach (var logFile in Directory.EnumerateFiles(LogFolderpath, "*.txt"))
                {
                    if (File.Exists(logFile) && GetFileSizeInMB(logFile) > 1)
                    {
                        File.Delete(logFile);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Length in bytes divided twice by 1024: 1,572,864 bytes gives 1.5. A file that cannot be
        /// read, including an absent one, gives 0.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double filesize = 0;
            try
            {
                FileInfo c = new FileInfo(str_FilePath);
                filesize = c.Length / 1024f / 1024f;
            }
            catch (Exception err)
            {
            }
            return filesize;
        }

        /// <summary>
        /// Finds which share on serverName holds a server-local file path and returns its UNC path,
        /// but only if that path lies inside one of the profile's shares; otherwise returns
        /// ignorePath. Example: D:\Data\A\f.txt and share Docs with path D:\Data give
        /// \\server\Docs\A\f.txt. The password is passed to WMI as received.
        /// </summary>
        private string GetFileUncPath(string filePath, string serverName, string userName, string password, string ignorePath, List<FSAShareInfo> objFSAShareInfoList)
        {

            string returnValue = ignorePath;

            ManagementScope scope = new ManagementScope(@"\\" + serverName + @"\root\cimv2");
            SelectQuery query = new SelectQuery("Select * From Win32_Share");
            ManagementObjectSearcher objPath = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection results = null;
            try
            {
                // First query runs as the current, possibly impersonated, identity; on failure it
                // is repeated with the given account, and an exception from that second attempt
                // leaves this method.
                results = objPath.Get();
            }
            catch
            {
                ManagementScope scope1 = new ManagementScope(@"\\" + serverName + @"\root\cimv2");
                ConnectionOptions mConnx = new ConnectionOptions();
                mConnx.Impersonation = System.Management.ImpersonationLevel.Impersonate;
                mConnx.Username = userName;
                mConnx.Password = password;
                scope1.Options = mConnx;
                objPath = new ManagementObjectSearcher(scope1, query);
                results = objPath.Get();
            }
            // Splitting keeps the drive as the first part, so share paths are compared part by
            // part from the drive onward.
            string[] filePathWithoutServerName = filePath.Split('\\');

            if (results != null)
            {
                List<ManagementObject> managementInformationCollectionList = new List<ManagementObject>();
                foreach (ManagementObject curPath in results)
                {
                    managementInformationCollectionList.Add(curPath);
                }

                // Longest share paths are tried first, so a nested share such as D:\Data\Sub wins
                // over D:\Data for files under both.
                foreach (var curPath in managementInformationCollectionList.OrderByDescending(itm => itm["path"].ToString().Length))
                {
                    string sharePath = curPath["path"].ToString();
                    string[] filesharePath = sharePath.Split('\\');
                    bool isMatch = false;
                    string shareVsFIleServerPath = string.Empty;
                    for (int iShareRelatedPath = 0; iShareRelatedPath < filesharePath.Length; iShareRelatedPath++)
                    {
                        // Empty parts from a trailing backslash, as in the root share D:\, are
                        // skipped; a share whose path yields no non-empty part never matches.
                        if (!string.IsNullOrEmpty(filesharePath[iShareRelatedPath]))
                        {
                            if (string.Compare(filePathWithoutServerName[iShareRelatedPath], filesharePath[iShareRelatedPath], StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                isMatch = false;
                                break;
                            }
                            shareVsFIleServerPath = shareVsFIleServerPath + filesharePath[iShareRelatedPath] + "\\";
                            isMatch = true;
                        }
                    }
                    if (isMatch)
                    {
                        // The matched prefix, such as D:\Data\, is located case-insensitively and
                        // removed, leaving A\f.txt to append after the share name.
                        int index = filePath.ToLower().IndexOf(shareVsFIleServerPath.ToLower());
                        string correctedFilePath = filePath.Remove(index, shareVsFIleServerPath.Length);

                        string strUncPath = @"\\" + serverName + "\\" + curPath["name"].ToString() + "\\" + correctedFilePath;
                        string strUncFolderPath = Path.GetDirectoryName(strUncPath);

                        // The candidate is accepted only when its folder passes
                        // IsSameFolderOrSubFolder for some profile share; otherwise the next,
                        // shorter share path is tried.
                        foreach (FSAShareInfo itrFSAShareInfo in objFSAShareInfoList)
                        {
                            if (IsSameFolderOrSubFolder(itrFSAShareInfo.SharePath, strUncFolderPath))
                            {
                                //This is a match.
                                returnValue = strUncPath;
                                isMatch = true;
                                break;
                            }
                            isMatch = false;
                        }
                        if (isMatch)
                        {
                            //This is a match.
                            break;
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Checks a folder against a share path by comparing backslash-separated parts, after
        /// trimming leading backslashes, up to the shorter of the two lengths. The first part, the
        /// server, may also match after GetIPorHost converts the share's server between IP and host
        /// name. Returns false when any step throws.
        /// </summary>
        private bool IsSameFolderOrSubFolder(string sharePath, string fileFolderPath)
        {
            bool isMatched = false;

            try
            {
                //This looks for cases when sharefoldes are having ip as server names.
                //If the sharfolder entry is ip, it will not match to hostname in the filePath.

                //So as last option we shall try to covert sharefolder.Server ip to 
                //hostname and check if it matches wth FileServer from XML.
                string[] strShareFolderPathParts = sharePath.TrimStart('\\').Split('\\');
                string[] strUncFolderPathParts = fileFolderPath.TrimStart('\\').Split('\\');
                // Only the shorter length is compared, so a folder above the share path can pass
                // too, as \\srv\docs against share \\srv\docs\a; ClassifySelected adds a string
                // test after calling this.
                int compareLen = (strShareFolderPathParts.Length < strUncFolderPathParts.Length ? strShareFolderPathParts.Length : strUncFolderPathParts.Length);
                for (int i = 0; i < compareLen; i++)
                {
                    if (string.Compare(strShareFolderPathParts[i], strUncFolderPathParts[i],
                        StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        isMatched = true;
                    }
                    else
                    {
                        // Name resolution is tried only for the first part, where the server name
                        // sits.
                        if (i == 0 && strShareFolderPathParts.Count() > 0)
                        {
                            string strServerName = GetIPorHost(strShareFolderPathParts[0]);
                            if (string.Compare(strUncFolderPathParts[i], strServerName,
                                StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                isMatched = true;
                            }
                        }
                        if (!isMatched)
                        {
                            isMatched = false;
                            break;
                        }
                    }
                }
            }
            catch { }

            return isMatched;
        }

        #region SQLExecution

        /// <summary>
        /// Reads every pattern row from the central database into XMLManager.Pattern objects, with
        /// SearchContent stored as SearchFor. Returns null, not an empty list, when there are no
        /// rows or anything fails.
        /// </summary>
        private List<XMLManager.Pattern> GetPatternsListFromDatabase()
        {
            List<XMLManager.Pattern> arrPatterns = null;
            try
            {
                using (SqlConnection objSqlConnection = new SqlConnection(GetCentralDbConnString()))
                {
                    objSqlConnection.Open();
                    using (SqlDataAdapter objSqlDataAdapter = new SqlDataAdapter("select Name, Description, Type, SearchType, SearchContent, RiskLevel from tblPatternInfo", objSqlConnection))
                    {
                        using (DataTable dtPatterns = new DataTable())
                        {
                            objSqlDataAdapter.Fill(dtPatterns);
                            foreach (DataRow objDataRow in dtPatterns.Rows)
                            {
                                if (arrPatterns == null) arrPatterns = new List<XMLManager.Pattern>();
                                arrPatterns.Add(new XMLManager.Pattern { Description = objDataRow["Description"].ToString(), Name = objDataRow["Name"].ToString(), RiskLevel = objDataRow["RiskLevel"].ToString(), SearchType = objDataRow["SearchType"].ToString(), Type = objDataRow["Type"].ToString(), SearchFor = objDataRow["SearchContent"].ToString() });
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            return arrPatterns;
        }

        /// <summary>
        /// Reads templates and splits each AssociatedTags value on commas after dropping a trailing
        /// comma, skipping blank names: "A, B," gives tags A and B. Returns null when there are no
        /// rows or anything fails.
        /// </summary>
        private List<XMLManager.Template> GetTemplateListFromDatabase()
        {
            List<XMLManager.Template> arrTemplates = null;
            try
            {
                using (SqlConnection objSqlConnection = new SqlConnection(GetCentralDbConnString()))
                {
                    objSqlConnection.Open();
                    using (SqlDataAdapter objSqlDataAdapter = new SqlDataAdapter("select name, description, type, associatedtags from tblTemplateInfo", objSqlConnection))
                    {
                        using (DataTable dtTemplates = new DataTable())
                        {
                            objSqlDataAdapter.Fill(dtTemplates);
                            foreach (DataRow objDataRow in dtTemplates.Rows)
                            {
                                if (arrTemplates == null) arrTemplates = new List<XMLManager.Template>();
                                XMLManager.Template objTemplate = new XMLManager.Template { Description = objDataRow["description"].ToString(), Name = objDataRow["name"].ToString(), Type = objDataRow["type"].ToString() };
                                // The column is read as AssociatedTags though selected as
                                // associatedtags; DataTable column lookup falls back to a
                                // case-insensitive match.
                                string[] tags = objDataRow["AssociatedTags"].ToString().TrimEnd(',').Split(',');
                                objTemplate.Tags = new XMLManager.Tags();
                                objTemplate.Tags.TagList = new List<XMLManager.Tag>();
                                foreach (string tag in tags)
                                {
                                    if (!string.IsNullOrEmpty(tag.Trim()))
                                    {
                                        objTemplate.Tags.TagList.Add(new XMLManager.Tag { Name = tag.Trim() });
                                    }
                                }
                                arrTemplates.Add(objTemplate);
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            return arrTemplates;
        }

        /// <summary>
        /// Reads name, description and type of each tag row; returns null when there are no rows or
        /// on failure, and forces a garbage collection before returning.
        /// </summary>
        private List<Tag> GetTagsListFromDatabase()
        {
            List<Tag> objTemplates = null;
            try
            {
                using (SqlConnection objSqlConnection = new SqlConnection(GetCentralDbConnString()))
                {
                    objSqlConnection.Open();
                    using (SqlDataAdapter objSqlDataAdapter = new SqlDataAdapter("select name, description, type, patterns from tbltaginfo", objSqlConnection))
                    {
                        using (DataTable dtTags = new DataTable())
                        {
                            objSqlDataAdapter.Fill(dtTags);

                            foreach (DataRow objDataRow in dtTags.Rows)
                            {
                                if (objTemplates == null) objTemplates = new List<Tag>();
                                objTemplates.Add(new Tag { Name = objDataRow["name"].ToString(), Description = objDataRow["description"].ToString(), Type = objDataRow["type"].ToString() });
                            }
                            dtTags.Dispose();
                        }
                        objSqlDataAdapter.Dispose();
                    }
                    objSqlConnection.Close();
                    objSqlConnection.Dispose();
                }
            }
            catch
            {
            }
            GC.Collect();
            return objTemplates;
        }

        /// <summary>
        /// Deserializes the ProfileData XML of each tblProfileInfo row into a Profile and sets
        /// ProfileId from the id column as text. A row that fails to deserialize ends the read;
        /// what was added before it is returned, or null if nothing was.
        /// </summary>
        private List<Profile> GetProfilesListFromDatabase()
        {
            List<Profile> objProfile = null;
            try
            {
                using (SqlConnection objSqlConnection = new SqlConnection(GetCentralDbConnString()))
                {
                    objSqlConnection.Open();
                    using (SqlDataAdapter objSqlDataAdapter = new SqlDataAdapter("Select ProfileData, id from tblProfileInfo", objSqlConnection))
                    {
                        using (DataTable dtProfiles = new DataTable())
                        {
                            objSqlDataAdapter.Fill(dtProfiles);
                            foreach (DataRow objProfileData in dtProfiles.Rows)
                            {
                                // A new XmlSerializer is built for each row.
                                XmlSerializer xmlSerializer = new XmlSerializer(typeof(Profile));
                                using (StringReader textReader = new StringReader(objProfileData[0].ToString()))
                                {
                                    Profile objTmpProfile = (Profile)xmlSerializer.Deserialize(textReader);
                                    objTmpProfile.ProfileId = objProfileData[1].ToString();
                                    if (objProfile == null) objProfile = new List<Profile>();
                                    objProfile.Add(objTmpProfile);
                                }
                            }
                            dtProfiles.Dispose();
                        }
                        objSqlDataAdapter.Dispose();
                    }
                    objSqlConnection.Close();
                }
            }
            catch
            {

            }
            GC.Collect();
            return objProfile;
        }


        /// <summary>
        /// Groups Exch declassify entries by profile ID and hands each group's mail items, with the
        /// matching profile and the assembly folder, to ExchDeclassification.StartDeclassification.
        /// A group whose profile cannot be found, even after reloading, gets one tblExchErrorInfo
        /// row per distinct MailPath with type DCEX. Any exception, such as a non-numeric ID, is
        /// logged and ends the remaining groups.
        /// </summary>
        private void ExchDeclassify(ExchDeclassifyRequestCollection objDeclassifySelected)
        {
            try
            {
                if (objDeclassifySelected != null)
                {
                    var profiles = from prof in objDeclassifySelected.ClassificationDetails.ToList()
                                   group prof by prof.ProfileId;

                    ExchDeclassification objExchDeclassifiction = new ExchDeclassification();

                    foreach (var profile in profiles)
                    {
                        List<ExchDeclassificationDetail> obExchDeclassificationDetail =
                            new List<ExchDeclassificationDetail>();
                        string strProfileId = profile.FirstOrDefault().ProfileId;
                        int iProfileId = Int32.Parse(strProfileId);
                        XMLManager.Profile curProfile =
                            this._profileInfo.Value.AsEnumerable().Where(profile1 => profile1.ProfileID == iProfileId).FirstOrDefault();

                        if (curProfile == null)
                        {
                            this.WriteErrorLog("Exchange ", "Total profile Count before refetch : " + this._profileInfo.Value.Count().ToString());
                            // Reloads only when the count of *.xml files differs from the loaded
                            // count; AddAllProfiles runs synchronously on this worker and adds
                            // only IDs not yet loaded.
                            int iTotalProfiles = Directory.GetFiles(m_DllFolderPath.TrimEnd('\\') + "\\Profiles\\", "*.xml").Count();
                            if (this._profileInfo.Value.Count() != iTotalProfiles)
                            {
                                AddAllProfiles();
                            }
                            this.WriteErrorLog("Exchange ", "Total profile Count after refetch : " + this._profileInfo.Value.Count().ToString());

                            // Second lookup after the possible reload; if it still fails the error
                            // branch below runs.
                            curProfile = this._profileInfo.Value.AsEnumerable().Where(profile1 => profile1.ProfileID == iProfileId).FirstOrDefault();
                        }

                        if (curProfile != null)
                        {
                            this.WriteErrorLog("Exchange ", "Count " + profile.Count().ToString());
                            foreach (ClassificationRequest classificationRequest in profile)
                            {
                                ExchDeclassificationDetail objDeclassificationInfo = new ExchDeclassificationDetail();
                                objDeclassificationInfo.ContentType = classificationRequest.ContentType;
                                objDeclassificationInfo.ExchangeServer = classificationRequest.ExchangeServer;
                                objDeclassificationInfo.GUID = classificationRequest.GUID;
                                objDeclassificationInfo.MailBoxName = classificationRequest.MailBoxName;
                                objDeclassificationInfo.MailPath = classificationRequest.MailPath;
                                objDeclassificationInfo.profileId = classificationRequest.ProfileId;
                                objDeclassificationInfo.Subject = classificationRequest.Subject;
                                objDeclassificationInfo.ReceiveDate = classificationRequest.ReceiveDate;
                                obExchDeclassificationDetail.Add(objDeclassificationInfo);
                            }

                            if(obExchDeclassificationDetail.Count > 0)
                            {                                
                                this.WriteErrorLog("Exchange ", "Call StartDeclassification ");
                                objExchDeclassifiction.StartDeclassification(curProfile, obExchDeclassificationDetail, m_DllFolderPath);                               
                                this.WriteErrorLog("Exchange ", "Complete StartDeclassification ");
                            }

                        }
                        else
                        {
                            this.WriteErrorLog("Exchange ", "Profile Object is null " + strProfileId);
                            // One error row per mail path, using the group's first entry for the
                            // other columns.
                            foreach(var RequestGrp in profile.ToList().GroupBy(x => x.MailPath))
                            {
                                ClassificationRequest curFile = RequestGrp.FirstOrDefault();
                                if (curFile != null)
                                {
                                    DateTime dtTmp = DateTime.Now;
                                    string strTime = dtTmp.ToString("yyyy") + "-" + dtTmp.ToString("MM") + "-" + dtTmp.ToString("dd") + " " + dtTmp.ToString("HH") + ":" + dtTmp.ToString("mm") + ":" + dtTmp.ToString("ss");
                                    string query = string.Format(@"INSERT INTO [tblExchErrorInfo] (ClassifierType, AgentServer, MailPath, ErrorMessage, errorTime, Criticality, ExchangeServer,
                                                                         ProfileId,ItemGUID,Subject,MailboxName,ReservedDateTime)
                                                                         Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7} ,N'{8}',N'{9}',N'{10}',N'{11}') {12}", "DCEX",
                                                                        Environment.MachineName, EscapeSqlValue(curFile.MailPath), "Could not declassify file. No matching profile found.",strTime,"",EscapeSqlValue(curFile.ExchangeServer), strProfileId,curFile.GUID,EscapeSqlValue(curFile.Subject),EscapeSqlValue(curFile.MailBoxName),curFile.ReceiveDate,Environment.NewLine);
                                    ExecuteCommand(query);
                                }                                
                            }
                        }                        
                    }
                }
            }
            catch (Exception Err)
            {
                this.WriteErrorLog("Exchange ", "Error " + Err.Message);
            }
        }

        /// <summary>
        /// Same flow as ExchDeclassify, calling ExchReclassification.StartReclassification; the
        /// error rows for an unfound profile also carry type DCEX, with a reclassify message.
        /// </summary>
        private void ExchREclassify(ExchReclassifyRequestCollection objReclassifySelected)
        {
           try
            {
                if (objReclassifySelected != null)
                {
                    var profiles = from prof in objReclassifySelected.ClassificationDetails.ToList()
                                   group prof by prof.ProfileId;

                    ExchReclassification objExchREclassifiction = new ExchReclassification();

                    foreach (var profile in profiles)
                    {
                        List<ExchReclassificationDetail> obExchREclassificationDetail =
                            new List<ExchReclassificationDetail>();
                        string strProfileId = profile.FirstOrDefault().ProfileId;
                        int iProfileId = Int32.Parse(strProfileId);
                        XMLManager.Profile curProfile =
                            this._profileInfo.Value.AsEnumerable().Where(profile1 => profile1.ProfileID == iProfileId).FirstOrDefault();

                        if (curProfile == null)
                        {
                            this.WriteErrorLog("Exchange ", "Total profile Count before refetch : " + this._profileInfo.Value.Count().ToString());
                            int iTotalProfiles = Directory.GetFiles(m_DllFolderPath.TrimEnd('\\') + "\\Profiles\\", "*.xml").Count();
                            if (this._profileInfo.Value.Count() != iTotalProfiles)
                            {
                                AddAllProfiles();
                            }
                            this.WriteErrorLog("Exchange ", "Total profile Count after refetch : " + this._profileInfo.Value.Count().ToString());

                            curProfile = this._profileInfo.Value.AsEnumerable().Where(profile1 => profile1.ProfileID == iProfileId).FirstOrDefault();
                        }

                        if (curProfile != null)
                        {
                            this.WriteErrorLog("Exchange ", "Count " + profile.Count().ToString());
                            foreach (ClassificationRequest classificationRequest in profile)
                            {
                                ExchReclassificationDetail objReclassificationInfo = new ExchReclassificationDetail();
                                objReclassificationInfo.ContentType = classificationRequest.ContentType;
                                objReclassificationInfo.ExchangeServer = classificationRequest.ExchangeServer;
                                objReclassificationInfo.GUID = classificationRequest.GUID;
                                objReclassificationInfo.MailBoxName = classificationRequest.MailBoxName;
                                objReclassificationInfo.MailPath = classificationRequest.MailPath;
                                objReclassificationInfo.profileId = classificationRequest.ProfileId;
                                objReclassificationInfo.Subject = classificationRequest.Subject;
                                objReclassificationInfo.ReceiveDate = classificationRequest.ReceiveDate;
                                obExchREclassificationDetail.Add(objReclassificationInfo);
                            }

                            if (obExchREclassificationDetail.Count > 0)
                            {
                                this.WriteErrorLog("Exchange ", "Call StartReclassification ");
                                objExchREclassifiction.StartReclassification(curProfile, obExchREclassificationDetail, m_DllFolderPath);
                                this.WriteErrorLog("Exchange ", "Complete StartReclassification ");
                            }
                        }
                        else
                        {
                            this.WriteErrorLog("Exchange ", "Profile Object is null " + strProfileId);
                            foreach (var RequestGrp in profile.ToList().GroupBy(x => x.MailPath))
                            {
                                ClassificationRequest curFile = RequestGrp.FirstOrDefault();
                                if (curFile != null)
                                {
                                    DateTime dtTmp = DateTime.Now;
                                    string strTime = dtTmp.ToString("yyyy") + "-" + dtTmp.ToString("MM") + "-" + dtTmp.ToString("dd") + " " + dtTmp.ToString("HH") + ":" + dtTmp.ToString("mm") + ":" + dtTmp.ToString("ss");
                                    string query = string.Format(@"INSERT INTO [tblExchErrorInfo] (ClassifierType, AgentServer, MailPath, ErrorMessage, errorTime, Criticality, ExchangeServer,
                                                                         ProfileId,ItemGUID,Subject,MailboxName,ReservedDateTime)
                                                                         Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7} ,N'{8}',N'{9}',N'{10}',N'{11}') {12}", "DCEX",
                                                                        Environment.MachineName, EscapeSqlValue(curFile.MailPath), "Could not reclassify file. No matching profile found.", strTime, "", EscapeSqlValue(curFile.ExchangeServer), strProfileId, curFile.GUID, EscapeSqlValue(curFile.Subject), EscapeSqlValue(curFile.MailBoxName), curFile.ReceiveDate, Environment.NewLine);
                                    ExecuteCommand(query);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                this.WriteErrorLog("Exchange ", "Error " + Err.Message);
            }
        }

        /// <summary>
        /// Same grouping as SPClassifySelected, but each group goes to
        /// SPREDEClassification.DeClassifySP. Logs use both SharePoint and Sharepoint as names,
        /// which land in one file on a case-insensitive file system.
        /// </summary>
        private void SPDeclassify(SPDeclassifyRequestCollection objDeclassifySelected)
        {
            try
            {
                if (objDeclassifySelected != null)
                {
                    var profiles = from prof in objDeclassifySelected.ClassificationDetails.ToList()
                                   group prof by prof.ProfileId;

                    SPREDEClassification objSPREDEClassification = new SPREDEClassification();

                    foreach (var profile in profiles)
                    {
                        List<SPDeclassification> objSPDeclassificationList = new List<SPDeclassification>();
                        this.WriteErrorLog("SharePoint", "Count " + profile.Count().ToString());
                        foreach (ClassificationRequest classificationGroup in profile)
                        {
                                SPDeclassification objSPDeclassification = new SPDeclassification();
                                objSPDeclassification.ContentType = classificationGroup.ContentType;
                                objSPDeclassification.ListItemId = classificationGroup.ItemID;
                                objSPDeclassification.ListName = classificationGroup.ListName;
                                objSPDeclassification.ProfileId = classificationGroup.ProfileId;
                                objSPDeclassification.SiteCollectionURL = classificationGroup.SiteCollectionURL;
                                objSPDeclassification.WebURL = classificationGroup.WebURL;
                                objSPDeclassification.AbsolutePath = classificationGroup.AbsolutePath;
                                objSPDeclassification.CentralAdminURL = classificationGroup.CentralAdminURL;
                                objSPDeclassification.ObjectName = classificationGroup.ObjectName;
                                objSPDeclassification.ObjectType = classificationGroup.ObjectType;
                                objSPDeclassification.ListItemName = classificationGroup.ItemName;

                                objSPDeclassificationList.Add(objSPDeclassification);
                        }
                        if (objSPDeclassificationList.Count > 0)
                        {
                            string strProfileId = profile.ElementAt(0).ProfileId;
                            this.WriteErrorLog("SharePoint", "Call StartDeclassification for ProfileID: " + strProfileId);
                            objSPREDEClassification.DeClassifySP(objSPDeclassificationList, _profileInfo);
                            this.WriteErrorLog("Sharepoint", "Complete StartDeclassification for ProfileID: " + strProfileId);
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                this.WriteErrorLog("Sharepoint", "Error " + Err.Message);
            }
        }

        /// <summary>
        /// OD counterpart of SPDeclassify, calling ODREDEClassification.DeClassifyOD; logs go to
        /// OneDrive.txt.
        /// </summary>
        private void ODDeclassify(ODDeclassifyRequestCollection objDeclassifySelected)
        {
            try
            {
                if (objDeclassifySelected != null)
                {
                    var profiles = from prof in objDeclassifySelected.ClassificationDetails.ToList()
                                   group prof by prof.ProfileId;

                    ODREDEClassification objODREDEClassification = new ODREDEClassification();

                    foreach (var profile in profiles)
                    {
                        List<ODDeclassification> objODDeclassificationList = new List<ODDeclassification>();
                        this.WriteErrorLog("OneDrive", "Count " + profile.Count().ToString());
                        foreach (ClassificationRequest classificationGroup in profile)
                        {
                            ODDeclassification objODDeclassification = new ODDeclassification();
                            objODDeclassification.ContentType = classificationGroup.ContentType;
                            objODDeclassification.ListItemId = classificationGroup.ItemID;
                            objODDeclassification.ListName = classificationGroup.ListName;
                            objODDeclassification.ProfileId = classificationGroup.ProfileId;
                            objODDeclassification.SiteCollectionURL = classificationGroup.SiteCollectionURL;
                            objODDeclassification.WebURL = classificationGroup.WebURL;
                            objODDeclassification.AbsolutePath = classificationGroup.AbsolutePath;
                            objODDeclassification.CentralAdminURL = classificationGroup.CentralAdminURL;
                            objODDeclassification.ObjectName = classificationGroup.ObjectName;
                            objODDeclassification.ObjectType = classificationGroup.ObjectType;
                            objODDeclassification.ListItemName = classificationGroup.ItemName;

                            objODDeclassificationList.Add(objODDeclassification);
                        }
                        if (objODDeclassificationList.Count > 0)
                        {
                            string strProfileId = profile.ElementAt(0).ProfileId;
                            this.WriteErrorLog("OneDrive", "Call StartODDeclassification for ProfileID: " + strProfileId);
                            objODREDEClassification.DeClassifyOD(objODDeclassificationList, _profileInfo);
                            this.WriteErrorLog("OneDrive", "Complete StartODDeclassification for ProfileID: " + strProfileId);
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                this.WriteErrorLog("OneDrive", "Error " + Err.Message);
            }
        }

        /// <summary>
        /// Dropbox counterpart, copying the file-oriented fields and calling
        /// DropBoxREDEClassification.DeClassifyODDropBox; logs go to Dropbox.txt.
        /// </summary>
        private void DropboxDeclassify(DropboxDeclassifyRequestCollection objDeclassifySelected)
        {
            try
            {
                if (objDeclassifySelected != null)
                {
                    var profiles = from prof in objDeclassifySelected.ClassificationDetails.ToList()
                                   group prof by prof.ProfileId;

                    DropBoxREDEClassification objDropboxREDEClassification = new DropBoxREDEClassification();

                    foreach (var profile in profiles)
                    {
                        List<DropBoxDeclassification> objDropboxDeclassificationList = new List<DropBoxDeclassification>();
                        this.WriteErrorLog("Dropbox", "Count " + profile.Count().ToString());
                        foreach (ClassificationRequest classificationGroup in profile)
                        {
                            DropBoxDeclassification objDropboxDeclassification = new DropBoxDeclassification();
                            objDropboxDeclassification.ProfileId = classificationGroup.ProfileId;
                            objDropboxDeclassification.FolderName = classificationGroup.FolderName;
                            objDropboxDeclassification.ServerName = classificationGroup.ServerName;
                            objDropboxDeclassification.FileId = classificationGroup.FileId;
                            objDropboxDeclassification.FileName = classificationGroup.FileName;
                            objDropboxDeclassification.ObjectType = classificationGroup.ObjectType;
                            objDropboxDeclassification.ContentType = classificationGroup.ContentType;
                            objDropboxDeclassification.FilePath = classificationGroup.FilePath;
                            objDropboxDeclassificationList.Add(objDropboxDeclassification);
                        }
                        if (objDropboxDeclassificationList.Count > 0)
                        {
                            string strProfileId = profile.ElementAt(0).ProfileId;
                            this.WriteErrorLog("Dropbox", "Call StartODDeclassification for ProfileID: " + strProfileId);
                            objDropboxREDEClassification.DeClassifyODDropBox(objDropboxDeclassificationList, _profileInfo);
                            this.WriteErrorLog("Dropbox", "Complete StartODDeclassification for ProfileID: " + strProfileId);
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                this.WriteErrorLog("Dropbox", "Error " + Err.Message);
            }
        }

        /// <summary>
        /// Writes one tblExchErrorInfo row per distinct MailPath with the given message, escaped,
        /// and type DCEX; failures are swallowed.
        /// </summary>
        private void InsertExchFailedInformation(int iProfileID, List<ExchDeclassificationDetail> pExchDeclassificationDetail,String ErrorMSG)
        {
            try
            {
                foreach (var grp in pExchDeclassificationDetail.ToList().GroupBy(x => x.MailPath))
                {
                    ExchDeclassificationDetail curFile = grp.FirstOrDefault();
                    if (curFile != null)
                    {
                        DateTime dtTmp = DateTime.Now;
                        string strTime = dtTmp.ToString("yyyy") + "-" + dtTmp.ToString("MM") + "-" + dtTmp.ToString("dd") + " " + dtTmp.ToString("HH") + ":" + dtTmp.ToString("mm") + ":" + dtTmp.ToString("ss");
                        string query = string.Format(@"INSERT INTO [tblExchErrorInfo] (ClassifierType, AgentServer, MailPath, ErrorMessage, errorTime, Criticality, ExchangeServer,
                                                                ProfileId,ItemGUID,Subject,MailboxName,ReservedDateTime)
                                                                Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7} ,N'{8}',N'{9}',N'{10}',N'{11}') {12}", "DCEX",
                                                            Environment.MachineName, EscapeSqlValue(curFile.MailPath), EscapeSqlValue(ErrorMSG), strTime, "", EscapeSqlValue(curFile.ExchangeServer), iProfileID, curFile.GUID, EscapeSqlValue(curFile.Subject), EscapeSqlValue(curFile.MailBoxName),curFile.ReceiveDate,Environment.NewLine);
                        ExecuteCommand(query);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Declassifies file-server entries grouped by server and path: finds the profile, maps the
        /// path to UNC, logs on, reads the lp_ddc stream (or linux attribute), drops the patterns
        /// named by the request, writes the stream back and queues an UPDATE or DELETE of the
        /// file's RiskAnalysis row. Each failure becomes a tblErrorInfo row and moves on to the
        /// next path; impersonation from one path is undone before the next and at the end.
        /// </summary>
        private void Declassify(DeclassifyRequestCollection objDeclassifySelected)
        {
            if (objDeclassifySelected != null)
            {
                // No indentation or newline handling, so the re-serialized pattern XML is written
                // back as one line.
                XmlWriterSettings xmlWriterSetting = new XmlWriterSettings();
                xmlWriterSetting.Indent = false;
                xmlWriterSetting.NewLineHandling = NewLineHandling.None;
                WindowsImpersonationContext impersonatedUser = null;

                foreach (var fileServerName in objDeclassifySelected.ClassificationDetails.ToList().GroupBy(x => x.FileServer))
                {
                    string strFileServer = fileServerName.Key;

                    foreach (var classificationGroup in fileServerName.ToList().GroupBy(x => x.FilePath))
                    {
                        // Impersonation from the previous path is undone first, so each path
                        // starts under the process identity that the Directory.Exists test below
                        // relies on.
                        if (impersonatedUser != null)
                        {
                            impersonatedUser.Undo();
                            impersonatedUser = null;
                        }
                        string strFIlePath = classificationGroup.Key;
                        List<TempVsPattern> tempVsPattern = new List<TempVsPattern>();
                        string strLpComp = string.Empty;
                        bool hasMonetaryValue = false;
                        string profileId = classificationGroup.FirstOrDefault().ProfileId;
                        // A non-numeric profile ID throws here; Declassify has no catch around it,
                        // so the exception ends the worker pass.
                        int nprofid = Int32.Parse(profileId);
                        var prfExt = this._profileInfo.Value.AsEnumerable().Where(profile => profile.ProfileID == nprofid);

                        XMLManager.Profile curProfExt = null;

                        //Lets find an extended profile whose profile ID matches the profile id of the request
                        if (prfExt.FirstOrDefault() == null)
                        {
                                //Instead of loading extended profile and matching id, just find the profile whose server matches
                                curProfExt = this._profileInfo.Value.AsEnumerable().Where(profile => profile.Dataset.Sharefolders[0].Server.Equals(classificationGroup.FirstOrDefault().FileServer)).FirstOrDefault();
                                // The fallback by server looks only at the first share folder's
                                // Server: an exact match on the request's server first, then a
                                // case-insensitive match on the GetIPorHost conversion.
                                if (curProfExt == null)
                                {
                                    //The server may be stored as ip in the profile, so also try the resolved ip or host name.
                                    string strFileServerIP = GetIPorHost(classificationGroup.FirstOrDefault().FileServer);
                                    if (!string.IsNullOrEmpty(strFileServerIP))
                                    {
                                        curProfExt = this._profileInfo.Value.AsEnumerable().Where(profile => profile.Dataset.Sharefolders[0].Server.Equals(strFileServerIP, System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                                    }
                                }
                        }
                        else
                        {
                            curProfExt = prfExt.FirstOrDefault();
                        }

                        // No profile: every entry of the path group becomes an INSERT with type
                        // DC, joined into one command; this block uses MM/dd/yyyy and quotes the
                        // profile ID.
                        if (curProfExt == null )
                        {
                            string strErrorMsg = string.Empty;
                            foreach (var itrFiles in classificationGroup.ToList())
                            {
                                string FIlePath = itrFiles.FilePath;

                                System.DateTime today = System.DateTime.Now;
                                string strSQLDateTime = today.ToString("MM") + "/" + today.ToString("dd") + "/" + today.ToString("yyyy") + " " + today.ToString("HH") + ":" + today.ToString("mm") + ":" + today.ToString("ss");
                                strErrorMsg += String.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                        VALUES (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', N'{7}') {8}", "DC", Environment.MachineName, EscapeSqlValue(FIlePath), "Could not declassify file. No matching profile found.", strSQLDateTime, "",
                                                        EscapeSqlValue(classificationGroup.FirstOrDefault().FileServer), EscapeSqlValue(itrFiles.ProfileId), Environment.NewLine);
                            }
                            ExecuteCommand(strErrorMsg);
                        }
                        else
                        {
                            // The chosen profile now drives GetCentralDbConnString and the linux
                            // branches below.
                            m_ObjProfileExt = curProfExt;
                            m_ComponentType = curProfExt.Dataset.Component;
                            // Unreachable server gives a resolve error for the path group; for
                            // netapp the group's first entry supplies the reported server,
                            // otherwise the group key, both coming from the same FileServer
                            // grouping.
                            if (!PingIP(strFileServer))
                            {
                                string strFileServer_Name = "";
                                if (curProfExt.Dataset.Component.Equals("netapp", StringComparison.OrdinalIgnoreCase))
                                {
                                    strFileServer_Name = classificationGroup.FirstOrDefault().FileServer;
                                }
                                else
                                {
                                    strFileServer_Name = strFileServer;
                                }
                                DateTime CurrentDateTime = DateTime.Now;
                                string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not declassify file. Could not resolve network path.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer_Name), profileId, Environment.NewLine);

                                ExecuteCommand(query);
                                continue;
                            }
                            string FilePath_UNC = string.Empty;

                            // An empty component is handled as windows.
                            if (string.IsNullOrEmpty(curProfExt.Dataset.Component) || string.Compare(curProfExt.Dataset.Component, "windows", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                try
                                {
                                    // Maps through WMI (the four-argument overload decrypts the
                                    // password), then converts the leading \\ into the long-path
                                    // prefix: \\srv\docs\a.txt becomes \\?\UNC\srv\docs\a.txt.
                                    FilePath_UNC = GetFileUncPath(strFIlePath, strFileServer,
                                        curProfExt.Dataset.Username, curProfExt.Dataset.Password).Replace(@"\\",@"\\?\UNC\");

                                    // From the mapped path, strFIlePath is cut to the share root,
                                    // \\srv\docs, used below for the connection test and the
                                    // folder name.
                                    string strTmpCheckpath = FilePath_UNC.Replace(@"\\?\UNC\", @"\\");
                                    if (strTmpCheckpath.StartsWith(@"\\"))
                                    {
                                        string[] TmpCheckpath = strTmpCheckpath.TrimStart('\\').Split('\\');
                                        if (TmpCheckpath.Count() > 1)
                                        {
                                            strFIlePath = @"\\" + TmpCheckpath[0] + @"\" + TmpCheckpath[1];
                                        }
                                    }
                                }
                                catch (Exception err)
                                {
                                    WriteErrorLog("DeClassification", "GetFileUncPath : " + err.Message);
                                    // RPC failures become an unavailable-server row and others a
                                    // resolve row; the path group is then skipped.
                                    if (err.Message.Contains("The RPC server is unavailable"))
                                    {
                                        DateTime CurrentDateTime = DateTime.Now;
                                        string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                        string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not declassify file. File server is unavailable.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                        ExecuteCommand(query);
                                        continue;
                                    }
                                    DateTime CurrentDateTime1 = DateTime.Now;
                                    string strSQLDateTime1 = CurrentDateTime1.ToString("yyyy") + "-" + CurrentDateTime1.ToString("MM") + "-" + CurrentDateTime1.ToString("dd") + " " + CurrentDateTime1.ToString("HH") + ":" + CurrentDateTime1.ToString("mm") + ":" + CurrentDateTime1.ToString("ss");
                                    string query1 = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not declassify file. Could not resolve network path.", strSQLDateTime1, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);

                                    ExecuteCommand(query1);
                                    continue;
                                }

                            }
                            else if ((string.Compare(curProfExt.Dataset.Component, "unix", StringComparison.OrdinalIgnoreCase) == 0) || (string.Compare(curProfExt.Dataset.Component, "linux", StringComparison.OrdinalIgnoreCase) == 0))
                            {
                                try
                                {
                                    // Unix and linux: log on, list the server's shares and map the
                                    // request's logical path to a share path with
                                    // GetSharePathFromLogicalPathInLinuxAndUnix.
                                    MakeTempConnection(strFileServer, curProfExt.Dataset.Username, curProfExt.Dataset.Password);
                                    GetClusterSharePath(strFileServer);
                                    FilePath_UNC = GetSharePathFromLogicalPathInLinuxAndUnix(classificationGroup.Key);
                                    string strTmpCheckpath = FilePath_UNC.Replace(@"\\?\UNC\", @"\\");
                                    if (strTmpCheckpath.StartsWith(@"\\"))
                                    {
                                        string[] TmpCheckpath = strTmpCheckpath.TrimStart('\\').Split('\\');
                                        if (TmpCheckpath.Count() > 1)
                                        {
                                            strFIlePath = @"\\" + TmpCheckpath[0] + @"\" + TmpCheckpath[1];
                                        }
                                    }
                                }
                                catch (Exception Err)
                                {
                                    DateTime CurrentDateTime = DateTime.Now;
                                    string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                    string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not declassify file. Could not resolve network path.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                    ExecuteCommand(query);
                                    continue;
                                }
                            }
                            else
                            {
                                // Other components use the request path unchanged.
                                FilePath_UNC = classificationGroup.Key;
                            }
                            try
                            {
                                // s_Name becomes the folder inside the share passed to the
                                // connection call: \\srv\docs gives docs, and \\srv\docs\x.txt
                                // also gives docs because a last part with a dot is dropped as a
                                // file name.
                                string s_Name = "";
                                string s_SharePath = strFIlePath;
                                if (s_SharePath.StartsWith(@"\\"))
                                {
                                    string[] s_Path = s_SharePath.TrimStart('\\').Split('\\');

                                    for (int i_Index = 1; i_Index < s_Path.Count(); i_Index++)
                                    {
                                        s_Name = s_Name + @"\" + s_Path[i_Index];
                                    }
                                    if (s_Path.Last().Contains("."))
                                    {
                                        WriteErrorLog("DeClassification", "Folder Path contain file name : " + s_Name);
                                        s_Name = s_Name.Replace(@"\" + s_Path.Last(), "");
                                        WriteErrorLog("DeClassification", "Remove Folder Path contain file name : " + s_Name);
                                    }
                                    s_Name = s_Name.TrimStart('\\');
                                }
                                else
                                {
                                    s_Name = s_SharePath;
                                }


                                Connection Connection = new Connection();
                                ErrorDetail objErrorDetail = new ErrorDetail();
                                string result = "";
                                int logonCode = 0;

                                string[] NetUser = curProfExt.Dataset.Username.Split('\\');
                                
                                try
                                {
                                    // Decrypts in place on the profile object in the shared list,
                                    // so later requests see the decrypted text; a later decryption
                                    // attempt that fails leaves it unchanged.
                                    curProfExt.Dataset.Password = global::PelneZa.Common.DecryptString(curProfExt.Dataset.Password);
                                }
                                catch (Exception err)
                                {
                                    if (err.Message.Contains("Could not find any recognizable digits."))
                                        curProfExt.Dataset.Password = curProfExt.Dataset.Password;
                                }

                                // Stored for the SSH connection opened further down when the
                                // component is linux.
                                m_LinuxIP = strFileServer;
                                m_LinuxUserWithDomainName = curProfExt.Dataset.Username;
                                m_LinuxPassword = curProfExt.Dataset.Password;

                                bool bIsMakeConnection = false;
                                try
                                {
                                    // If the share root is already reachable as the current
                                    // identity no logon happens; otherwise, or if the check
                                    // throws, the profile account logs on.
                                    if (System.IO.Directory.Exists(s_SharePath))
                                    {
                                        WriteErrorLog("DeClassification", "Do not make Connection : " + s_SharePath);
                                    }
                                    else
                                    {
                                        WriteErrorLog("DeClassification", "Make Connection : " + s_SharePath);
                                        bIsMakeConnection = true;
                                    }
                                }
                                catch (Exception Err)
                                {
                                    WriteErrorLog("DeClassification", "error  : " + Err.Message);
                                    bIsMakeConnection = true;
                                }
                                if (bIsMakeConnection)
                                {
                                    IntPtr pExistingTokenHandle = IntPtr.Zero;

                                    string DomainName = "";

                                    if (NetUser.First().Contains("."))
                                    {
                                        DomainName = NetUser.First().Remove((NetUser.First().LastIndexOf(NetUser.First().Split('.').Last())));
                                        DomainName = DomainName.TrimEnd('.');
                                    }
                                    else
                                    {
                                        DomainName = NetUser.First();
                                    }

                                    // Uses the LogonUser import of DistributedClassification with
                                    // the same arguments as MakeTempConnection; a failed logon
                                    // writes no row and processing continues without
                                    // impersonation.
                                    if (DistributedClassification.LogonUser(NetUser.Last(), DomainName.TrimEnd('.'), curProfExt.Dataset.Password, 9, 0, ref pExistingTokenHandle) != 0)
                                    {
                                        WindowsIdentity newId = new WindowsIdentity(pExistingTokenHandle);
                                        // The raw token from LogonUser is wrapped and disposed at
                                        // once, closing that handle after the WindowsIdentity has
                                        // been built from it; the identity is then impersonated
                                        // until the next path or the end.
                                        new Microsoft.Win32.SafeHandles.SafeAccessTokenHandle(pExistingTokenHandle).Dispose();
                                        impersonatedUser = newId.Impersonate();
                                        WriteErrorLog("DeClassification", "FolderName : " + s_Name);
                                        Connection.CheckOrCreateConnection(NetUser.First(), NetUser.Last(), curProfExt.Dataset.Password, strFileServer, ref result, s_Name, ref logonCode, ref objErrorDetail);
                                        WriteErrorLog("DeClassification", "Logon code : " + logonCode.ToString());
                                        // Codes 0, 1219 and 71 from the connection call are
                                        // accepted; any other writes a resolve error row and skips
                                        // the path.
                                        switch (logonCode)
                                        {

                                            case 0:
                                                break;
                                            case 1219:
                                                break;
                                            case 71:
                                                break;
                                            default:
                                                DateTime CurrentDateTime = DateTime.Now;
                                                string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                                string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not declassify file. Could not resolve network path.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);

                                                ExecuteCommand(query);
                                                    WriteErrorLog("DeClassification", "Logon Error code : " + logonCode.ToString());
                                                continue;
                                        }
                                    }
                                }
                            }
                            catch (Exception Err1)
                            {
                                DateTime CurrentDateTime = DateTime.Now;
                                string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not declassify file. File server is unavailable.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                ExecuteCommand(query);
                                WriteErrorLog("DeClassification", "Logon Error : " + Err1.Message);
                                continue;
                            }

                            // When the long-path form is not found, the plain UNC form is tried,
                            // with \\ prepended when the path lacks a leading backslash, as
                            // srv\docs\a.txt becomes \\srv\docs\a.txt.
                            if (!System.IO.File.Exists(FilePath_UNC))
                            {
                                FilePath_UNC = FilePath_UNC.Replace(@"\\?\UNC\", @"\\");
                                if (!FilePath_UNC.StartsWith("\\"))
                                {
                                    FilePath_UNC = FilePath_UNC.TrimStart('\\');
                                    FilePath_UNC = @"\\" + FilePath_UNC;
                                }
                                try
                                {
                                    FileInfo objFileInfo = new FileInfo(FilePath_UNC);
                                    // Reading IsReadOnly throws for a path that cannot be reached,
                                    // and the catch below reports that as access denied.
                                    bool bIsReadOnly = objFileInfo.IsReadOnly;
                                    if (!System.IO.File.Exists(FilePath_UNC))
                                    {
                                        // Still absent: a not-found row is written and the file's
                                        // RiskAnalysis row is deleted directly, not through the
                                        // queue.
                                        string strEscapedFilePath = classificationGroup.Key.Replace("'", "''");

                                        DateTime CurrentDateTime = DateTime.Now;
                                        string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                        string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, strEscapedFilePath, "Could not declassify file. Selected file could not be found.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                        ExecuteCommand(query);
                                        DeleteInsensitiveFile(classificationGroup.Key);
                                        WriteErrorLog("DeClassification", "File Path 1 : " + FilePath_UNC);
                                        continue;
                                    }
                                }
                                catch (Exception Err)
                                {
                                    DateTime CurrentDateTime = DateTime.Now;
                                    string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                    string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not declassify file. Access to the path is denied.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                    ExecuteCommand(query);
                                    WriteErrorLog("DeClassification", "File Path 1 : " + FilePath_UNC);
                                    continue;
                                }
                            }
                            string strLpDdc = "";
                            SshClient objSSHClient = null;
                            // linux reads the lp_ddc attribute over a new SSH connection, closed
                            // at the end of this path; other components read the lp_ddc alternate
                            // stream.
                            if (m_ComponentType == "linux")
                            {
                                objSSHClient = m_ObjLinuxExtAttribute.LinuxSSHConnection(m_LinuxIP, m_LinuxUserWithDomainName, m_LinuxPassword);
                                strLpDdc = m_ObjLinuxExtAttribute.GetAttribute(objSSHClient, classificationGroup.Key, "lp_ddc");
                            }
                            else
                            {
                                strLpDdc = PInvokeWin32Api.ReadAlternateStream(FilePath_UNC, "lp_ddc");
                            }
                            WriteErrorLog("DeClassification", strLpDdc);
                            // A stream holding exactly <ps></ps> queues deletion of the file's
                            // RiskAnalysis row, and nothing is written back.
                            if (strLpDdc == "<ps></ps>")
                            {
                                string query = "Delete FROM RiskAnalysis Where FilePath = N'" + EscapeSqlValue(classificationGroup.Key) + "'";

                                WriteErrorLog("DeClassification", "Declassify  :=> " + query);
                                if(!_removedTagsList.Value.Contains(query))
                                    this._removedTagsList.Value.Enqueue(query);
                            }
                            else
                            {
                                // Last write time before any write, set back after the streams are
                                // rewritten.
                                var strOr = System.IO.File.GetLastWriteTime(FilePath_UNC);
                                bool bIsSqlCom = false;

                                // An empty stream, or the zero-bytes read message, queues the same
                                // deletion; the duplicate check keeps a single copy of it.
                                if (strLpDdc == string.Empty || strLpDdc.Equals("ReadFile() returned true but read zero bytes"))
                                {
                                    foreach (var itrFiles in classificationGroup.ToList())
                                    {

                                        lock (_removedTagsList.Value)
                                        {
                                            string query = "Delete FROM RiskAnalysis Where FilePath = N'" + EscapeSqlValue(classificationGroup.Key) + "'";

                                            WriteErrorLog("DeClassification", "Declassify 1  :=> " + query);
                                            if(!_removedTagsList.Value.Contains(query))
                                                this._removedTagsList.Value.Enqueue(query);
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var itrFiles in classificationGroup.ToList())
                                    {
                                        try
                                        {
                                            // A read error text containing "cannot find the file"
                                            // is recorded as access denied for this entry.
                                            if (strLpDdc.Contains("cannot find the file"))
                                            {
                                                DateTime CurrentDateTime = DateTime.Now;
                                                string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                                string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(itrFiles.FilePath), "Could not declassify file. Access to the path is denied.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                                ExecuteCommand(query);
                                                continue;
                                            }
                                            if (!File.Exists(FilePath_UNC))
                                            {
                                                FilePath_UNC = FilePath_UNC.Replace(@"\\?\UNC\", @"\\");
                                                if (!FilePath_UNC.StartsWith(@"\\"))
                                                {
                                                    FilePath_UNC = FilePath_UNC.TrimStart('\\');
                                                    FilePath_UNC = @"\\" + FilePath_UNC;
                                                }
                                                if (!File.Exists(FilePath_UNC))
                                                {
                                                    DateTime CurrentDateTime = DateTime.Now;
                                                    string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                                    string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(itrFiles.FilePath), "Could not declassify file. Selected file could not be found.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                                    ExecuteCommand(query);
                                                    DeleteInsensitiveFile(itrFiles.FilePath);
                                                    WriteErrorLog("DeClassification", "File Path 2 : " + FilePath_UNC);
                                                    continue;
                                                }
                                            }
                                            // Malformed stream XML throws out of Deserialize and
                                            // is only logged by the per-entry catch.
                                            XmlSerializer xmlSerializerPatternCollection = new XmlSerializer(typeof(PatternCollection));
                                            PatternCollection objPatternCollection = null;
                                            using (StringReader textReader = new StringReader(strLpDdc))
                                            {
                                                objPatternCollection = (PatternCollection)xmlSerializerPatternCollection.Deserialize(textReader);
                                                if (textReader.ReadToEnd().Contains("cannot find the file"))
                                                {
                                                    DateTime CurrentDateTime = DateTime.Now;
                                                    string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                                    string query = string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(itrFiles.FilePath), "Could not declassify file. Access to the path is denied.", strSQLDateTime, "",
                                                            EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                                    ExecuteCommand(query);
                                                    continue;
                                                }
                                            }

                                            // The stream is read a second time to see whether it
                                            // contains <mv>, which decides whether an lp_comp
                                            // stream is rebuilt.
                                            if (m_ComponentType == "linux")
                                            {
                                                hasMonetaryValue = m_ObjLinuxExtAttribute.GetAttribute(objSSHClient, classificationGroup.Key, "lp_ddc").Contains("<mv>");
                                            }
                                            else
                                            {
                                                hasMonetaryValue = PInvokeWin32Api.ReadAlternateStream(FilePath_UNC, "lp_ddc").Contains("<mv>");
                                            }

                                            // Builds, per profile template, the distinct names of
                                            // patterns reachable through its tags; templates or
                                            // tags without lists contribute nothing.
                                            if (curProfExt.Templates != null & hasMonetaryValue)
                                            {
                                                for (int j = 0; j < curProfExt.Templates.TemplateList.Count(); j++)
                                                {
                                                    TempVsPattern objTempVsPattern = new TempVsPattern();
                                                    objTempVsPattern.Temp = curProfExt.Templates.TemplateList[j].Name;
                                                    objTempVsPattern.Pattern = new List<string>();
                                                    if (curProfExt.Templates.TemplateList[j].Tags != null)
                                                    {
                                                        for (int k = 0; k < curProfExt.Templates.TemplateList[j].Tags.TagList.Count(); k++)
                                                        {
                                                            if (curProfExt.Templates.TemplateList[j].Tags.TagList[k].Patterns != null)
                                                            {
                                                                for (int l = 0; l < curProfExt.Templates.TemplateList[j].Tags.TagList[k].Patterns.PatternList.Count(); l++)
                                                                {
                                                                    if (!objTempVsPattern.Pattern.Contains(curProfExt.Templates.TemplateList[j].Tags.TagList[k].Patterns.PatternList[l].Name))
                                                                    {
                                                                        objTempVsPattern.Pattern.Add(curProfExt.Templates.TemplateList[j].Tags.TagList[k].Patterns.PatternList[l].Name);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    tempVsPattern.Add(objTempVsPattern);
                                                }
                                            }
                                            if (!ProfileExtension.IsNull(objPatternCollection))
                                            {
                                                bIsSqlCom = true;

                                                List<PatternDDC> apPatternList = objPatternCollection.Patterns.ToList();
                                                //To determine whether last pattern matches were removed, we do not take a decision at pattern count level
                                                //We check the number of pattern matches, if it s 0 after declassification is completed we can be 100% sure
                                                //that there are no matches in document.
                                                foreach (ClassificationRequest objClassificationDet in classificationGroup)
                                                {
                                                    // Removes every pattern whose name equals a content
                                                    // type in the group, ignoring case: patterns A, B
                                                    // and C with requests A and C leave B.
                                                    apPatternList = apPatternList.Where(x => !x.Name.Equals(objClassificationDet.ContentType, System.StringComparison.OrdinalIgnoreCase)).ToList();
                                                }

                                                if (hasMonetaryValue)
                                                {
                                                    // lp_comp text: <crm><cps>, one <t> per distinct
                                                    // template of the remaining patterns, then totals of
                                                    // RiskLevel times Count, MonetaryValue times Count
                                                    // and Count. Example: pattern B in template T with
                                                    // Count 3, RiskLevel 2 and MonetaryValue 10 gives
                                                    // <crm><cps><t>T</t></cps><rlt>6</rlt><mvt>30</mvt><count>3</count></crm>.
                                                    strLpComp = "<crm><cps>";
                                                    long n_Rlevel = 0, n_Mvalue = 0, Totalcount = 0;
                                                    List<string> List_Of_Templates = new List<string>();
                                                    if (apPatternList.Count != 0)
                                                    {
                                                        foreach (PatternDDC objPatternDDC in apPatternList)
                                                        {
                                                            string s_Templates = string.Empty;
                                                            foreach (TempVsPattern itrTempVsPattern in tempVsPattern)
                                                            {
                                                                if (itrTempVsPattern.Pattern.Contains(objPatternDDC.Name))
                                                                {
                                                                    s_Templates = s_Templates + itrTempVsPattern.Temp + ", ";
                                                                    if (!List_Of_Templates.Contains(itrTempVsPattern.Temp))
                                                                    {
                                                                        List_Of_Templates.Add(itrTempVsPattern.Temp);
                                                                        strLpComp = strLpComp + "<t>" + itrTempVsPattern.Temp + "</t>";
                                                                    }
                                                                }
                                                            }
                                                            // Templates are joined as T1, T2 after dropping the
                                                            // trailing comma and space.
                                                            s_Templates = s_Templates.TrimEnd(' ');
                                                            s_Templates = s_Templates.TrimEnd(',');
                                                            objPatternDDC.Templates = s_Templates;
                                                            n_Mvalue = n_Mvalue + Convert.ToInt64(objPatternDDC.MonetaryValue) * objPatternDDC.Count;
                                                            n_Rlevel = n_Rlevel + Convert.ToInt64(objPatternDDC.RiskLevel) * objPatternDDC.Count;
                                                            Totalcount = Totalcount + objPatternDDC.Count;
                                                        }
                                                        strLpComp = strLpComp + "</cps><rlt>" + n_Rlevel.ToString() + "</rlt><mvt>" + n_Mvalue.ToString() + "</mvt><count>" + Totalcount.ToString() + "</count></crm>";
                                                    }
                                                }

                                                objPatternCollection.Patterns = apPatternList.ToArray();

                                                using (StringWriter stringWriter1 = new StringWriter())
                                                {
                                                    System.Xml.XmlWriter xmlWriter1 = XmlWriter.Create(stringWriter1, xmlWriterSetting);
                                                    XmlSerializerNamespaces objXmlSerializerNamespaces = new XmlSerializerNamespaces();
                                                    objXmlSerializerNamespaces.Add(string.Empty, string.Empty);
                                                    xmlSerializerPatternCollection.Serialize(xmlWriter1, objPatternCollection);

                                                    // Namespace attributes and the UTF-16 XML
                                                    // declaration are stripped, and <ps  > is turned
                                                    // back into <ps> after the removed attributes leave
                                                    // their spaces behind.
                                                    strLpDdc = stringWriter1.ToString().Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "").Replace("<ps  >", "<ps>").Trim();
                                                    while (strLpDdc.Contains("<pr>"))
                                                    {
                                                        int iIndex = strLpDdc.IndexOf("<pr>");
                                                        // Each pass deletes from <pr> to the end of the
                                                        // first </pr>, five being the length of </pr>:
                                                        // <pr>x</pr> at index 0 has its </pr> at 5, so 5 - 0
                                                        // + 5 = 10 characters go.
                                                        strLpDdc = strLpDdc.Remove(iIndex, strLpDdc.IndexOf("</pr>") - iIndex + 5);
                                                    }
                                                }
                                            }
                                            // Totals for the RiskAnalysis row come from the
                                            // remaining patterns: counts summed, MonetaryValue and
                                            // RiskLevel each weighted by Count, names and
                                            // templates joined with semicolons.
                                            long objPatternCount = 0, totalMonetaryValue = 0, totalRisklevel = 0;
                                            string tmpContentType = "";
                                            string tmpcount = "", tmpMonetaryValue = "", tmpRisklevel = "";
                                            string tmpListTemplates = "";
                                            List<string> tmpTemplatesList = new List<string>();
                                            List<string> String_Found_Templates = new List<string>();
                                            foreach (PatternDDC objPatternDDC in objPatternCollection.Patterns)
                                            {
                                                objPatternCount += objPatternDDC.Count;
                                                // MonetaryValue goes through Convert.ToInt32 here,
                                                // so a value outside int range throws and the entry
                                                // is only logged.
                                                totalMonetaryValue += objPatternDDC.Count * Convert.ToInt32(objPatternDDC.MonetaryValue);
                                                totalRisklevel += objPatternDDC.Count * objPatternDDC.RiskLevel;
                                                tmpContentType += " ; " + objPatternDDC.Name;
                                                tmpcount = tmpcount + " ; " + objPatternDDC.Count.ToString();
                                                tmpMonetaryValue = tmpMonetaryValue + " ; " + objPatternDDC.MonetaryValue;
                                                tmpRisklevel = tmpRisklevel + " ; " + objPatternDDC.RiskLevel.ToString();
                                                // Each pattern's template list is split on commas;
                                                // the distinct parts are joined with " ; " below.
                                                string[] arrTemplates = objPatternDDC.Templates.Split(',');
                                                String_Found_Templates.AddRange(arrTemplates);
                                                tmpListTemplates = tmpListTemplates + ";" + objPatternDDC.Templates;
                                            }
                                            // Trimming semicolons and spaces from the start
                                            // removes the leading separator: " ; A ; B" becomes "A
                                            // ; B".
                                            char[] spliter = { ';', ' ' };

                                            tmpTemplatesList.AddRange(String_Found_Templates.Distinct());
                                            tmpContentType = tmpContentType.TrimStart(spliter);
                                            tmpcount = tmpcount.TrimStart(spliter);
                                            tmpMonetaryValue = tmpMonetaryValue.TrimStart(spliter);
                                            tmpRisklevel = tmpRisklevel.TrimStart(spliter);
                                            tmpListTemplates = string.Join(" ; ", tmpTemplatesList);

                                            tmpContentType = tmpContentType.Replace("'", "''");
                                            tmpListTemplates = tmpListTemplates.Replace("'", "''");
                                            // Apostrophes in the names, templates and path are
                                            // doubled before the text goes into N'...' literals.
                                            string FilePath = classificationGroup.Key.Replace("'", "''");

                                            string updateQuery = "";
                                            // Nothing left means the row is deleted; otherwise it
                                            // is updated with the new totals, the numbers placed
                                            // unquoted.
                                            if (tmpContentType == "" && tmpListTemplates == "" && totalRisklevel == 0 && totalMonetaryValue == 0)
                                            {
                                                updateQuery = "Delete FROM RiskAnalysis Where FilePath = N'" + FilePath + "'";
                                            }
                                            else
                                            {
                                                updateQuery = "UPDATE RiskAnalysis SET ClassificationType = N'" + tmpContentType + "', RiskLevel = " + totalRisklevel + ", MonetaryValue = " + totalMonetaryValue + " ,Count =  " + objPatternCount + " ,Compliance = N'" + tmpListTemplates + "' Where FilePath = N'" + FilePath + "'";
                                            }
                                            WriteErrorLog("DeClassification", "UpdateQuery :->    " + updateQuery);
                                            FileInfo objFileInfoRo = new FileInfo(FilePath_UNC);
                                            // A read-only file gets no queued statement; once a
                                            // statement is queued the loop over entries stops,
                                            // since the statement depends only on the group as a
                                            // whole.
                                            if (!objFileInfoRo.IsReadOnly)
                                            {
                                                lock (this._removedTagsList.Value)
                                                {
                                                    if (!_removedTagsList.Value.Contains(updateQuery))
                                                    {
                                                        this._removedTagsList.Value.Enqueue(updateQuery);
                                                        break;

                                                    }
                                                }
                                            }

                                        }
                                        catch (Exception Err)
                                        {
                                            WriteErrorLog("DeClassification", "Error " + Err.Message);
                                        }
                                    }

                                    // Writes happen only when a pattern collection was parsed:
                                    // lp_ddc first, then lp_comp when <mv> was present.
                                    if (bIsSqlCom)
                                    {
                                        try
                                        {
                                            if (m_ComponentType == "linux")
                                            {
                                                m_ObjLinuxExtAttribute.SetAttribute(objSSHClient, classificationGroup.Key, "lp_ddc", strLpDdc);

                                                if (hasMonetaryValue)
                                                {
                                                    m_ObjLinuxExtAttribute.SetAttribute(objSSHClient, classificationGroup.Key, "lp_comp", strLpComp);
                                                }


                                            }
                                            else
                                            {
                                                // Stream writes go through the shared
                                                // PInvokeWin32Api instance, while reads used the
                                                // static method.
                                                _pInvokeWin32Api.Value.WriteAlternateStream(FilePath_UNC, "lp_ddc", strLpDdc);

                                                if (hasMonetaryValue)
                                                {
                                                    _pInvokeWin32Api.Value.WriteAlternateStream(FilePath_UNC, "lp_comp", strLpComp);
                                                }

                                            }

                                            if (m_ComponentType == "linux")
                                            {
                                                string LinuxOutput = m_ObjLinuxExtAttribute.GetAttribute(objSSHClient, classificationGroup.Key, "DATE_SIZE");
                                                // Reads the number between <PCHK> and </PCHK>, six
                                                // being the length of <PCHK>, adds 122 and writes
                                                // the text back with it replaced: 1000 becomes 1122.
                                                string PCHK = LinuxOutput.Substring(LinuxOutput.IndexOf("<PCHK>") + 6, LinuxOutput.IndexOf("</PCHK>") - LinuxOutput.IndexOf("<PCHK>") - 6);
                                                string PCHK_N = (Convert.ToInt64(PCHK) + 122).ToString();
                                                string NewLinuxOutput = LinuxOutput.Replace(PCHK, PCHK_N);

                                                m_ObjLinuxExtAttribute.SetAttribute(objSSHClient, classificationGroup.Key, "DATE_SIZE", NewLinuxOutput);

                                                // Last write time is set back to the value read
                                                // before the stream writes.
                                                File.SetLastWriteTime(FilePath_UNC, strOr);
                                            }
                                            else
                                            {
                                                string strOutPut = PInvokeWin32Api.ReadAlternateStream(FilePath_UNC, "date_size");
                                                // Same PCHK step on the date_size alternate stream
                                                // for non-linux components.
                                                string strPCHK = strOutPut.Substring(strOutPut.IndexOf("<PCHK>") + 6, strOutPut.IndexOf("</PCHK>") - strOutPut.IndexOf("<PCHK>") - 6);
                                                string strPCHK_N = (Convert.ToInt64(strPCHK) + 122).ToString();
                                                string strNewOutput = strOutPut.Replace(strPCHK, strPCHK_N);
                                                _pInvokeWin32Api.Value.WriteAlternateStream(FilePath_UNC, "date_size", strNewOutput);

                                                File.SetLastWriteTime(FilePath_UNC, strOr);


                                            }

                                        }
                                        catch (Exception Err)
                                        {
                                            string strErrorQuery = "";
                                            DateTime CurrentDateTime = DateTime.Now;
                                            string strSQLDateTime = CurrentDateTime.ToString("yyyy") + "-" + CurrentDateTime.ToString("MM") + "-" + CurrentDateTime.ToString("dd") + " " + CurrentDateTime.ToString("HH") + ":" + CurrentDateTime.ToString("mm") + ":" + CurrentDateTime.ToString("ss");
                                            // The error text shows the request's path rather than
                                            // the UNC path, with apostrophes doubled, and any
                                            // access message is shortened to a fixed sentence.
                                            string strErrorMessage = Err.Message.Replace(FilePath_UNC, classificationGroup.Key).Replace("'", "''");
                                            if (strErrorMessage.Contains("Access to the path"))
                                            {
                                                strErrorMessage = "Access to the path is denied.";
                                            }
                                            strErrorQuery += string.Format(@"INSERT INTO [tblErrorInfo] (ClassifierType, AgentServer, FilePath, ErrorMessage, errorTime, Criticality, FileServer, ProfileId)
                                                            Values (N'{0}', N'{1}', N'{2}', N'{3}', N'{4}', N'{5}', N'{6}', {7}) {8}", "RC", Environment.MachineName, EscapeSqlValue(classificationGroup.Key), "Could not declassify file. " + strErrorMessage, strSQLDateTime, "",
                                                          EscapeSqlValue(strFileServer), profileId, Environment.NewLine);
                                            ExecuteCommand(strErrorQuery);
                                        }
                                    }
                                }
                            }
                            if (m_ComponentType == "linux")
                            {
                                // The SSH connection is opened and closed once per path group.
                                m_ObjLinuxExtAttribute.LinuxSSHClose(objSSHClient);
                            }
                        }
                    }
                }
                if (impersonatedUser != null)
                {
                    impersonatedUser.Undo();
                }
            }
        }

        /// <summary>
        /// Deletes tblSPErrorInfo rows matching each entry's AbsolutePath and CentralAdminURL whose
        /// id is at most the entry's ClassificationId, so rows logged after the request stay.
        /// Conditions are joined by OR.
        /// </summary>
        private void DeleteSelectedSPFailedFile(SPReclassifyRequestCollection objSPReclassifySelected)
        {
            try
            {
                if (objSPReclassifySelected != null)
                {
                    string query = string.Empty, sqlstr = string.Empty;
                    for (int index = 0; index < objSPReclassifySelected.ClassificationDetails.Count(); index++)
                    {
                        // FormatSqlInteger throws for an ID that is not an integer, which skips
                        // the whole delete and logs the error.
                        sqlstr = sqlstr + " OR (AbsolutePath = N'" + objSPReclassifySelected.ClassificationDetails[index].AbsolutePath.Replace("'", "''") + "' and CentralAdminURL = N'" +
                            objSPReclassifySelected.ClassificationDetails[index].CentralAdminURL.Replace("'", "''") + "' and id <= " + FormatSqlInteger(objSPReclassifySelected.ClassificationDetails[index].ClassificationId) + ") ";
                    }
                    // Trim removes spaces, O and R from both ends, which strips the first " OR "
                    // since every condition starts with it and ends with ") "; two entries give
                    // ((...) OR (...)).
                    sqlstr = "(" + sqlstr.Trim(new char[] { ' ', 'O', 'R' }) + ")";

                    query = "delete from tblSPErrorInfo where " + sqlstr;

                    WriteErrorLog("DeClassification", "DeleteSelectedSPFailedFile  :=> " + query);
                    if (query != "")
                    {
                        ExecuteCommand(query);
                    }
                }
            }
            catch (Exception Err)
            {
                WriteErrorLog("DeleteSelectedFailedFile", "Start : " + Err.Message, "", true);
            }
        }

        /// <summary>
        /// OD counterpart, deleting from tblODErrorInfo by the same columns.
        /// </summary>
        private void DeleteSelectedODFailedFile(ODReclassifyRequestCollection objODReclassifySelected)
        {
            try
            {
                if (objODReclassifySelected != null)
                {
                    string query = string.Empty, sqlstr = string.Empty;
                    for (int index = 0; index < objODReclassifySelected.ClassificationDetails.Count(); index++)
                    {
                        sqlstr = sqlstr + " OR (AbsolutePath = N'" + objODReclassifySelected.ClassificationDetails[index].AbsolutePath.Replace("'", "''") + "' and CentralAdminURL = N'" +
                            objODReclassifySelected.ClassificationDetails[index].CentralAdminURL.Replace("'", "''") + "' and id <= " + FormatSqlInteger(objODReclassifySelected.ClassificationDetails[index].ClassificationId) + ") ";
                    }
                    sqlstr = "(" + sqlstr.Trim(new char[] { ' ', 'O', 'R' }) + ")";

                    query = "delete from tblODErrorInfo where " + sqlstr;

                    WriteErrorLog("DeClassification", "DeleteSelectedODFailedFile  :=> " + query);
                    if (query != "")
                    {
                        ExecuteCommand(query);
                    }
                }
            }
            catch (Exception Err)
            {
                WriteErrorLog("DeleteSelectedFailedFile", "Start : " + Err.Message, "", true);
            }
        }

        /// <summary>
        /// Dropbox counterpart, matching FilePath and ServerName in tblDropboxErrorInfo.
        /// </summary>
        private void DeleteSelectedDropboxFailedFile(DropboxReclassifyRequestCollection objDropboxReclassifySelected)
        {
            try
            {
                if (objDropboxReclassifySelected != null)
                {
                    string query = string.Empty, sqlstr = string.Empty;
                    for (int index = 0; index < objDropboxReclassifySelected.ClassificationDetails.Count(); index++)
                    {
                        sqlstr = sqlstr + " OR (FilePath = N'" + objDropboxReclassifySelected.ClassificationDetails[index].FilePath.Replace("'", "''") + "' and ServerName = N'" +
                            objDropboxReclassifySelected.ClassificationDetails[index].ServerName.Replace("'", "''") + "' and id <= " + FormatSqlInteger(objDropboxReclassifySelected.ClassificationDetails[index].ClassificationId) + ") ";
                    }
                    sqlstr = "(" + sqlstr.Trim(new char[] { ' ', 'O', 'R' }) + ")";
                    query = "delete from tblDropboxErrorInfo where " + sqlstr;

                    WriteErrorLog("SelectedFailedFile", "Query : " + query, "", true);
                    if (query != "")
                    {
                        ExecuteCommand(query);
                    }
                }
            }
            catch (Exception Err)
            {
                WriteErrorLog("DeleteSelectedFailedFile", "Start : " + Err.Message, "", true);
            }
        }

        /// <summary>
        /// File-server counterpart, matching FilePath and FileServer in tblErrorInfo; the id bound
        /// keeps rows written after the request.
        /// </summary>
        private void DeleteSelectedFailedFile(ReclassifyRequestCollection objReclassifySelected)
        {
            try
            {
                if (objReclassifySelected != null)
                {
                    string query = string.Empty, sqlstr = string.Empty;
                    for (int index = 0; index < objReclassifySelected.ClassificationDetails.Count(); index++)
                    {
                        sqlstr = sqlstr + " OR (FilePath = N'" + objReclassifySelected.ClassificationDetails[index].FilePath.Replace("'", "''") + "' and FileServer = N'" +
                            objReclassifySelected.ClassificationDetails[index].FileServer.Replace("'", "''") + "' and id <= " + FormatSqlInteger(objReclassifySelected.ClassificationDetails[index].ClassificationId) + ") ";
                    }
                    sqlstr = "(" + sqlstr.Trim(new char[] { ' ', 'O', 'R' }) + ")";
                    query = "delete from tblErrorInfo where " + sqlstr;

                    WriteErrorLog("DeClassification", "DeleteSelectedFailedFile  :=> " + query);
                    if (query != "")
                    {
                        ExecuteCommand(query);
                    }
                }
            }
            catch (Exception Err)
            {
                WriteErrorLog("DeleteSelectedFailedFile", "Start : " + Err.Message, "", true);
            }
        }
        /// <summary>
        /// Parses with the current culture; on failure swaps the first two slash-separated parts
        /// and parses again, so day-first text that the culture rejects can be read as month-first.
        /// A second failure throws to the caller.
        /// </summary>
        private DateTime ConvertToDateTime(String strDateTime)
        {
            try
            {
                return Convert.ToDateTime(strDateTime);
            }
            catch (Exception Err)
            {
                String[] datePart = strDateTime.Split('/');               
                return Convert.ToDateTime(datePart[1] + "/" + datePart[0] + "/" + datePart[2]);
            }           
        }
        /// <summary>
        /// Deletes the RiskAnalysis row for the path at once through ExecuteCommand, with
        /// apostrophes doubled.
        /// </summary>
        private void DeleteInsensitiveFile(string FilePath)
        {
            try
            {
                string query = "delete from RiskAnalysis where FilePath = N'" + FilePath.Replace("'", "''") + "'";
                WriteErrorLog("DeClassification", "DeleteInsensitiveFile  :=> " + query);
                if (query != "")
                {
                    ExecuteCommand(query);
                }
            }
            catch (Exception er)
            {

            }
        }

        /// <summary>
        /// Converts between forms: an IP address gives its reverse-DNS host name, a name gives its
        /// first resolved address. On any failure, or when no address comes back, the input is
        /// returned unchanged.
        /// </summary>
        public string GetIPorHost(String strHost)
        {
            try
            {
                if (bIsIPAddress(strHost))
                {
                    return Dns.GetHostByAddress(strHost).HostName;
                }
                else
                {
                    IPAddress[] ipObject = Dns.GetHostAddresses(strHost);
                    if (ipObject.Count() > 0)
                        return ipObject[0].ToString();
                }
            }
            catch (Exception err)
            {
            }
            return strHost;
        }

        /// <summary>
        /// True when IPAddress.Parse accepts the text; any exception gives false.
        /// </summary>
        public bool bIsIPAddress(string strHost)
        {
            bool isPresent = false;
            try
            {
                IPAddress.Parse(strHost);
                isPresent = true;
            }
            catch
            {
                isPresent = false;
            }

            return isPresent;
        }

        private DataRowCollection GetProfileByFileServer(ClassificationRequest classificationRequest)
        {
            DataRowCollection arrRows = null;
            using (SqlConnection objSqlConnection = new SqlConnection(GetCentralDbConnString()))
            {
                objSqlConnection.Open();
                using (SqlDataAdapter objSqlDataAdapter = new SqlDataAdapter("select * from tblProfileInfo where profiledata.exist('/profile/dataset/sharefolder/server/text()[contains(.,sql:variable(\"@FileServer\"))]') = 1", objSqlConnection))
                {
                    // A null FileServer is sent as DBNull.
                    objSqlDataAdapter.SelectCommand.Parameters.AddWithValue("@FileServer", (object)classificationRequest.FileServer ?? DBNull.Value);
                    using (DataTable dtProfiles = new DataTable())
                    {
                        objSqlDataAdapter.Fill(dtProfiles);
                        if (dtProfiles.Rows.Count > 0)
                        {
                            arrRows = dtProfiles.Rows;
                        }
                    }
                }
            }
            return arrRows;
        }

        /// <summary>
        /// Replaces the logical path of the first share whose LogicalPath occurs in the file path
        /// with that share's path: D:\Data\a.txt with logical D:\Data and share \\srv\Docs gives
        /// \\srv\Docs\a.txt. Matching is case-sensitive and Replace changes every occurrence.
        /// Returns the empty string when none matches or on error, such as an empty LogicalPath,
        /// which Replace rejects.
        /// </summary>
        public string GetFileUncPath(string filePath, List<FSAShareInfo> objFSAShareInfoList)
        {
            string returnValue = "";
            try
            {
                for (int i = 0; i < objFSAShareInfoList.Count(); i++)
                {
                    if (filePath.Contains(objFSAShareInfoList[i].LogicalPath))
                    {
                        returnValue = filePath.Replace(objFSAShareInfoList[i].LogicalPath, objFSAShareInfoList[i].SharePath);
                        return returnValue;
                    }
                }
            }
            catch (Exception err) { }
            return returnValue;
        }

        /// <summary>
        /// WMI lookup without the share-folder check: decrypts the password when it can, tries the
        /// longest share paths first and returns the first UNC path whose share path prefixes the
        /// file path part by part; returns filePath unchanged when no share matches. An exception
        /// from the credential retry reaches the caller.
        /// </summary>
        public string GetFileUncPath(string filePath, string serverName, string userName, string password)
        {
            string returnValue = filePath;

            try
            {
                password = global::PelneZa.Common.DecryptString(password);
            }
            catch (Exception err) { }
            
            ManagementScope scope = new ManagementScope(@"\\" + serverName + @"\root\cimv2");
            SelectQuery query = new SelectQuery("Select * From Win32_Share");
            ManagementObjectSearcher objPath = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection results = null;
            try
            {
                results = objPath.Get();
            }
            catch
            {
                ManagementScope scope1 = new ManagementScope(@"\\" + serverName + @"\root\cimv2");
                ConnectionOptions mConnx = new ConnectionOptions();
                mConnx.Impersonation = System.Management.ImpersonationLevel.Impersonate;
                mConnx.Username = userName;
                mConnx.Password = password;
                scope1.Options = mConnx;
                objPath = new ManagementObjectSearcher(scope1, query);
                results = objPath.Get();
            }
            string[] filePathWithoutServerName = filePath.Split('\\');

            if (results != null)
            {
                List<ManagementObject> managementInformationCollectionList = new List<ManagementObject>();
                foreach (ManagementObject curPath in results)
                {
                    managementInformationCollectionList.Add(curPath);
                }

                foreach (var curPath in managementInformationCollectionList.OrderByDescending(itm => itm["path"].ToString().Length))
                {

                    string sharePath = curPath["path"].ToString();
                    string[] filesharePath = sharePath.Split('\\');
                    bool isMatch = false;
                    string shareVsFIleServerPath = string.Empty;
                    for (int iShareRelatedPath = 0; iShareRelatedPath < filesharePath.Length; iShareRelatedPath++)
                    {
                        if (!string.IsNullOrEmpty(filesharePath[iShareRelatedPath]))
                        {
                            if (string.Compare(filePathWithoutServerName[iShareRelatedPath], filesharePath[iShareRelatedPath], StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                isMatch = false;
                                break;
                            }
                            shareVsFIleServerPath = shareVsFIleServerPath + filesharePath[iShareRelatedPath] + "\\";
                            isMatch = true;
                        }
                    }
                    if (isMatch)
                    {
                        int index = filePath.ToLower().IndexOf(shareVsFIleServerPath.ToLower());
                        string correctedFilePath = filePath.Remove(index, shareVsFIleServerPath.Length);
                        returnValue = ("\\\\" + serverName + "\\" + curPath["name"].ToString() + "\\" + correctedFilePath);
                        break;

                    }
                }
            }

            return returnValue;
        }

        #endregion

        /// <summary>
        /// Restarts the worker whenever DoWork ends without cancellation, including after its catch
        /// logged an error.
        /// </summary>
        private void bgWorkerPushFiles_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
                this.bgWorkerPushFiles.RunWorkerAsync();
        }

        /// <summary>
        /// Endless scan every five seconds: *.tmp files in the working folder go to
        /// _filesWaitingQueue and those in its DelFailed subfolder to _DelfilesWaitingQueue,
        /// skipping paths already queued. This worker has no completion handler, so it is not
        /// restarted if DoWork returns.
        /// </summary>
        private void bgWorkerCheckFile_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                foreach (var sFileName in Directory.EnumerateFiles(global::PelneZa.Common.GetCurrentPath, "*.tmp"))
                {
                    // Contains without the lock only filters repeats; a path already dequeued but
                    // not yet deleted can be queued again, which the File.Exists check in the
                    // processing loop absorbs.
                    if (!this._filesWaitingQueue.Value.Contains(sFileName))
                    {
                        lock (this._filesWaitingQueue.Value)
                        {
                            this._filesWaitingQueue.Value.Enqueue(sFileName);
                        }
                    }
                }
                string strDelFailedFolder = global::PelneZa.Common.GetCurrentPath + "\\DelFailed";

                if (Directory.Exists(strDelFailedFolder))
                {
                    foreach (var sFileName in Directory.EnumerateFiles(strDelFailedFolder, "*.tmp"))
                    {
                        if (!this._DelfilesWaitingQueue.Value.Contains(sFileName))
                        {
                            lock (this._DelfilesWaitingQueue.Value)
                            {
                                this._DelfilesWaitingQueue.Value.Enqueue(sFileName);
                            }
                        }
                    }
                }
                System.Threading.Thread.Sleep(5000);

            }
        }

        private void bgWorkerRefreshProfile_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        /// <summary>
        /// Builds the central database connection string from a profile's DBConnectionString,
        /// splitting on "&lt;/" and taking the text after the last "&gt;" of each piece as server,
        /// database, user, password and login flag. Example:
        /// &lt;s&gt;S1&lt;/s&gt;&lt;d&gt;D1&lt;/d&gt;&lt;u&gt;U1&lt;/u&gt;&lt;p&gt;P1&lt;/p&gt;&lt;w&gt;0&lt;/w&gt;
        /// yields S1, D1, U1, P1 and 0. Flag 0 uses SQL authentication with the decrypted password;
        /// any other number uses integrated security, written as SSPI. No profile gives the empty
        /// string.
        /// </summary>
        private string GetCentralDbConnString()
        {
            string strConnString = string.Empty;
            SqlConnectionStringBuilder objSqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            //Before any file-server profile was used, the central database is that of a loaded profile.
            XMLManager.Profile objProfile = m_ObjProfileExt ?? this._profileInfo.Value.FirstOrDefault();
            if (objProfile != null)
            {
                string[] sArray = Regex.Split(objProfile.DBConnectionString, "</");

                string server = Regex.Split(sArray[0], ">").LastOrDefault();
                string database = Regex.Split(sArray[1], ">").LastOrDefault();
                string userID = Regex.Split(sArray[2], ">").LastOrDefault();
                string password = Regex.Split(sArray[3], ">").LastOrDefault();
                string windowLogin = Regex.Split(sArray[4], ">").LastOrDefault();

                if (sArray.Length > 3)
                {
                    objSqlConnectionStringBuilder.DataSource = server;
                    objSqlConnectionStringBuilder.IntegratedSecurity = true;
                    // int.Parse throws on a flag that is not a number; otherwise 0 turns
                    // integrated security off.
                    if (int.Parse(windowLogin) == 0)
                    {
                        objSqlConnectionStringBuilder.IntegratedSecurity = false;
                        objSqlConnectionStringBuilder.UserID = userID;
                        objSqlConnectionStringBuilder.Password = SysazoEncryption.DecryptString(password);
                    }
                    objSqlConnectionStringBuilder.InitialCatalog = database;
                }
                // Integrated Security=False is removed from the text and True is rewritten as
                // SSPI.
                strConnString = objSqlConnectionStringBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").Replace("Integrated Security=False", "");
            }
            return strConnString;
        }

        /// <summary>
        /// Static form of the same parsing for a given profile; returns the empty string for null.
        /// </summary>
        internal static string GetCentralDbConnString(XMLManager.Profile ObjProfile)
        {
            string strConnString = string.Empty;
            SqlConnectionStringBuilder objSqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            if (ObjProfile != null)
            {
                string[] sArray = Regex.Split(ObjProfile.DBConnectionString, "</");

                string server = Regex.Split(sArray[0], ">").LastOrDefault();
                string database = Regex.Split(sArray[1], ">").LastOrDefault();
                string userID = Regex.Split(sArray[2], ">").LastOrDefault();
                string password = Regex.Split(sArray[3], ">").LastOrDefault();
                string windowLogin = Regex.Split(sArray[4], ">").LastOrDefault();

                if (sArray.Length > 3)
                {
                    objSqlConnectionStringBuilder.DataSource = server;
                    objSqlConnectionStringBuilder.IntegratedSecurity = true;
                    if (int.Parse(windowLogin) == 0)
                    {
                        objSqlConnectionStringBuilder.IntegratedSecurity = false;
                        objSqlConnectionStringBuilder.UserID = userID;
                        objSqlConnectionStringBuilder.Password = SysazoEncryption.DecryptString(password);
                    }
                    objSqlConnectionStringBuilder.InitialCatalog = database;
                }
                strConnString = objSqlConnectionStringBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").Replace("Integrated Security=False", "");
            }
            return strConnString;
        }

        private void bgWorkerRefreshProfile_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
                this.bgWorkerRefreshProfile.RunWorkerAsync();
        }

        /// <summary>
        /// Drains _removedTagsList into a newline-joined command, executing it every 100 statements
        /// and once more for the rest, then collects garbage and sleeps five seconds. Example: 250
        /// queued statements run as batches of 100, 100 and 50. A failing batch is logged by
        /// ExecuteCommand with its text and not retried.
        /// </summary>
        private void bgWorkerSqlInterface_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                int j = 0;
                string updateCommand = string.Empty;
                while (_removedTagsList.Value.Count() > 0)
                {
                    string str_SQLCommand = string.Empty;
                    lock (this._removedTagsList.Value)
                    {
                        str_SQLCommand = this._removedTagsList.Value.Dequeue();
                    }

                    updateCommand += str_SQLCommand + Environment.NewLine;
                    j++;
                    // j resets to 0 each time it reaches 100, so every full batch holds exactly
                    // 100 statements.
                    if (j != 1 && j % 100 == 0)
                    {
                        ExecuteCommand(updateCommand);
                        updateCommand = string.Empty;
                        j = 0;
                    }
                }
                if (!string.IsNullOrEmpty(updateCommand))
                {
                    ExecuteCommand(updateCommand);
                }

                GC.Collect();
                System.Threading.Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Doubles apostrophes for use inside N'...' literals: it's becomes it''s. Null stays null,
        /// which string.Format renders as empty.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Normalises an ID to invariant integer text: " 42 " gives 42. Anything that is not an
        /// integer within long range throws, and null becomes an empty string, which also throws.
        /// </summary>
        private static string FormatSqlInteger(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return long.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Opens a new connection for each call using the current central connection string and
        /// runs the text, which may hold many statements; failures are logged to ExecuteCommand.txt
        /// with the full SQL.
        /// </summary>
        private  void ExecuteCommand(string sqlCommand)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(GetCentralDbConnString()))
                {
                    using (SqlCommand cmd = new SqlCommand(sqlCommand, conn))
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                }
            }
            catch (Exception Err)
            {
                WriteErrorLog("ExecuteCommand","Start : "+ Err.Message + "            " + sqlCommand, "", true);
            }
        }

        /// <summary>
        /// Restarts the SQL loop unless cancelled.
        /// </summary>
        private void bgWorkerSqlInterface_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
                this.bgWorkerSqlInterface.RunWorkerAsync();
        }
        #endregion

        /// <summary>
        /// Disposes the designer container when present, then the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the four workers and the watcher and sets up the invisible form; only the push,
        /// refresh and SQL workers get completion handlers that restart them. Exceptions are
        /// swallowed.
        /// </summary>
        private void InitializeComponent()
        {
            try
            {
                System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PelneZa));
                this.bgWorkerPushFiles = new System.ComponentModel.BackgroundWorker();
                this.bgWorkerCheckFile = new System.ComponentModel.BackgroundWorker();
                this.bgWorkerRefreshProfile = new System.ComponentModel.BackgroundWorker();
                this.bgWorkerSqlInterface = new System.ComponentModel.BackgroundWorker();
                this._fsWatcherProfile = new System.IO.FileSystemWatcher();
                ((System.ComponentModel.ISupportInitialize)(this._fsWatcherProfile)).BeginInit();
                this.SuspendLayout();
                // 
                // bgWorkerPushFiles
                // 
                this.bgWorkerPushFiles.WorkerReportsProgress = true;
                this.bgWorkerPushFiles.WorkerSupportsCancellation = true;
                this.bgWorkerPushFiles.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorkerPushFiles_DoWork);
                this.bgWorkerPushFiles.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgWorkerPushFiles_RunWorkerCompleted);
                // 
                // bgWorkerCheckFile
                // 
                this.bgWorkerCheckFile.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorkerCheckFile_DoWork);
                // 
                // bgWorkerRefreshProfile
                // 
                this.bgWorkerRefreshProfile.WorkerSupportsCancellation = true;
                this.bgWorkerRefreshProfile.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorkerRefreshProfile_DoWork);
                this.bgWorkerRefreshProfile.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgWorkerRefreshProfile_RunWorkerCompleted);
                // 
                // bgWorkerSqlInterface
                // 
                this.bgWorkerSqlInterface.WorkerSupportsCancellation = true;
                this.bgWorkerSqlInterface.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bgWorkerSqlInterface_DoWork);
                this.bgWorkerSqlInterface.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bgWorkerSqlInterface_RunWorkerCompleted);
                // 
                // _fsWatcherProfile
                // 
                this._fsWatcherProfile.EnableRaisingEvents = true;
                this._fsWatcherProfile.SynchronizingObject = this;
                this._fsWatcherProfile.Changed += new System.IO.FileSystemEventHandler(this.ProfilesChanged);
                this._fsWatcherProfile.Created += new System.IO.FileSystemEventHandler(this.ProfilesChanged);
                this._fsWatcherProfile.Deleted += new System.IO.FileSystemEventHandler(this.ProfilesChanged);
                // 
                // PelneZa
                // 
                this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                this.ClientSize = new System.Drawing.Size(10, 10);
                this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.Name = "PelneZa";
                this.Opacity = 0D;
                this.ShowIcon = false;
                this.ShowInTaskbar = false;
                this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
                ((System.ComponentModel.ISupportInitialize)(this._fsWatcherProfile)).EndInit();
                this.ResumeLayout(false);
            }
            catch
            {
            }
        }
    }
}
