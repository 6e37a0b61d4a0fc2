/*
 * Gathers application output from AppOutput.log, wraps it in a plain-text header and posts it to
 * the server. PrepareAndUploadLogs drives the cycle: PrepareAppOutputLogs moves AppOutput.log into
 * AppOutput_temp.log and reads that backlog, UploadAppOutputLogs posts it, and only a success
 * reply leads to ClearAppOutputLogs. A failed upload leaves the backlog in the temp file for the
 * next attempt. Meanwhile WriteAppOutputLogs keeps appending to AppOutput.log between cycles.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace SignageApp.Data
{
    class AppOutputLogs
    {
        /// <summary>
        /// On Android, version and platform come from DeviceInfo; on any other runtime the app
        /// version and the fixed label Windows are used.
        /// </summary>
        public static string version = Device.RuntimePlatform == Device.Android ? DeviceInfo.VersionString : CommonFunctions.AppVersion;
        public static string platform = Device.RuntimePlatform == Device.Android ? DeviceInfo.Platform.ToString() : "Windows";

        /// <summary>
        /// Each line already ends in CR LF and the caller's AppendLine adds another, leaving a
        /// blank line before the log body.
        /// </summary>
        private static string LogFileHeader()
        {
            StringBuilder sbLogContent = new StringBuilder();
            sbLogContent.Append("#PlayerSerialNumber=" + CommonFunctions.SerialNumber + "\r\n");
            sbLogContent.Append("#" + CommonFunctions.GetDateTime() + "|WeltaRix Version=" + CommonFunctions.AppVersion + "\r\n");
            sbLogContent.Append("#" + CommonFunctions.GetDateTime() + "|OS Name=" + platform + " " + version + "\r\n");
            return sbLogContent.ToString();
        }

        private static string LogFileFooter()
        {
            return "";
        }

        /// <summary>
        /// The reply is compared case-insensitively with success. Any other text, including an
        /// upload error message, is only logged, and the files stay as they are for the next
        /// attempt.
        /// </summary>
        public static void PrepareAndUploadLogs()
        {
            string response = UploadAppOutputLogs(PrepareAppOutputLogs());
            if (response.ToLower() == "success")
            {
                CommonFunctions.WriteLine("MakeConnection|Uploaded AppOutput Log ");
                ClearAppOutputLogs();
            }
            else
                CommonFunctions.WriteLine("MakeConnection|AppOutput " + response);
        }

        private static StringBuilder PrepareAppOutputLogs()
        {
            StringBuilder SbLogContent = new StringBuilder();
            SbLogContent.AppendLine(LogFileHeader());
            AppendOldAppOutputLogs();
            // With no AppOutput.log yet, the move made no temp file either.
            string str = System.IO.File.Exists(CommonFunctions.LogPath + "AppOutput_temp.log") ? System.IO.File.ReadAllText(CommonFunctions.LogPath + "AppOutput_temp.log") : "";
            if (str != "")
            {
                // Trimming trailing newline characters keeps AppendLine from leaving an empty line
                // before the footer.
                str = str.TrimEnd(Environment.NewLine.ToCharArray());
                SbLogContent.AppendLine(str);
            }
            SbLogContent.AppendLine(LogFileFooter());
            return SbLogContent;
        }

        private static string UploadAppOutputLogs(StringBuilder LogContent)
        {
            string sResponse = "";
            // Encoding.ASCII turns any non-ASCII character in the log into a question mark.
            Byte[] PostData = Encoding.ASCII.GetBytes(LogContent.ToString());
            Byte[] ResponseData = null;
            // Process-wide setting: the request body is sent at once instead of after an HTTP
            // 100-Continue reply.
            System.Net.ServicePointManager.Expect100Continue = false;
            WebClient wc = new WebClient();
            wc.Proxy = CommonFunctions.GetProxy() ?? wc.Proxy;
            wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            string url = CommonFunctions.SysParam["ServerURL"].Trim('/') + "/postsignage_logs/post_appoutput_log_np.aspx";
            try
            {
                // On any exception ResponseData stays null, so the error text is returned in place
                // of a server reply.
                ResponseData = wc.UploadData(url, "POST", PostData);
                wc = null;
            }
            catch (Exception ex)
            {
                sResponse = "Error: Upload AppOutput Log file Connection - " + ex.Message;
            }
            if (ResponseData != null)
                sResponse = Encoding.ASCII.GetString(ResponseData);
            PostData = null;
            ResponseData = null;
            return sResponse;
        }

        /// <summary>
        /// AppOutput.log was emptied during preparation, so it now holds only lines written while
        /// the upload ran. Copying it over the temp file replaces the uploaded backlog with just
        /// those lines, so none are lost, and AppOutput.log is then emptied. Errors are swallowed.
        /// </summary>
        private static void ClearAppOutputLogs()
        {
            try
            {
                string FilePath = CommonFunctions.LogPath + "AppOutput.log";
                FileInfo objFileInfo = new FileInfo(FilePath);
                if (objFileInfo.Exists)
                    objFileInfo.CopyTo(CommonFunctions.LogPath + "AppOutput_temp.log", true);
                objFileInfo = null;
                CommonFunctions.WriteFile(FilePath, "");
            }
            catch
            { }
        }

        /// <summary>
        /// Appends all of AppOutput.log to the backlog and empties it, so after failed uploads the
        /// backlog keeps growing until one succeeds; I/O errors are ignored.
        /// </summary>
        private static void AppendOldAppOutputLogs()
        {
            string FilePath = CommonFunctions.LogPath + "AppOutput.log";
            try
            {
                if (System.IO.File.Exists(FilePath))
                {
                    CommonFunctions.AppendFile(CommonFunctions.LogPath + "AppOutput_temp.log", System.IO.File.ReadAllText(FilePath));
                }
                CommonFunctions.WriteFile(FilePath, "");
            }
            catch
            { }
        }

        /// <summary>
        /// This is used ONLY TO WRITE APPLICATION OUTPUT to AppOutput.log
        /// For Any other text to log use WriteLine method.
        /// </summary>
        public static void WriteAppOutputLogs(string Line)
        {
            try
            {
                // FileShare.None means that a write finding the file held by another writer
                // throws, and the catch drops that line. WriteThrough asks the OS to write through
                // to disk.
                using (FileStream fs = new FileStream(CommonFunctions.LogPath + "AppOutput.log", FileMode.Append, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    using (StreamWriter w = new StreamWriter(fs))
                    {
                        w.Write(CommonFunctions.GetDateTime("MM-dd-yyyy:HH:mm:ss ffff") + "|" + Line + "\r\n");
                        w.Close();
                    }
                    fs.Close();
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Same timestamped append as WriteAppOutputLogs, but to Developer.log, which nothing in
        /// this class uploads.
        /// </summary>
        public static void WriteDevLogs(string Line)
        {
            try
            {
                using (FileStream fs = new FileStream(CommonFunctions.LogPath + "Developer.log", FileMode.Append, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    using (StreamWriter w = new StreamWriter(fs))
                    {
                        w.Write(CommonFunctions.GetDateTime("MM-dd-yyyy:HH:mm:ss ffff") + "|" + Line + "\r\n");
                        w.Close();
                    }
                    fs.Close();
                }
            }
            catch
            { }
        }

    }
}
