/*
 * Writes encrypted, line-by-line logs for update, download, parameter and playback events,
 * assembles them into a report with an encrypted header and footer, posts it to the server and
 * empties the sources. Each stored line is encrypted on its own with UniqueKeyForLogFiles, so the
 * report is a concatenation of independently encrypted lines. Playback events go to EventLst.log,
 * which is rolled into Channel.log when a report is prepared and replaced when logs are cleared,
 * so PrepareSystemLogs, UploadSystemLogs and ClearSystemLogs share those files as state. GoBack
 * keeps a JavaScript runtime in a static property to step browser history back.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using Microsoft.JSInterop;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SignageApp.Data
{
    class SystemLogs
    {
        /// <summary>
        /// The same value is passed to EncryptInString and DecryptInString for every header, footer
        /// and log line; as a public static field, any change affects all later writes and reads.
        /// </summary>
        public static string UniqueKeyForLogFiles = "LOGKEY_PLACEHOLD";

        public static string version = Device.RuntimePlatform == Device.Android ? DeviceInfo.VersionString : CommonFunctions.AppVersion;
        public static string platform = Device.RuntimePlatform == Device.Android ? DeviceInfo.Platform.ToString() : "Windows";

        /// <summary>
        /// Each header line is encrypted separately. The last one uses Append rather than
        /// AppendLine because PrepareSystemLogs adds the line break when it appends the header.
        /// </summary>
        private static string LogFileHeader()
        {
            StringBuilder sbLogContent = new StringBuilder();
            sbLogContent.AppendLine(AppCryptography.EncryptInString(UniqueKeyForLogFiles, "#PlayerSerialNumber=" + CommonFunctions.SerialNumber));
            sbLogContent.AppendLine(AppCryptography.EncryptInString(UniqueKeyForLogFiles, "#LogFileType=" + CommonFunctions.SysParam["LogFileType"]));
            sbLogContent.AppendLine(AppCryptography.EncryptInString(UniqueKeyForLogFiles, "#" + CommonFunctions.GetDateTime() + "|WeltaRix Version=" + CommonFunctions.AppVersion));
            sbLogContent.AppendLine(AppCryptography.EncryptInString(UniqueKeyForLogFiles, "#" + CommonFunctions.GetDateTime() + "|OS Platform= " + platform + " " + version));
            sbLogContent.Append(AppCryptography.EncryptInString(UniqueKeyForLogFiles, "#" + CommonFunctions.GetDateTime() + "|Screen Resolution=" + CommonFunctions.GetScreenResolution()));
            string sHeader = sbLogContent.ToString();
            sbLogContent = null;
            return sHeader;
        }
        private static string LogFileFooter()
        {
            return AppCryptography.EncryptInString(UniqueKeyForLogFiles, CommonFunctions.GetDateTime() + "|Player log file successfully prepared");
        }

        /// <summary>
        /// Only formats the update-routine line, in plain text, and writes nothing;
        /// WriteUpdateRoutine_LogFile builds the same text and sends it to the encrypted file.
        /// </summary>
        public static string UpdateRoutine_LogString(string msg)
        {
            return CommonFunctions.GetDateTime() + "|UPDT|Update Routine|" + msg;
        }
        public static void WriteUpdateRoutine_LogFile(string msg)
        {
            WriteUpdateLogs(CommonFunctions.GetDateTime() + "|UPDT|Update Routine|" + msg + Environment.NewLine);
        }
        public static void WriteDownloadRoutine_LogFile(string msg)
        {
            WriteDownloadLogs(CommonFunctions.GetDateTime() + "|DNLD|Download Routine|" + msg + Environment.NewLine);
        }
        public static void WriteParamRoutine_LogFile(string msg)
        {
            WriteParamLogs(CommonFunctions.GetDateTime() + "|PARA|Parser Routine|" + msg + Environment.NewLine);
        }
        /// <summary>
        /// Startup messages share SysParam.log and the PARA tag with parser messages and differ
        /// only in the Startup label.
        /// </summary>
        public static void WriteOSRoutine_LogFile(string msg)
        {
            WriteParamLogs(CommonFunctions.GetDateTime() + "|PARA|Startup|" + msg + Environment.NewLine);
        }

        public static void WriteUpdateLogs(string Logs)
        {
            WriteEncryptedLog(CommonFunctions.LogPath + "UpdtLst.log", Logs);
        }
        public static void WriteDownloadLogs(string Logs)
        {
            WriteEncryptedLog(CommonFunctions.LogPath + "DwnldLst.log", Logs);
        }
        public static void WriteParamLogs(string Logs)
        {
            WriteEncryptedLog(CommonFunctions.LogPath + "SysParam.log", Logs);
        }
        public static void WriteSyncParamLogs(string Logs)
        {
            WriteEncryptedLog(CommonFunctions.LogPath + "MenuSyncParam.log", Logs);
        }
        /// <summary>
        /// A campaign flag prefixes the tag with VC, so a Prefix of X becomes VCX. All signage,
        /// image and video events go to EventLst.log.
        /// </summary>
        public static void WriteSignageFileLogs(string Prefix, string MediaFile, string Message, bool PlayFromCampaign)
        {
            if (PlayFromCampaign) { Prefix = "VC" + Prefix; }
            string Logs = CommonFunctions.GetDateTime() + "|" + Prefix + "|" + MediaFile + "|" + Message + Environment.NewLine;
            WriteEncryptedLog(CommonFunctions.LogPath + "EventLst.log", Logs);
        }
        public static void WriteImageLogs(string MediaFile, string Message, bool PlayFromCampaign)
        {
            string writeMode = "IMG";
            if (PlayFromCampaign) { writeMode = "VCIMG"; }
            string Logs = CommonFunctions.GetDateTime() + "|" + writeMode + "|" + MediaFile + "|" + Message + Environment.NewLine;
            WriteEncryptedLog(CommonFunctions.LogPath + "EventLst.log", Logs);
        }
        public static void WriteVideoLogs(string MediaFile, string Message, bool PlayFromCampaign)
        {
            string writeMode = "VDO";
            if (PlayFromCampaign) { writeMode = "VCVDO"; }
            string Logs = CommonFunctions.GetDateTime() + "|" + writeMode + "|" + MediaFile + "|" + Message + Environment.NewLine;
            WriteEncryptedLog(CommonFunctions.LogPath + "EventLst.log", Logs);
        }

        /// <summary>
        /// The content is trimmed of newline characters at both ends and split on each NewLine
        /// character, so with CR LF the gap between CR and LF yields empty pieces, which the empty
        /// check drops. Example: a\r\nb\r\n becomes a\r\nb, splits into a, an empty piece and b,
        /// and writes two encrypted lines. Each surviving piece is whitespace-trimmed and encrypted
        /// alone, so the file holds one cipher line per plain line.
        /// </summary>
        private static void WriteEncryptedLog(string FilePath, string LogContents)
        {
            LogContents = LogContents.Trim(Environment.NewLine.ToCharArray());
            StringBuilder SbLogContent = new StringBuilder();
            foreach (string Line in LogContents.Split(Environment.NewLine.ToCharArray()))
            {
                string line = Line.Trim(Environment.NewLine.ToCharArray());
                line = line.Trim();
                if (line != "")
                {
                    string sEncString = AppCryptography.EncryptInString(UniqueKeyForLogFiles, line);
                    SbLogContent.AppendLine(sEncString);
                }
            }
            CommonFunctions.AppendFile(FilePath, SbLogContent.ToString());
            SbLogContent = null;
        }

        private static string ReadEncryptedLog(string FilePath)
        {
            StringBuilder SbLogContent = new StringBuilder();
            foreach (string Line in System.IO.File.ReadAllLines(FilePath))
            {
                string line = Line.Trim(Environment.NewLine.ToCharArray());
                string sDncString = AppCryptography.DecryptInString(UniqueKeyForLogFiles, line);
                SbLogContent.AppendLine(sDncString);
            }
            return SbLogContent.ToString();
        }

        /// <summary>
        /// Source files are copied as stored, still encrypted, without decryption. Missing or empty
        /// files are skipped, and trailing newlines are trimmed so no blank lines appear between
        /// sections.
        /// </summary>
        public static StringBuilder PrepareSystemLogs()
        {
            CommonFunctions.WriteLine("MakeConnection|Preparing Player Log");
            StringBuilder SbLogContent = new StringBuilder();
            SbLogContent.AppendLine(LogFileHeader());
            string[] Files = "MenuSyncParam.log,SysParam.log,UpdtLst.log,DwnldLst.log".Split(new char[] { ',' });
            for (int i = 0; i < Files.Length; i++)
            {
                string FilePath = CommonFunctions.LogPath + Files[i];
                if (System.IO.File.Exists(FilePath))
                {
                    string str = System.IO.File.ReadAllText(FilePath);
                    if (str != "")
                    {
                        str = str.TrimEnd(Environment.NewLine.ToCharArray());
                        SbLogContent.AppendLine(str);
                    }
                }
            }
            // Moves pending playback events from EventLst.log into Channel.log and empties
            // EventLst.log, so the filters below see every event not yet cleared.
            EventListLog("Append");
            // IncludeAllFiles set to 1 takes all of Channel.log and ignores the other two flags.
            // Otherwise the playlist flag adds rows containing .v3u and the song flag adds the
            // rest, so both flags together add every row, playlist rows first, and neither adds
            // none.
            if (CommonFunctions.SysParam["IncludeAllFiles"] == "1")
            {
                PrintEventLog("All", SbLogContent);
            }
            else
            {
                if (CommonFunctions.SysParam["IncludePlaylistFiles"] == "1")
                    PrintEventLog(".v3u", SbLogContent);
                if (CommonFunctions.SysParam["IncludeSongFiles"] == "1")
                    PrintEventLog("IncludeSongFiles", SbLogContent);
            }
            SbLogContent.AppendLine(LogFileFooter());
            return SbLogContent;
        }

        /// <summary>
        /// Returns the server's reply body, or an error message when the post throws, leaving the
        /// caller to decide from that text; the error is also written to the general log.
        /// </summary>
        public static string UploadSystemLogs(StringBuilder LogContent)
        {
            CommonFunctions.WriteLine("MakeConnection|Uploading Player Log");
            string sResponse = "";
            Byte[] PostData = Encoding.ASCII.GetBytes(LogContent.ToString());
            Byte[] ResponseData = null;
            System.Net.ServicePointManager.Expect100Continue = false;
            WebClient wc = new System.Net.WebClient();
            wc.Proxy = CommonFunctions.GetProxy() ?? wc.Proxy;
            wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            string url = CommonFunctions.SysParam["ServerURL"].Trim('/') + "/postsignage_logs/index_new_signage_player.aspx";
            try
            {
                ResponseData = wc.UploadData(url, "POST", PostData);
            }
            catch (Exception ex)
            {
                sResponse = "Connection Error: Upload Log file Connection - " + ex.Message;
                CommonFunctions.WriteLine("MakeConnection|" + sResponse);
            }
            wc = null;
            if (ResponseData != null)
                sResponse = Encoding.ASCII.GetString(ResponseData);
            PostData = null;
            ResponseData = null;
            return sResponse;
        }

        /// <summary>
        /// Empties the four source files rather than deleting them, then calls EventListLog with
        /// Copy. That overwrites Channel.log with whatever reached EventLst.log since
        /// PrepareSystemLogs ran, so events logged during the upload stay for the next report.
        /// </summary>
        public static void ClearSystemLogs()
        {
            string[] Files = "MenuSyncParam.log,SysParam.log,UpdtLst.log,DwnldLst.log".Split(new char[] { ',' });
            for (int i = 0; i < Files.Length; i++)
            {
                string FilePath = CommonFunctions.LogPath + Files[i];
                if (System.IO.File.Exists(FilePath))
                {
                    CommonFunctions.WriteFile(FilePath, "");
                }
            }
            EventListLog("Copy");
            CommonFunctions.WriteLine("MakeConnection|Clear all log files");
        }

        /// <summary>
        /// Copy replaces Channel.log with EventLst.log, and any other mode appends to it; both then
        /// empty EventLst.log. When EventLst.log is absent, Channel.log is left untouched. All
        /// exceptions are swallowed, so a failed move leaves the files as they were at that point.
        /// </summary>
        private static void EventListLog(string Mode)
        {
            try
            {
                string FilePath = CommonFunctions.LogPath + "EventLst.log";
                if (Mode == "Copy")
                {
                    if (System.IO.File.Exists(FilePath))
                    {
                        System.IO.File.Copy(FilePath, CommonFunctions.LogPath + "Channel.log", true);
                    }
                    CommonFunctions.WriteFile(FilePath, "");
                }
                else
                {
                    if (System.IO.File.Exists(FilePath))
                    {
                        CommonFunctions.AppendFile(CommonFunctions.LogPath + "Channel.log", System.IO.File.ReadAllText(FilePath));
                    }
                    CommonFunctions.WriteFile(FilePath, "");
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Rows are appended in their stored encrypted form; only the filtering uses decrypted
        /// text. All copies the whole file, IncludeSongFiles keeps rows whose text lacks .v3u, and
        /// any other value keeps rows whose text contains that value.
        /// </summary>
        private static void PrintEventLog(string LogFor, StringBuilder SbLogContent)
        {
            if (LogFor == "All")
            {
                if (System.IO.File.Exists(CommonFunctions.LogPath + "Channel.log"))
                {
                    string str = System.IO.File.ReadAllText(CommonFunctions.LogPath + "Channel.log");
                    if (str != "")
                    {
                        str = str.TrimEnd(Environment.NewLine.ToCharArray());
                        SbLogContent.AppendLine(str);
                    }
                }
            }
            else
            {
                if (System.IO.File.Exists(CommonFunctions.LogPath + "Channel.log"))
                {
                    string[] Rows = System.IO.File.ReadAllLines(CommonFunctions.LogPath + "Channel.log");
                    foreach (string row in Rows)
                    {
                        // Rows are encrypted: the filters read their decrypted text.
                        string text = AppCryptography.DecryptInString(UniqueKeyForLogFiles, row);
                        if (LogFor == "IncludeSongFiles")
                        {
                            if (text.IndexOf(".v3u") < 0)
                                SbLogContent.AppendLine(row);
                        }
                        else
                        {
                            if (text.IndexOf(LogFor) >= 0)
                                SbLogContent.AppendLine(row);
                        }
                    }
                }
            }
        }

    }

    //Takes care of processing navigation commands
    public class GoBack
    {
        /// <summary>
        /// Static, so every GoBack instance shares it, and the most recently constructed one
        /// decides which runtime GoBackInTime uses.
        /// </summary>
        private static Microsoft.JSInterop.IJSRuntime JSRuntime { get; set; }

        public GoBack(Microsoft.JSInterop.IJSRuntime jSRuntime)
        {
            JSRuntime = jSRuntime;
        }
        /// <summary>
        /// Does nothing until a GoBack has been constructed with a non-null runtime; after that it
        /// asks the browser to go one step back in history.
        /// </summary>
        public static async System.Threading.Tasks.Task GoBackInTime()
        {
            if (JSRuntime != null)
            {
                await JSRuntime.InvokeVoidAsync("history.go", -1);
            }
        }
    }
}
