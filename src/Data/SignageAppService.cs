/*
 * Runs a signage player's update cycle. It works out the player's serial number and loads its
 * parameters from files, then connects to the server and uploads logs, which also checks the
 * security key. After that it fetches the system files, checks for an application update package,
 * and downloads the media listed in a per-serial download list into the signage folder.
 * MakeConnection runs this whole cycle on a background thread started by StartConnectionThread;
 * the two JSInvokable methods run the same fetch-and-download tail when a page calls them.
 * DownloadFiles takes a lock and rebuilds three static collections (files on disk, files to fetch,
 * files that failed for a passing reason), which the list, download and disk-freeing helpers all
 * read and write until ReleaseMemory drops them. Counters, flags and settings are static or live
 * in CommonFunctions, so all instances and threads share them, and Init must fill SysParam before
 * the disk-space and download code parses its entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using System.Xml;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.JSInterop;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SignageApp.Data
{
    /// <summary>
    /// Only the constructor, GetSystemMACID, Init, GetLocationName, GetSlideshow and the
    /// JSInvokable methods need an instance; all download state is static, so separate instances do
    /// not get separate queues or counters.
    /// </summary>
    public class SignageAppService
    {
        private readonly IJSRuntime js;
        /// <summary>
        /// Holds the text after "mode " from the last download list read, with quotes trimmed; for
        /// example, a line mode "full" stores full.
        /// </summary>
        private static string VerifyMode = "";
        /// <summary>
        /// Counts media files (not html or background files) downloaded in the current run.
        /// DownloadFromGetList resets it at the start, and ForceConnectionClosed reports it.
        /// </summary>
        private static int TotalDownloadedSongs = 0;
        /// <summary>
        /// Becomes true when a media download fails while nothing has succeeded yet in this run,
        /// and a later success clears it again; see the end of DownloadFile.
        /// </summary>
        private static bool IsAllSongDownloadFail = false;
        /// <summary>
        /// Name of the file being fetched right now, empty between downloads; each branch of
        /// DownloadFile sets it before the request and clears it after the response.
        /// </summary>
        public static string CurrentDownloadingSong = "";
        public SignageAppService(IJSRuntime js)
        {
            this.js = js;
        }
        //to get system Mac id
        public string GetSystemMACID()
        {
            try
            {
                if (!string.IsNullOrEmpty(CommonFunctions.SerialNumber))
                {
                    return CommonFunctions.SerialNumber;
                }
                else
                {
                    string Machine_ID = string.Empty;
                    string DownloadPath = CommonFunctions.GetRenvoLorFolderPath() + @"download/";

                    // Creating the folder first means GetFiles below finds an empty folder on a
                    // fresh install instead of throwing.
                    if (!Directory.Exists(DownloadPath))
                    { Directory.CreateDirectory(DownloadPath); }

                    string[] filesDownloaded = Directory.GetFiles(DownloadPath, "*.param");

                    if (filesDownloaded.Count() > 0)
                    {
                        // Only the first match is used; for example, download/ABC123.param gives
                        // the serial ABC123.
                        Machine_ID = Path.GetFileNameWithoutExtension(filesDownloaded[0]);
                    }
                    else
                    {
                        Machine_ID = "UM" + CommonFunctions.GetSNPart();
                        // IsNew records that no .param file existed, so the serial was built
                        // locally rather than taken from a server file.
                        CommonFunctions.IsNew = true;
                    }

                    CommonFunctions.SerialNumber = Machine_ID;
                    return Machine_ID;
                }
            }
            catch (Exception)
            {

            }
            return "";
        }
        /// <summary>
        /// Prepares folders and shared state at startup. Order matters: the parameter collections
        /// are created, filled with defaults, then overlaid from the param file and event list, and
        /// the serial is resolved last. Any exception is only logged, so a caller cannot tell a
        /// partial initialisation from a full one.
        /// </summary>
        public void Init()
        {
            try
            {
                AppOutputLogs.WriteDevLogs("Init");
                AppOutputLogs.WriteDevLogs("LogPath " + CommonFunctions.LogPath);
                AppOutputLogs.WriteDevLogs("SignagePath " + CommonFunctions.SignagePath);

                // Both the log and signage folders must exist before later steps read or write
                // files in them.
                if (!Directory.Exists(CommonFunctions.LogPath))
                {
                    Directory.CreateDirectory(CommonFunctions.LogPath);
                }

                if (!Directory.Exists(CommonFunctions.SignagePath))
                {
                    Directory.CreateDirectory(CommonFunctions.SignagePath);
                }

                // 1. Initialise system parameters
                CommonFunctions.SysParam = new NameValueCollection();                
                CommonFunctions.SysParamInfo = new NameValueCollection();
                CommonFunctions.InitSystemParameters();

                CommonFunctions.SetDefaultPlaylist();

                // 2. Parse system parameters'
                CommonFunctions.ParseParamFile();
                // The true argument is passed straight through to InstallParamFile; its meaning is
                // defined there.
                CommonFunctions.InstallParamFile(true);
                CommonFunctions.ParseEventList();

                // Unlike GetSystemMACID, this prefers a .param file name over an already cached
                // SerialNumber, so a downloaded param file overrides a serial set earlier.
                string Machine_ID = string.Empty;
                string DownloadPath = CommonFunctions.GetRenvoLorFolderPath() + @"download/";

                if (!Directory.Exists(DownloadPath))
                { Directory.CreateDirectory(DownloadPath); }

                string[] filesDownloaded = Directory.GetFiles(DownloadPath, "*.param");

                if (filesDownloaded.Count() > 0)
                {
                    Machine_ID = Path.GetFileNameWithoutExtension(filesDownloaded[0]);
                }
                else if (!string.IsNullOrEmpty(CommonFunctions.SerialNumber))
                {
                    Machine_ID = CommonFunctions.SerialNumber;
                }
                else
                {
                    Machine_ID = "UM" + CommonFunctions.GetSNPart();
                    CommonFunctions.IsNew = true;
                }

                // SysData is rebuilt here and later kept in step by SaveSystemData, which writes
                // each saved value into it as well.
                CommonFunctions.SysData = new NameValueCollection();
                CommonFunctions.ParseSystemData();

                // The resolved serial is assigned only after ParseSystemData has run.
                CommonFunctions.SerialNumber = Machine_ID;

                AppOutputLogs.WriteDevLogs("Init Complete");

            }
            catch (Exception ex)
            {
                WriteException(ex.ToString());
            }
        }
        /// <summary>
        /// Uploads the prepared system logs and reads the reply. "success" clears the invalid-key
        /// flag and local logs; a reply starting with "error:" or "connection error:" returns
        /// false; any other reply returns true but keeps the logs. With IsValidateKey true, the
        /// reply also decides whether the security key counts as valid.
        /// </summary>
        public static bool PrepareAndUploadLogs(bool IsValidateKey)
        {
            string UploadResponse = SystemLogs.UploadSystemLogs(SystemLogs.PrepareSystemLogs());

            switch (UploadResponse.ToLower())
            {
                case "success":
                    CommonFunctions.InvalidSecurityKey = false;
                    if (IsValidateKey)
                    {
                        CommonFunctions.MenuLog("\tSystem security key validated.");
                        CommonFunctions.MenuLog("\nGetting system updates:");
                        // When the param data is empty, the page element with id CounterLine is
                        // hidden through JavaScript.
                        if (CommonFunctions.IsParamSizeZero()) { CommonFunctions.JSRuntime.InvokeVoidAsync("HideThisById", "CounterLine"); }
                    }
                    CommonFunctions.MenuLog("\tLog file uploaded.");

                    CommonFunctions.WriteLine("MakeConnection|Player Log uploaded");
                    // Logs are cleared only after a confirmed upload, so a failed upload sends the
                    // same entries again next time.
                    SystemLogs.ClearSystemLogs();

                    // Developer logs are uploaded as well, but only when log-file writing is
                    // switched on.
                    if (CommonFunctions.IsWriteLogFile)
                        AppOutputLogs.PrepareAndUploadLogs();
                    break;
                default:
                    // A server-side "error:" reply marks the key invalid during validation. The
                    // menu line is printed only when the flag turns from false to true, so the
                    // five-second retries in MakeConnection do not repeat it.
                    if (UploadResponse.ToLower().StartsWith("error:"))
                    {
                        if (IsValidateKey)
                        {
                            if (!CommonFunctions.InvalidSecurityKey)
                            {
                                CommonFunctions.MenuLog("\tInvalid security key.");
                            }
                            CommonFunctions.InvalidSecurityKey = true;
                        }
                        CommonFunctions.WriteLine("MakeConnection|Player Log upload " + UploadResponse);
                        return false;
                    }
                    // A broken connection is not a key problem, so the flag is cleared;
                    // MakeConnection's retry loop then stops instead of waiting.
                    if (UploadResponse.ToLower().StartsWith("connection error:"))
                    {
                        CommonFunctions.InvalidSecurityKey = false;
                        CommonFunctions.MenuLog("\tUpload log file FAILED (Connection broken)");
                        CommonFunctions.WriteLine("MakeConnection|Player Log upload " + UploadResponse);
                        return false;
                    }
                    // Any other reply falls through to return true without clearing the logs.
                    break;
            }

            return true;
        }

        /// <summary>
        /// Builds "Subscriber - Location" from the loaded parameters, or returns a fixed notice
        /// when the param data is empty because the serial has no match on the server.
        /// </summary>
        public string GetLocationName()
        {
            if (CommonFunctions.IsParamSizeZero()) {
                return "This player's serial number does not have a match on our servers. Log in to your Subscriber Account and add it to the location you created."; 
            }

            return CommonFunctions.SysParam["SubscriberName"] + " - " + CommonFunctions.SysParam["LocationName"];
        }

        /// <summary>
        /// Sets isSSLoaded and returns loader markup; the image path differs on Android. If
        /// building that markup throws, it falls back to the first .html file in the content
        /// folder. If that also fails, the flag is reset, timr restarts and an error div is
        /// returned.
        /// </summary>
        public String GetSlideshow()
        {
            try
            {
                CommonFunctions.isSSLoaded = true;
                try
                {
                    return "<div id=\"MainLoader\"><img src=\"" + (Device.RuntimePlatform == Device.Android ? "_content/SignageApp/images/loader.gif" : "loader.gif") + "\" width=\"30\" style=\"margin-left: auto; margin-right: auto; display: block; margin-top: 50vh;\" /></div>";
                }
                catch (Exception)
                {
                    // Picks the first .html file in the content folder; with none, indexing [0]
                    // throws and the outer catch produces the error markup.
                    return CommonFunctions.ReadAllText(CommonFunctions.GetRenvoLorFolderPath() + @"content/" + Path.GetFileName(Directory.GetFiles(CommonFunctions.GetRenvoLorFolderPath() + @"content/", "*.html")[0]));
                }
            }
            catch (Exception ex)
            {
                // The flag is cleared and the timer restarted, so the slideshow load can be tried
                // again.
                CommonFunctions.isSSLoaded = false;
                CommonFunctions.timr.Start();
                WriteException(ex.ToString());
                return "<div>Unexpected Error has Occured : " + ex.ToString() + "</div>";
            }
        }

        /// <summary>
        /// Writes the text to the developer logs only; callers use it so that exceptions do not
        /// escape.
        /// </summary>
        public static void WriteException(string str)
        {
            AppOutputLogs.WriteDevLogs(str);
        }

        /// <summary>
        /// One download at a time: the routine's thread and a page's call share the lists below.
        /// </summary>
        public static bool DownloadFiles(bool DownloadAvailableFlag)
        {
            // The whole prepare-download-release sequence runs inside the lock, so the background
            // thread and a JavaScript call can never share the static lists halfway through a run.
            lock (DownloadLock)
            {
                // Fresh collections for every run mean nothing queued or archived carries over
                // from an earlier run.
                ArchiveFiles = new NameValueCollection();
                DownloadableFiles = new NameValueCollection();
                ErrorFiles = new NameValueCollection();
                PrepareGetList();
                DownloadFromGetList();
                ReleaseMemory();
            }
            // Always true once the lock body finishes; failures inside show up only in logs and
            // menu lines.
            return true;
        }
        /// <summary>
        /// Static lock object, so all instances and threads serialize on the same object.
        /// </summary>
        private static readonly object DownloadLock = new object();
        /// <summary>
        /// Key is a file name in SignagePath. Value "0" marks a file that FreeMemory may delete,
        /// "1" one deleted in the current FreeMemory pass. Names on the download list are removed,
        /// so only unlisted files can be deleted.
        /// </summary>
        private static NameValueCollection ArchiveFiles;
        /// <summary>
        /// Key is a file name to fetch, value the date string from its -d option (MM-dd-yyyy) or
        /// empty.
        /// </summary>
        private static NameValueCollection DownloadableFiles;
        /// <summary>
        /// Key is a file whose download hit a passing error. Value "0" means waiting for a retry,
        /// "1" means already retried in this run.
        /// </summary>
        private static NameValueCollection ErrorFiles;
        /// <summary>
        /// Empties and drops the three lists after a run, then forces a collection; any later use
        /// before DownloadFiles rebuilds them would find null.
        /// </summary>
        private static void ReleaseMemory()
        {
            if (ArchiveFiles != null) { ArchiveFiles.Clear(); }
            ArchiveFiles = null;

            if (DownloadableFiles != null) { DownloadableFiles.Clear(); }
            DownloadableFiles = null;

            if (ErrorFiles != null) { ErrorFiles.Clear(); }
            ErrorFiles = null;

            GC.Collect();
        }
        /// <summary>
        /// Archive files are listed first, so that AddInDownloadable can take the names on the
        /// download list back out of the deletion candidates.
        /// </summary>
        private static void PrepareGetList()
        {
            SetArchive("*");
            GetDownloadFileList();
        }
        private static void SetArchive(string Extension)
        {
            // With "*" the pattern becomes "*.*", so every file in the top level of SignagePath is
            // listed.
            foreach (string ArchiveFilePath in Directory.GetFiles(CommonFunctions.SignagePath, "*." + Extension))
            {
                string fileName = Path.GetFileName(ArchiveFilePath);
                // flvplayer.swf is never recorded, so FreeMemory can never delete it; the null
                // check skips duplicate names.
                if (fileName != "flvplayer.swf" && ArchiveFiles[fileName] == null)
                {
                    ArchiveFiles.Add(fileName, "0");
                }
            }
        }
        private static void GetDownloadFileList()
        {
            // The download list is DownloadPath + serial + ".vdnld"; when it is missing, nothing
            // is queued and the run reports that nothing is required.
            string ListPath_Temp = CommonFunctions.DownloadPath + CommonFunctions.SerialNumber + ".vdnld";

            if (!File.Exists(ListPath_Temp)) { return; }

            string[] FileLines = CommonFunctions.ReadAllLines(ListPath_Temp);
            foreach (string line in FileLines)
            {
                // Comment lines starting with # and empty lines are skipped.
                if (line.StartsWith("#") || line == "" || line == null)
                { continue; }

                //Check mode of VDNLD file
                if (line.StartsWith("mode"))
                {
                    // Substring(5) drops "mode " and Trim drops the quotes, so mode "full" stores
                    // full.
                    VerifyMode = line.Substring(5).Trim('"');
                    continue;
                }

                // Lines failing the format checks in ParseDNLDLine are skipped quietly.
                if (!ParseDNLDLine(line)) { continue; }

                // The type is the text after the first dot of the line, cut from the first token.
                // For example, with "logo.png 1 2 \"01-31-2024\"" the token is logo.png, the first
                // dot is at 4, so FileType is png. A name like a.b.png gives b.png.
                string FileType = line.Split(' ')[0];
                FileType = FileType.Substring(line.IndexOf('.') + 1);
                AddFileNameInGetList(line, FileType);
            }
        }
        /// <summary>
        /// Checks whether a download-list line is usable. A line of three or more space-separated
        /// tokens needs a dotted name and is rejected when the extension is .v3u. Its date token
        /// must be 10 characters after trimming quotes and must parse. A shorter line passes only
        /// when it starts with Msg_ and holds a dot after position 0.
        /// </summary>
        private static bool ParseDNLDLine(string CommandLine)
        {
            bool RtnBool = false;
            string[] Temp = CommandLine.Split(' ');
            if (Temp.Length >= 3)
            {
                string FileName = Temp[0];
                if (FileName.IndexOf(".") < 0) { return false; }

                int Pos = 0;
                // The extension is taken from the last dot and lower-cased, so Page.HTML is
                // treated as .html.
                switch (Temp[0].Substring(FileName.LastIndexOf('.')).ToLower())
                {
                    case ".v3u":
                        return false;
                    case ".html":
                        // Html lines carry their date as the third token and other lines as the
                        // fourth. For example, "a.jpg x y \"01-31-2024\"" reads token 3 as
                        // 01-31-2024.
                        Pos = 2;
                        break;
                    default:
                        Pos = 3;
                        break;
                }

                // The length check stops a non-html line of exactly three tokens from reading a
                // missing fourth token; such a line is rejected.
                if (Pos > 0 && Temp.Length >= Pos + 1 && Temp[Pos].Trim('"').Length == 10)
                {
                    DateTime dt1 = CommonFunctions.DateTimeParse(Temp[Pos].Trim('"') + " 00:00:00");
                    // DateTime.MinValue is taken as a failed parse, so only a real date accepts
                    // the line.
                    if (dt1 != DateTime.MinValue) { RtnBool = true; }
                }
            }
            else if (CommandLine.StartsWith("Msg_") && CommandLine.IndexOf(".") > 0)
            {
                RtnBool = true;
            }
            return RtnBool;
        }
        /// <summary>
        /// Queues the file when it is missing locally, when it is an html or background file, or
        /// when the list date is a later day than the local file's last write. An existing Msg_
        /// file without a date is left alone.
        /// </summary>
        private static void AddFileNameInGetList(string line, string FileType)
        {
            // The name runs up to and including ".type". For example, "logo.png -d \"01-31-2024\""
            // gives the index 4 plus 4, so the name is logo.png; the rest of the line keeps the
            // options.
            string FileName = line.Substring(0, line.ToLower().IndexOf("." + FileType) + (FileType.Length + 1));
            line = line.Substring(FileName.Length).Trim(' ');

            string Date = "";
            // The date follows "-d". Eleven characters take the opening quote and ten date
            // characters, then the quote is trimmed: `-d "01-31-2024"` gives 01-31-2024.
            if (line.IndexOf("-d") >= 0)
            {
                Date = line.Substring(line.IndexOf("-d") + 2).Trim(' ');
                Date = Date.Substring(0, 11);
                Date = Date.Trim('"');
            }

            //File not exist
            string LocalFilePath = CommonFunctions.SignagePath + FileName;
            // A missing local file is always queued, with or without a date.
            if (!File.Exists(LocalFilePath))
            {
                AddInDownloadable(FileName, Date);
            }
            else
            {
                if (Date == "" && FileName.StartsWith("Msg_")) { return; }

                // Html and background files are queued on every run; DownloadFile treats a "no
                // newer than local file" reply as success and leaves them untouched.
                if (FileType == "html" || FileName.StartsWith("ssbg_") || FileName.StartsWith("vcbg_"))
                {
                    AddInDownloadable(FileName, Date);
                }
                else
                {
                    FileInfo objFile = new FileInfo(LocalFilePath);

                    // The last write time is cut to its date, so both sides compare as whole days
                    // and the time of day plays no part.
                    DateTime Lastm = CommonFunctions.DateTimeParse(objFile.LastWriteTime.ToString("MM-dd-yyyy"), "MM'-'dd'-'yyyy");
                    DateTime Last = CommonFunctions.DateTimeParse(Date, "MM'-'dd'-'yyyy");

                    TimeSpan DateDiff = Last.Subtract(Lastm);
                    // Only a strictly later day queues the file. Written 01-30 and listed 01-31
                    // gives 1 day, so it downloads again; the same day gives 0, so it is kept.
                    if (DateDiff.Days > 0)
                    {
                        AddInDownloadable(FileName, Date);
                    }
                }
            }
        }
        /// <summary>
        /// Adds the name, or overwrites its date when already queued, so the last line for a file
        /// wins. Taking the name out of ArchiveFiles keeps FreeMemory from deleting a file that is
        /// still wanted.
        /// </summary>
        private static void AddInDownloadable(string FileName, string Date)
        {
            if (DownloadableFiles[FileName] == null) { DownloadableFiles.Add(FileName, Date); } else { DownloadableFiles.Set(FileName, Date); }
            if (ArchiveFiles[FileName] != null) { ArchiveFiles.Remove(FileName); }
        }
        private static void DownloadFromGetList()
        {
            // With nothing queued, three messages are logged and no download starts.
            if (DownloadableFiles.Count == 0)
            {
                CommonFunctions.MenuLog("\tNo new signage files are required.");
                CommonFunctions.MenuLog("\tAll signage files are already downloaded.");
                CommonFunctions.WriteLine("MakeConnection|All signage files are already downloaded");
                return;
            }

            // Counters are reset for each run, so the messages at the end describe this run only.
            TotalDownloadedSongs = 0;
            IsAllSongDownloadFail = false;

            bool RtnBl = true;

            // Walks the queue in insertion order. After each file, every error-queue entry still
            // at "0", except the file just tried, is retried once.
            foreach (string FileName in DownloadableFiles.AllKeys)
            {
                // False means the disk limit could not be met even after freeing space, which ends
                // the whole run.
                RtnBl = CheckMemory_Download(FileName, false);
                if (!RtnBl)
                {
                    break;
                }
                //Download Error files

                if (ErrorFiles != null && ErrorFiles.Count > 0)
                {
                    // AllKeys is a copy, so marking entries "1" during the retry does not disturb
                    // the loop. A file that failed in this step is left for the next step, because
                    // the current file is skipped.
                    foreach (string RetryFile in ErrorFiles.AllKeys)
                    {
                        if (ErrorFiles[RetryFile] == "0" && FileName != RetryFile)
                        {
                            RtnBl = CheckMemory_Download(RetryFile, true);
                            if (!RtnBl)
                            {
                                // This break leaves only the retry loop; the outer loop goes on
                                // with its next file.
                                break;
                            }
                        }
                    }
                }
            }

            if (TotalDownloadedSongs > 0)
            {
                CommonFunctions.MenuLog("\t" + TotalDownloadedSongs.ToString() + " signage files are downloaded.");
            }
            else
            {
                CommonFunctions.MenuLog("\tNo signage files are downloaded.");
            }
            // Printed when the flag is still set at the end, that is, when media failures were not
            // followed by any success.
            if (IsAllSongDownloadFail) { CommonFunctions.MenuLog("\tSignage files download error from the server."); }
            // RtnBl holds the result of the last check made, so this reports a disk-space stop.
            if (!RtnBl) { CommonFunctions.MenuLog("\tInsufficient memory in disk."); }
        }

        /// <summary>
        /// Html files skip the disk check. The method returns true whenever the disk check passes,
        /// whatever DownloadFile reports, and a retried error file is marked "1" so it is not
        /// retried again this run.
        /// </summary>
        private static bool CheckMemory_Download(string FileName, bool IsError)
        {
            if (FileName.IndexOf(".html") < 0)
            {
                if (!CheckMemory()) { return false; }
            }

            DownloadFile(FileName);

            if (IsError)
            {
                ErrorFiles[FileName] = "1";
            }
            return true;
        }
        /// <summary>
        /// Compares the signage folder's share of the allotted space with PlayerSongFileLimit, a
        /// whole percent. For example, limit 90 and 92 used calls FreeMemory, which deletes up to
        /// five unlisted files. If usage is still at least 90, it returns false.
        /// </summary>
        private static bool CheckMemory()
        {
            //Check available memory in disk
            int AllowMemoryLimit = int.Parse(CommonFunctions.SysParam["PlayerSongFileLimit"]);

            long UsedMemoryLimit = UsedDiskSpace("%");
            if (AllowMemoryLimit <= UsedMemoryLimit)
            {
                CommonFunctions.WriteLine("MakeConnection|No disk space: Limit-" + AllowMemoryLimit.ToString() + "%, Used-" + UsedMemoryLimit.ToString() + "%");
                FreeMemory();
                UsedMemoryLimit = UsedDiskSpace("%");
                if (AllowMemoryLimit <= UsedMemoryLimit)
                {
                    CommonFunctions.WriteLine("MakeConnection|No signage files to remove");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// With "%", returns the folder size as an integer percent of the allotted bytes, rounded
        /// down: 3 GB used of 10 GB gives 30. Any other format returns the size in bytes.
        /// </summary>
        public static long UsedDiskSpace(string Format)
        {
            long MediaFolderSize = CalculateDirectorySize(CommonFunctions.SignagePath);
            if (Format == "%")
            {
                long AllottedDiskSpace_Bytes = AllottedDiskSpace("byte");
                return (MediaFolderSize * 100) / AllottedDiskSpace_Bytes;
            }
            else
            {
                return MediaFolderSize;
            }
        }
        /// <summary>
        /// AllottedDiskSpace is stored in gigabytes, and each smaller unit multiplies by 1024 once
        /// more. For example, 10 gives 10240 for "mb"; an unknown format returns the raw gigabyte
        /// value.
        /// </summary>
        public static long AllottedDiskSpace(string Format)
        {
            switch (Format.ToLower())
            {
                case "gb": { return long.Parse(CommonFunctions.SysParam["AllottedDiskSpace"].ToString()); }
                case "mb": { return (long.Parse(CommonFunctions.SysParam["AllottedDiskSpace"].ToString()) * 1024); }
                case "kb": { return (long.Parse(CommonFunctions.SysParam["AllottedDiskSpace"].ToString()) * 1024 * 1024); }
                case "byte": { return (long.Parse(CommonFunctions.SysParam["AllottedDiskSpace"].ToString()) * 1024 * 1024 * 1024); }
            }
            return long.Parse(CommonFunctions.SysParam["AllottedDiskSpace"].ToString());
        }
        /// <summary>
        /// Sums file sizes in the top folder only, without subfolders, and leaves out .swf files.
        /// On an error it logs the message and returns the total counted so far.
        /// </summary>
        public static long CalculateDirectorySize(string DirPath)
        {
            long Total = 0;
            try
            {
                var di = new DirectoryInfo(DirPath);
                foreach (var fi in di.GetFiles("*.*"))
                {
                    // Extension compares case-sensitively, so a file ending .SWF is still counted.
                    if (fi.Extension != ".swf")
                        Total += fi.Length;
                }
            }
            catch (Exception ex)
            {
                CommonFunctions.WriteLine("CalculateDirectorySize|Error: " + ex.Message);
            }
            return Total;
        }
        /// <summary>
        /// Fetches one file into TempPath and moves it into SignagePath only when the response
        /// contains "success", so a failed download leaves the existing copy in place. Html,
        /// background (ssbg_/vcbg_) and media files use separate branches and server folders.
        /// Passing errors add the file to ErrorFiles.
        /// </summary>
        private static bool DownloadFile(string FileName)
        {
            string localFile = CommonFunctions.TempPath + FileName;
            // A leftover temp file from an earlier attempt is removed before the request writes to
            // the same path.
            if (File.Exists(localFile)) { File.Delete(localFile); }

            if (FileName.IndexOf(".html") >= 0)
            {
                CurrentDownloadingSong = FileName;
                string ServerURL = CommonFunctions.SysParam["ServerVisuallistFolder"].Trim('/');

                // The URL is built from the part after the first dot as extension and the folder +
                // "\\" + the part before it as path: page.html gives ".html" and folder\page.
                string url = CommonFunctions.GenerateHardURL("." + FileName.Split('.')[1], ServerURL + "\\" + FileName.Split('.')[0]); ;
                CommonFunctions.WriteLine("MakeConnection|Downloading " + FileName);
                string Response = CommonFunctions.WebConnect(url, localFile, true);

                if (Response.ToLower().IndexOf("success") >= 0)
                {
                    if (File.Exists(CommonFunctions.SignagePath + FileName))
                    {
                        File.Delete(CommonFunctions.SignagePath + FileName);
                    }

                    File.Move(localFile, CommonFunctions.SignagePath + FileName);

                    CurrentDownloadingSong = "";

                    CommonFunctions.WriteLine("MakeConnection|Downloaded " + FileName);

                    // When the replaced file is the template now playing, IsChangedTemplate is
                    // raised so the display can reload it.
                    if (CommonFunctions.CurrentPlayingTemplate != "" && CommonFunctions.CurrentPlayingTemplate == FileName)
                    {
                        CommonFunctions.WriteLine("MakeConnection|Current Playing Template Updated");
                        CommonFunctions.IsChangedTemplate = true;
                    }
                    return true;
                }

                CurrentDownloadingSong = "";
                // The server's "no newer than local file" reply counts as success and keeps the
                // existing file.
                if (Response.IndexOf("no newer than local file") >= 0)
                {
                    return true;
                }
                else
                {
                    // Only the passing errors matched by NeedToSetInErrorQueue are queued for
                    // retry; any other error is logged and dropped for this run.
                    if (NeedToSetInErrorQueue(Response))
                    {
                        FillInQueueDueError(FileName);
                        return false;
                    }
                    else
                    {
                        CommonFunctions.WriteLine("MakeConnection|Error in Downloading " + FileName + ": " + Response);
                        return false;
                    }
                }
            }
            else if (FileName.StartsWith("ssbg_") || FileName.StartsWith("vcbg_"))
            {
                // Background files come from the same server folder as html files; a new ssbg_
                // file raises IsChangedSSParams, vcbg_ does not.
                CurrentDownloadingSong = FileName;
                string ServerURL = CommonFunctions.SysParam["ServerVisuallistFolder"].Trim('/');

                string url = CommonFunctions.GenerateHardURL("." + FileName.Split('.')[1], ServerURL + "\\" + FileName.Split('.')[0]); ;
                CommonFunctions.WriteLine("MakeConnection|Downloading " + FileName);
                string Response = CommonFunctions.WebConnect(url, localFile, true);

                if (Response.ToLower().IndexOf("success") >= 0)
                {
                    CommonFunctions.DeleteFileByCheckingExist(CommonFunctions.SignagePath + FileName);
                    CommonFunctions.MoveFile(localFile, CommonFunctions.SignagePath + FileName);

                    if (FileName.StartsWith("ssbg_"))
                    {
                        CommonFunctions.IsChangedSSParams = true;
                    }
                    CurrentDownloadingSong = "";
                    return true;
                }
                CurrentDownloadingSong = "";
                if (NeedToSetInErrorQueue(Response))
                {
                    FillInQueueDueError(FileName);
                    return false;
                }
                return false;
            }

            // Media files come from ServerVisualFolder, with forward slashes turned into
            // backslashes to match the path form used above.
            CurrentDownloadingSong = FileName;
            string ServerFolderName = CommonFunctions.SysParam["ServerVisualFolder"];
            if (ServerFolderName != "") { ServerFolderName = ServerFolderName.Replace("/", "\\"); }
            string url1 = CommonFunctions.GenerateHardURL("." + FileName.Split('.')[1], ServerFolderName + "\\" + FileName.Split('.')[0]);

            CommonFunctions.WriteLine("MakeConnection|Downloading " + FileName);

            string Response1 = CommonFunctions.WebConnect(url1, localFile, false);

            if (Response1.ToLower().IndexOf("success") >= 0)
            {
                CommonFunctions.DeleteFileByCheckingExist(CommonFunctions.SignagePath + FileName);
                CommonFunctions.MoveFile(localFile, CommonFunctions.SignagePath + FileName);

                CurrentDownloadingSong = "";
                // Any success clears the all-failed flag, and the first success of the run prints
                // the progress line.
                IsAllSongDownloadFail = false;
                TotalDownloadedSongs++;
                if (TotalDownloadedSongs == 1) { CommonFunctions.MenuLog("\tSignage files are being downloaded."); }

                CommonFunctions.WriteLine("MakeConnection|Downloaded " + FileName);
                return true;
            }
            CurrentDownloadingSong = "";
            if (NeedToSetInErrorQueue(Response1))
            {
                FillInQueueDueError(FileName);
                return false;
            }
            // The flag turns on only while nothing has succeeded. For example, a first file
            // failing gives true, a second succeeding gives false, and a third failing leaves it
            // false because the count is 1.
            if (TotalDownloadedSongs == 0 || IsAllSongDownloadFail)
            {
                IsAllSongDownloadFail = true;
            }
            CommonFunctions.WriteLine("MakeConnection|Error in Downloading " + FileName + ": " + Response1);
            return false;
        }

        /// <summary>
        /// Commas wrap both ends of the list, so a lookup of ",.png," matches whole extensions
        /// only.
        /// </summary>
        private static string ImageFileTypeExtensionList()
        {
            return ",.jpeg,.jpg,.jpe,.gif,.bmp,.png,.dib,.jfif,.tif,.tiff,";
        }
        /// <summary>
        /// Deletes up to five files still marked "0", in archive order, marking each "1". It then
        /// removes the deleted names from ArchiveFiles. With seven candidates, five are deleted;
        /// the counter reaches 6 and the loop stops.
        /// </summary>
        private static void FreeMemory()
        {
            if (ArchiveFiles.Count == 0) { return; }

            int FilesDeletingCounter = 1;
            string FilesDeleted = "";
            foreach (string FileName in ArchiveFiles.AllKeys)
            {
                if (ArchiveFiles[FileName] == "0")
                {
                    if (FilesDeletingCounter > 5) { break; }
                    CommonFunctions.DeleteFileByCheckingExist(CommonFunctions.SignagePath + FileName);
                    ArchiveFiles[FileName] = "1";
                    FilesDeleted = FilesDeleted + "," + FileName;
                    FilesDeletingCounter++;
                }
            }

            if (FilesDeleted != "")
            {
                FilesDeleted = FilesDeleted.Trim(',');
                // The deleted names are rebuilt from the comma-joined string to find the entries
                // to remove.
                string[] FileWiseSplit = FilesDeleted.Split(',');
                for (int i = 0; i < FileWiseSplit.Length; i++)
                {
                    if (ArchiveFiles[FileWiseSplit[i]] == "1") { ArchiveFiles.Remove(FileWiseSplit[i]); }
                }
                CommonFunctions.WriteLine("MakeConnection|Remove Signage files: " + FilesDeleted);
            }
        }

        /// <summary>
        /// Adds the file only once, so a file already retried ("1") is not set back to "0" and
        /// retried again.
        /// </summary>
        private static void FillInQueueDueError(string FileName)
        {
            if (ErrorFiles[FileName] == null) { ErrorFiles.Add(FileName, "0"); }
        }
        /// <summary>
        /// Only responses containing "it is being used" or "operation has timed out" count as
        /// passing errors worth a retry.
        /// </summary>
        private static bool NeedToSetInErrorQueue(string Response)
        {
            if (Response.IndexOf("it is being used") >= 0 || Response.IndexOf("operation has timed out") >= 0)
            { return true; }
            return false;
        }
        /// <summary>
        /// Prints the same download summary DownloadFromGetList prints, for runs that are stopped
        /// early.
        /// </summary>
        public static void ForceConnectionClosed()
        {
            if (TotalDownloadedSongs > 0)
            {
                CommonFunctions.MenuLog("\t" + TotalDownloadedSongs.ToString() + " signage files are downloaded.");
            }
            else
            {
                CommonFunctions.MenuLog("\tNo signage files are downloaded.");
            }
        }
        /// <summary>
        /// Except for "Manually", it first updates the interval start time; "Startup" sets it to
        /// the current minute. A thread that is still running is either stopped (IsRequiredKill) or
        /// left alone, in which case the method returns. Otherwise a new background thread named
        /// ThreadName runs MakeConnection.
        /// </summary>
        public static void StartConnectionThread(string ThreadName, bool IsRequiredKill)
        {
            if (ThreadName != "Manually")
            {
                if (ThreadName == "Startup")
                {
                    // Formatting with ":00" and parsing back drops the seconds, so 14:07:39
                    // becomes 14:07:00.
                    CommonFunctions.IntervalConnectionStartTime = CommonFunctions.DateTimeParse(SignageApp.WebUI.Pages.Index.GetDateTimeInDate().ToString("MM-dd-yyyy HH:mm:00"), "MM'-'dd'-'yyyy HH:mm:ss");
                }
                CommonFunctions.SetIntervalConnectionStartTime();
            }

            if (CommonFunctions.ObjConnectionThread != null)
            {
                if (IsRequiredKill)
                {
                    if (CommonFunctions.ObjConnectionThread.ThreadState != System.Threading.ThreadState.Stopped)
                    {
                        StopConnectionThread(false);
                    }
                }
                else
                {
                    if (CommonFunctions.ObjConnectionThread.ThreadState != System.Threading.ThreadState.Stopped)
                    {
                        return;
                    }
                }
            }

            // A background thread does not keep the process alive when the app exits.
            CommonFunctions.ObjConnectionThread = new Thread(new ThreadStart(MakeConnection));
            CommonFunctions.ObjConnectionThread.Name = ThreadName;
            CommonFunctions.ObjConnectionThread.IsBackground = true;
            CommonFunctions.ObjConnectionThread.Start();
        }
        /// <summary>
        /// Interrupt raises ThreadInterruptedException in the target thread when it is blocked, for
        /// example in Thread.Sleep, and MakeConnection's catch then logs it and calls
        /// ConnectionClosed. The reference is cleared at once without waiting for the thread to
        /// end.
        /// </summary>
        public static void StopConnectionThread(bool IsUploadLog)
        {
            if (CommonFunctions.ObjConnectionThread != null)
            {
                CommonFunctions.ObjConnectionThread.Interrupt();
                CommonFunctions.ObjConnectionThread = null;
                if (IsUploadLog)
                {
                    PrepareAndUploadLogs(false);
                }
                ForceConnectionClosed();
                GC.Collect();
            }
        }
        /// <summary>
        /// Retries every five minutes until the server test page answers, then validates the key by
        /// uploading logs (every five seconds while the key is invalid). Next it fetches param,
        /// xml, event list and download list in that order, checks for an application update,
        /// downloads the listed files and uploads logs again. Every exit path calls
        /// ConnectionClosed.
        /// </summary>
        public static void MakeConnection()
        {
            try
            {
                // IsConnectionStart is set by ConnectionAttempt and cleared by ConnectionFailed
                // and ConnectionClosed, so a second run returns at once while one is in progress.
                if (CommonFunctions.IsConnectionStart) { return; }
                // When the serial in the param file differs from the one in use, the serial is
                // fetched again through GetSystemSerialNumber.
                if (CommonFunctions.ParamFileSerialNumber != CommonFunctions.SerialNumber)
                {
                    CommonFunctions.WriteLine("MakeConnection|Get SerialNumber (Param: " + CommonFunctions.ParamFileSerialNumber + " AND LAN: " + CommonFunctions.SerialNumber + ") not matched.");
                    CommonFunctions.SerialNumber = CommonFunctions.GetSystemSerialNumber();
                }

                //Get Current Date and Time
                DateTime dtCurrent = SignageApp.WebUI.Pages.Index.GetDateTimeInDate();
                // DownloadTimeLimit has the form "<number> <unit>", and the text before the last
                // space is read as minutes: "30 minutes" gives 30.
                string MinuteType = CommonFunctions.SysParam["DownloadTimeLimit"];
                MinuteType = MinuteType.Substring(0, MinuteType.LastIndexOf(" "));

                CommonFunctions.MakeConnectionLogString = new StringBuilder();

                int MnDelay = 1; int.TryParse(MinuteType, out MnDelay);
                // ConnectionInterval is in hours and is turned into minutes: 0.5 gives 30. When
                // both are 30, the end time is set 29 minutes after the start.
                int ConnectionInterval = 24; if (CommonFunctions.SysParam["ConnectionInterval"] != null) { ConnectionInterval = (int)(decimal.Parse(CommonFunctions.SysParam["ConnectionInterval"]) * 60); }
                if (MnDelay == ConnectionInterval) { MnDelay = MnDelay - 1; }
                CommonFunctions.ConnectionEndTime = dtCurrent.AddMinutes(MnDelay);

                CommonFunctions.WriteLine("MakeConnection|Start (end time: " + CommonFunctions.ConnectionEndTime.ToString("MM-dd-yyyy:HH:mm:ss") + " )");

                // The loop has no attempt limit; it ends only when the test page reply contains
                // "success".
                while (true)
                {
                    GC.Collect();
                    ConnectionAttempt();
                    if (TestInternetConnection())
                    {
                        break;
                    }
                    else
                    {
                        ConnectionFailed();
                    }
                    Thread.Sleep(new TimeSpan(0, 5, 0));
                }

                ConnectionSuccess();

                CommonFunctions.InvalidSecurityKey = false;
                bool IsLogUploaded = false;
                // Retries only while the key is marked invalid; a connection failure or any other
                // false result ends the loop without an upload.
                while (true)
                {
                    if (PrepareAndUploadLogs(true)) { IsLogUploaded = true; break; }
                    if (CommonFunctions.InvalidSecurityKey) { Thread.Sleep(new TimeSpan(0, 0, 5)); } else { break; }
                }

                // If logs were not uploaded then stop thread
                if (!IsLogUploaded) { ConnectionClosed(); return; }

                // Write log for last check for :update
                CommonFunctions.ChannelAEventListUpdated = false;
                // The event-list flag is cleared before the update check is logged.
                CommonFunctions.WriteLogForUpdate();

                // The download list (.vdnld) is fetched before DownloadFiles, which reads it from
                // DownloadPath.
                CommonFunctions.DownloadSystemFiles(".param", "Sysparam");
                Thread.Sleep(100);

                // Check : Is setting file exist
                if (!CommonFunctions.InvalidSecurityKey)
                {
                    // The location line is written and the HiddenSS element shown only when the
                    // key is valid.
                    CommonFunctions.JSRuntime.InvokeVoidAsync("WriteInId", "LocClassId", CommonFunctions.SysParam["SubscriberName"] + " - " + CommonFunctions.SysParam["LocationName"]);
                    Thread.Sleep(100);

                    CommonFunctions.JSRuntime.InvokeVoidAsync("ShowThisById", "HiddenSS");
                    Thread.Sleep(100);
                }

                CommonFunctions.DownloadSystemFiles(".vxml", "VisualXML");
                Thread.Sleep(100);

                bool IsEventListUpdated = CommonFunctions.DownloadSystemFiles(".vevt", "VisualEventList");
                Thread.Sleep(100);

                if (IsEventListUpdated) { CommonFunctions.MenuLog("\tEvent lists updated."); } else { CommonFunctions.MenuLog("\tUpdate event lists FAILED"); }
                Thread.Sleep(100);

                CommonFunctions.DownloadSystemFiles(".vdnld", "Downloadlist");
                Thread.Sleep(100);

                // .Result blocks this background thread until the package check finishes.
                CommonFunctions.IsUpdateAvailable = DownloadApplication().Result;

                PrepareAndUploadLogs(false);

                Thread.Sleep(4000);

                // DownloadFiles always returns true, so the final log upload always runs before
                // ConnectionClosed.
                if (DownloadFiles(CommonFunctions.DownloadAvailableFlag))
                {
                    CommonFunctions.WriteLine("MakeConnection|Update Manager thread completed");

                    PrepareAndUploadLogs(false);
                }
                ConnectionClosed();
            }
            catch (Exception ex)
            {
                // Exceptions, including an interrupt from StopConnectionThread, are logged and the
                // connection flag is cleared.
                WriteException(ex.ToString());
                ConnectionClosed();
            }
        }

        /// <summary>
        /// Forces to display Please Wait text
        /// </summary>
        public async static Task ShowUpdateText()
        {
            // Shows the element with id MainLoader3, then waits 100 ms before returning.
            await CommonFunctions.JSRuntime.InvokeVoidAsync("ShowThisById", "MainLoader3");
            await Task.Delay(100);
        }

        /// <summary>
        /// Downloads the per-serial update package into TempPath. Only the exact reply "Success"
        /// goes on to ApplicationFile; a "no newer" reply and any other reply are only logged.
        /// Returns true only when ApplicationFile finds a different version.
        /// </summary>
        public async static Task<bool> DownloadApplication()
        {
            bool RtnBool = false;
            CommonFunctions.WriteLine("MakeConnection|Downloading RenvoLorSignage");
            string FileName = CommonFunctions.SerialNumber + "_Signage.zip";
            string URL = CommonFunctions.GenerateHardURL(".zip", CommonFunctions.SerialNumber + "_Signage");
            string SaveFilePath = CommonFunctions.TempPath + FileName;
            await Task.Delay(100);
            string RtnStr = CommonFunctions.WebConnect(URL, SaveFilePath, true);
            await Task.Delay(100);

            StringBuilder SbLog = new StringBuilder();

            if (RtnStr == "Success")
            {
                CommonFunctions.WriteLine("MakeConnection|Downloaded New Signage zip file");

                SbLog.AppendLine(SystemLogs.UpdateRoutine_LogString("SUCCESS:" + FileName + " File Download"));

                RtnBool = ApplicationFile(SaveFilePath);
                await Task.Delay(100);
            }
            else if (RtnStr.IndexOf("no newer than local file") >= 0)
            {
                SbLog.AppendLine(SystemLogs.UpdateRoutine_LogString("SUCCESS:" + FileName + " File not newer"));
                CommonFunctions.WriteLine("MakeConnection|RenvoLorSignage not newer");
            }
            else
            {
                SbLog.AppendLine(SystemLogs.UpdateRoutine_LogString("N/A:" + FileName + " File not assigned"));
                CommonFunctions.WriteLine("MakeConnection|RenvoLorSignage not assigned");
            }
            await Task.Delay(100);
            // One update-log entry is written for each call, whichever of the three outcomes
            // happened.
            SystemLogs.WriteUpdateLogs(SbLog.ToString());
            return RtnBool;
        }

        public static bool IsUpdatedVersion(string SaveFilePath, out string Version)
        {
            bool bln = false;
            Version = "";

            if (SaveFilePath.ToLower().Contains(".exe"))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(SaveFilePath);
                Version = versionInfo.FileVersion;
                try
                {
                    // With fewer than two dots, Substring throws and the catch keeps whatever has
                    // been cut so far.
                    Version = Version.Substring(0, Version.LastIndexOf("."));
                    Version = Version.Substring(0, Version.LastIndexOf("."));
                }
                catch
                {
                }
            }
            else
            {
                byte[] readBinaryXML = null;
                string DecompressXML = "";

                using (ZipInputStream src = new ZipInputStream(File.OpenRead(SaveFilePath)))
                {
                    using (FileStream fs = new FileStream(SaveFilePath, FileMode.Open, FileAccess.Read))
                    {
                        ZipFile f = new ZipFile(fs);

                        foreach (ZipEntry zipEntry in f)
                        {
                            if (zipEntry != null)
                            {
                                if (zipEntry.Name.ToLower() == "androidmanifest.xml")
                                {
                                    // A fixed 50 KB buffer is filled by a single Read call, which
                                    // may return fewer bytes.
                                    readBinaryXML = new byte[50 * 1024];

                                    f.GetInputStream(zipEntry).Read(readBinaryXML, 0, readBinaryXML.Length);

                                    AndroidDecompress d = new AndroidDecompress();
                                    DecompressXML = d.decompressXML(readBinaryXML);

                                    break;
                                }
                            }
                        }
                    }
                }

                try
                {
                    // Get Application version
                    XmlDocument ManifestDoc = new XmlDocument();
                    // Without a resolver, no external entities or DTDs are loaded while parsing.
                    ManifestDoc.XmlResolver = null;
                    ManifestDoc.LoadXml(DecompressXML);
                    // A missing versionName attribute throws inside the try, Version stays empty,
                    // and the method returns false.
                    foreach (XmlNode ManifestNode in ManifestDoc.SelectNodes("/manifest"))
                    {
                        Version = ManifestNode.Attributes["versionName"].Value;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            string SystemAppVersion = CommonFunctions.AppVersion;
            if (Version != "" && Version != SystemAppVersion) { bln = true; }

            if (!bln)
            {
                CommonFunctions.WriteLine("InstallUpdates|RenvoLor Signage is not newer");
                SystemLogs.WriteUpdateRoutine_LogFile("SUCCESS:'RenvoLor Signage' Version checked but not newer");
            }
            return bln;
        }

        /// <summary>
        /// Writes every file entry of the zip under outFolder and creates the subfolders needed.
        /// Directory entries and entries whose path would resolve outside outFolder are skipped.
        /// File.Create overwrites files that already exist.
        /// </summary>
        public static void ExtractZipFile(string archiveFilenameIn, string outFolder)
        {
            ZipFile zf = null;
            try
            {
                using FileStream fs = File.OpenRead(archiveFilenameIn);
                zf = new ZipFile(fs);

                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)
                    {
                        // Ignore directories
                        continue;
                    }
                    String entryFileName = zipEntry.Name;

                    // 4K is optimum
                    byte[] buffer = new byte[4096];
                    using Stream zipStream = zf.GetInputStream(zipEntry);

                    // Manipulate the output filename here as desired.
                    String fullZipToPath = Path.Combine(outFolder, entryFileName);
                    // Combining paths from entry names can climb out of the folder with ".." parts
                    // or absolute names, so each full path is checked before writing.
                    if (!IsPathInsideFolder(outFolder, fullZipToPath))
                    {
                        CommonFunctions.WriteLine("ExtractZipFile|Skipped entry outside target folder: " + entryFileName);
                        continue;
                    }
                    string directoryName = Path.GetDirectoryName(fullZipToPath);
                    if (directoryName.Length > 0)
                        Directory.CreateDirectory(directoryName);

                    // Unzip file in buffered chunks. This is just as fast as
                    // unpacking to a buffer the full size of the file, but does
                    // not waste memory.
                    // The "using" will close the stream even if an exception occurs.
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            finally
            {
                if (zf != null)
                {
                    // Setting IsStreamOwner lets Close dispose the FileStream too; the using
                    // declaration disposes it again, which streams allow.
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }
        }

        /// <summary>
        /// Compares full paths. A separator is added to the base, so /tmp/Update2/x is not taken as
        /// inside /tmp/Update. The comparison is ordinal and case-sensitive; an empty base means
        /// the current folder.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string targetFull = Path.GetFullPath(path);
            return targetFull.StartsWith(baseFull, StringComparison.Ordinal);
        }

        /// <summary>
        /// Extracts the package to TempPath/Update and deletes the zip. An .apk or .exe found there
        /// decides the version check, with the .exe checked second so it wins when both exist. When
        /// the version is new, the apk moves to DownloadPath under a fixed name; for an exe, all
        /// files and folders move to DownloadPath/Update.
        /// </summary>
        public static bool ApplicationFile(string SaveFilePath)
        {
            bool bln = false;

            string DestinationPath = CommonFunctions.TempPath;

            if (File.Exists(SaveFilePath))
            {
                string ArchiveFilePath = SaveFilePath;
                string outFolder = CommonFunctions.TempPath;
                outFolder = Path.Combine(outFolder, "Update");
                if (!Directory.Exists(outFolder))
                    Directory.CreateDirectory(outFolder);

                ExtractZipFile(ArchiveFilePath, outFolder);

                CommonFunctions.DeleteFileByCheckingExist(ArchiveFilePath);

                string[] ApkFiles = Directory.GetFiles(outFolder, "*.apk");
                string[] ExeFiles = Directory.GetFiles(outFolder, "*.exe");

                StringBuilder sbLog = new StringBuilder();
                // The out argument overwrites this start value whenever a package file is checked.
                string Version = CommonFunctions.AppVersion;
                bool IsAndroidDevice = true;
                if (ApkFiles.Length != 0)
                {
                    IsAndroidDevice = true;
                    bln = IsUpdatedVersion(ApkFiles[0], out Version);
                }
                // An .exe found here overrides an .apk check made just above.
                if (ExeFiles.Length != 0)
                {
                    IsAndroidDevice = false;
                    bln = IsUpdatedVersion(ExeFiles[0], out Version);
                }

                if (bln)
                {
                    if (IsAndroidDevice)
                    {
                        CommonFunctions.MoveFile(ApkFiles[0], CommonFunctions.DownloadPath + "RenvoLorSignage.apk");
                    }
                    else
                    {
                        string UpdateDirectoryPath = Path.Combine(CommonFunctions.DownloadPath, "Update");
                        if (!System.IO.Directory.Exists(UpdateDirectoryPath))
                        {
                            System.IO.Directory.CreateDirectory(UpdateDirectoryPath);
                        }

                        foreach (string newPath in Directory.GetFiles(outFolder))
                        {
                            CommonFunctions.MoveFile(newPath, Path.Combine(CommonFunctions.DownloadPath, "Update", Path.GetFileName(newPath)));
                        }

                        // A folder that cannot be moved, for example because the target already
                        // exists, is skipped quietly.
                        foreach (string newPath in System.IO.Directory.GetDirectories(outFolder))
                        {
                            try
                            {
                                System.IO.Directory.Move(newPath, Path.Combine(CommonFunctions.DownloadPath, "Update", Path.GetFileName(newPath)));
                            }
                            catch { }
                        }
                    }

                    sbLog.AppendLine(SystemLogs.UpdateRoutine_LogString("SUCCESS:'RenvoLor Signage' New Version"));

                    CommonFunctions.WriteLine("InstallUpdates|RenvoLorSignage New Version");

                    SystemLogs.WriteUpdateLogs(sbLog.ToString());
                    sbLog = null;
                }
            }
            else
            {
                CommonFunctions.WriteLine("InstallUpdates|file not found in temp folder");
            }

            // Any serial-named .apk left in TempPath is deleted whether or not an update was
            // found; failures are only logged.
            if (File.Exists(Path.Combine(DestinationPath, CommonFunctions.SerialNumber + ".apk")))
            {
                try
                {
                    File.Delete(Path.Combine(DestinationPath, CommonFunctions.SerialNumber + ".apk"));
                }
                catch (Exception ex)
                {
                    CommonFunctions.WriteLine("ApplicationFile|Error: " + ex.Message);
                }
            }
            return bln;
        }

        /// <summary>
        /// True when the server's testconnection.html reply contains "success", compared
        /// case-insensitively.
        /// </summary>
        public static bool TestInternetConnection()
        {
            if (WebConnect(CommonFunctions.SysParam["ServerURL"].Trim('/') + @"/testconnection.html").ToLower().IndexOf("success") >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the response without saving to a file (empty path, flag false).
        /// </summary>
        public static string WebConnect(string URL)
        {
            return CommonFunctions.WebConnect(URL, "", false);
        }

        private static void ConnectionSuccess()
        {
            CommonFunctions.MenuLog("\tConnection made successfully to " + CommonFunctions.SysParam["ServerURL"] + ".");
            // The time of the last successful connection is stored in the encrypted data file and
            // in SysData.
            SaveSystemData("LastSuccessUpdate", CommonFunctions.GetDateTime("MM-dd-yyyy hh:mm:ss tt"));
            CommonFunctions.MenuLog("\nValidating security key:");
        }
        private static void ConnectionFailed()
        {
            CommonFunctions.MenuLog("\tConnection FAILED (System will automatically retry after five minutes)");
            CommonFunctions.WriteLine("MakeConnection|No Network, Retry after 5 minutes");
            // Clearing the flag between attempts lets a run started elsewhere get past the guard
            // while this loop sleeps; ConnectionAttempt sets it again.
            CommonFunctions.IsConnectionStart = false;
            SystemLogs.WriteUpdateRoutine_LogFile("Connection Failed");
        }
        private static void ConnectionClosed()
        {
            CommonFunctions.WriteLine("MakeConnection|Stop");
            CommonFunctions.IsConnectionStart = false;
        }
        private static void ConnectionAttempt()
        {
            CommonFunctions.WriteLine("MakeConnection|Attempting Connection");
            CommonFunctions.MenuLog("Attempting connection to server:");
            // Marks a run as in progress for the guard at the top of MakeConnection.
            CommonFunctions.IsConnectionStart = true;
            SaveSystemData("LastConnectionAttempt", CommonFunctions.GetDateTime("MM-dd-yyyy hh:mm:ss tt"));
        }
        /// <summary>
        /// Decrypts the serial's .dat file and updates or appends the element under Data, then
        /// encrypts it again. A new element is added only when name and value are both non-empty.
        /// Blank content causes the file to be recreated without writing the value, but SysData
        /// still gets the value.
        /// </summary>
        public static void SaveSystemData(string DataName, string Value)
        {
            string FilePath = CommonFunctions.DownloadPath + CommonFunctions.SerialNumber + ".dat";
            if (!File.Exists(FilePath))
            {
                CommonFunctions.CreateDataFile();
            }

            string EncryptedContent = AppCryptography.DecryptFileData(FilePath);

            if (EncryptedContent != "")
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(EncryptedContent);

                    // The name is placed straight into the XPath expression, so it must be a valid
                    // element name; otherwise the exception is caught and logged.
                    XmlNode NodeForSearch = doc.SelectSingleNode("//Data/" + DataName);
                    if (NodeForSearch != null)
                    {
                        NodeForSearch.InnerText = Value;
                    }
                    else
                    {
                        if (DataName != "" && Value != "")
                        {
                            XmlNode ParentNode = doc.SelectSingleNode("//Data");

                            XmlNode aNewNode = doc.CreateElement(DataName);
                            aNewNode.InnerText = Value;
                            ParentNode.AppendChild(aNewNode);
                            aNewNode = null;
                        }
                    }
                    AppCryptography.EncryptFileData(doc.InnerXml, FilePath);
                    doc = null;
                }
                catch (Exception ex)
                {
                    CommonFunctions.WriteLine("SaveSystemData|Error: " + ex.Message);
                }
            }
            else
            {
                CommonFunctions.WriteLine("SaveSystemData|Data File Exist but content is blank so delete and recreate");
                CommonFunctions.DeleteFileByCheckingExist(FilePath);
                CommonFunctions.CreateDataFile();
            }

            // SysData is updated even when the file write failed, so the in-memory value can
            // differ from the file.
            if (CommonFunctions.SysData != null)
            {
                if (CommonFunctions.SysData[DataName] == null)
                {
                    CommonFunctions.SysData.Add(DataName, Value);
                }
                else
                {
                    CommonFunctions.SysData.Set(DataName, Value);
                }
            }
        }
        /// <summary>
        /// Called from JavaScript. It stores the passed runtime in CommonFunctions.JSRuntime, then
        /// fetches param, xml, event list and download list, uploads logs and downloads files, with
        /// short delays between steps. There is no connection test, key retry or application update
        /// check, and exceptions are only logged.
        /// </summary>
        [JSInvokable]
        public async System.Threading.Tasks.Task DownloadAllSystemFiles(IJSRuntime js)
        {
            try
            {
                CommonFunctions.WriteLogForUpdate();

                CommonFunctions.JSRuntime = js;
                CommonFunctions.DownloadSystemFiles(".param", "Sysparam");
                await Task.Delay(100);

                CommonFunctions.DownloadSystemFiles(".vxml", "VisualXML");
                await Task.Delay(100);

                bool IsEventListUpdated = CommonFunctions.DownloadSystemFiles(".vevt", "VisualEventList");
                await Task.Delay(100);

                if (IsEventListUpdated) { CommonFunctions.MenuLog("\tEvent lists updated."); } else { CommonFunctions.MenuLog("\tUpdate event lists FAILED"); }
                await Task.Delay(100);

                CommonFunctions.DownloadSystemFiles(".vdnld", "Downloadlist");
                await Task.Delay(100);

                PrepareAndUploadLogs(false);

                await Task.Delay(4000);

                if (DownloadFiles(CommonFunctions.DownloadAvailableFlag))
                {
                    await Task.Delay(100);
                    CommonFunctions.WriteLine("MakeConnection|Update Manager thread completed");

                    PrepareAndUploadLogs(false);
                }
                await Task.Delay(100);
            }
            catch (Exception ex)
            {
                WriteException(ex.ToString());
            }
        }

        /// <summary>
        /// Runs the same sequence as DownloadAllSystemFiles but first writes an update-log entry
        /// for a triggered update, with no delays between the system-file fetches. DownloadFiles'
        /// lock still stops it from running downloads at the same moment as the background thread.
        /// </summary>
        [JSInvokable]
        public async System.Threading.Tasks.Task DownloadAllSystemFilesServer(IJSRuntime js)
        {
            try
            {
                CommonFunctions.WriteLine("MakeConnection|Triggered update from portal.example");

                StringBuilder sbLog = new StringBuilder();
                sbLog.AppendLine(SystemLogs.UpdateRoutine_LogString("SUCCESS:Triggered update from portal.example"));
                SystemLogs.WriteUpdateLogs(sbLog.ToString());

                CommonFunctions.WriteLogForUpdate();

                CommonFunctions.JSRuntime = js;
                CommonFunctions.DownloadSystemFiles(".param", "Sysparam");
                CommonFunctions.DownloadSystemFiles(".vxml", "VisualXML");

                bool IsEventListUpdated = CommonFunctions.DownloadSystemFiles(".vevt", "VisualEventList");
                if (IsEventListUpdated) { CommonFunctions.MenuLog("\tEvent lists updated."); } else { CommonFunctions.MenuLog("\tUpdate event lists FAILED"); }

                CommonFunctions.DownloadSystemFiles(".vdnld", "Downloadlist");

                PrepareAndUploadLogs(false);

                await Task.Delay(4000);

                if (DownloadFiles(CommonFunctions.DownloadAvailableFlag))
                {
                    CommonFunctions.WriteLine("MakeConnection|Update Manager thread completed");

                    PrepareAndUploadLogs(false);
                }
                await Task.Delay(200);
            }
            catch (Exception ex)
            {
                WriteException(ex.ToString());
            }
        }
         }
}
