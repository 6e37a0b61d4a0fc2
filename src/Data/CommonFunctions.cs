/*
 * Holds the player's process-wide state and helpers: folder paths built from the DataFolder
 * setting, parameter collections filled from defaults and then a downloaded .param file, locked
 * file writes, console and file logging, and HTTP downloads of the player's system files.
 * Parameters are set up by InitSystemParameters for defaults, then ParseParamFile to override
 * them, then InstallParamFile to apply the logging and fade values. DownloadSystemFiles re-runs
 * the matching parse step whenever a newer .param, .vxml or .vevt file arrives. It only raises
 * IsChangedVXML and RestartSignageChannel, and nothing in this class lowers them again.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SignageApp.Data
{
    /// <summary>
    /// Shared state, settings, files, logs and connection helpers of the player. Everything is
    /// static: one player runs per process.
    /// </summary>
    class CommonFunctions
    {
        /// <summary>
        /// The start's configuration: DataFolder, ServerURL, SiteUrl and Environment.
        /// </summary>
        public static IConfiguration Settings { get; set; }

        /// <summary>
        /// This must be set before PlayDefaultMedia runs, because that method calls it directly.
        /// </summary>
        public static IJSRuntime JSRuntime { get; set; }

        #region Folders, settings, versions

        public static string GetRenvoLorFolderPath()
        {
            // A null Settings, or a missing or empty DataFolder, falls back to a SignagePlayer
            // folder under local application data.
            string Folder = Settings?["DataFolder"];
            if (string.IsNullOrEmpty(Folder))
                Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SignagePlayer");
            // The result is absolute and ends in exactly one '/', because all trailing slashes and
            // backslashes are trimmed before one is added. This lets the properties below append
            // sub-folder names directly.
            return Path.GetFullPath(Folder).TrimEnd('/', '\\') + "/";
        }

        /// <summary>
        /// Each of these is recomputed from Settings on every read.
        /// </summary>
        public static string LogPath => GetRenvoLorFolderPath() + "Log/";
        public static string SignagePath => GetRenvoLorFolderPath() + "Signage/";
        public static string DownloadPath => GetRenvoLorFolderPath() + "download/";
        public static string TempPath => GetRenvoLorFolderPath() + "Temp/";

        /// <summary>
        /// The desktop host serves SignagePath at the site root; Android loads the files directly.
        /// </summary>
        public static string ViewSignagePath => Device.RuntimePlatform == Device.Android ? "file://" + SignagePath : "";

        private static readonly Version AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        public static string AppVersion = AssemblyVersion.ToString(2);
        public static string BuildVersion = AssemblyVersion.ToString();

        public static string GetEnvironment()
        {
            // Upper-casing lets "test" or "Test" match in GetENVColors. A missing Settings or key
            // gives "", which falls to the default colour.
            return (Settings?["Environment"] ?? "").ToUpper();
        }

        public static string GetENVColors()
        {
            switch (GetEnvironment())
            {
                case "TEST": return "red";
                case "UAT": return "green";
                default: return "#3493CD";
            }
        }

        public static string GetNewSiteUrl()
        {
            // The result always ends in exactly one '/'; with no SiteUrl it is just "/".
            return (Settings?["SiteUrl"] ?? "").TrimEnd('/') + "/";
        }

        public static string GetScreenResolution()
        {
            if (Device.RuntimePlatform == Device.Android)
                return DeviceDisplay.MainDisplayInfo.Width + "x" + DeviceDisplay.MainDisplayInfo.Height;
            return "Unknown";
        }

        #endregion

        #region Serial number and parameters

        public static string SerialNumber = "";
        public static string ParamFileSerialNumber = "";
        public static bool IsNew = false;

        /// <summary>
        /// The NameValueCollection indexer returns null for any key never set, so a parameter
        /// missing from both the defaults and the .param file reads as null.
        /// </summary>
        public static NameValueCollection SysParam = new NameValueCollection();
        public static NameValueCollection SysParamInfo = new NameValueCollection();
        /// <summary>
        /// Filled from the decrypted .dat file by ParseSystemData, keyed by element name.
        /// </summary>
        public static NameValueCollection SysData = new NameValueCollection();

        public static string GetSNPart()
        {
            // Takes the first interface, in the order the OS lists them, whose MAC address has any
            // non-zero byte, and returns that address as hex digits without separators. With no
            // such interface the part is empty.
            NetworkInterface Nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.GetPhysicalAddress().GetAddressBytes().Any(b => b != 0));
            return Nic == null ? "" : Nic.GetPhysicalAddress().ToString();
        }

        public static string GetSystemSerialNumber()
        {
            // A .param file already in the download folder names the serial; if there are several,
            // the first one listed is used. Otherwise the serial is "UM" plus the MAC part, or
            // just "UM" when there is no usable interface.
            string[] ParamFiles = Directory.GetFiles(DownloadPath, "*.param");
            if (ParamFiles.Length > 0)
                return Path.GetFileNameWithoutExtension(ParamFiles[0]);
            return "UM" + GetSNPart();
        }

        /// <summary>
        /// Defaults for every parameter the player reads. The download and temp folders are made
        /// here as well, so they exist before the first download.
        /// </summary>
        public static void InitSystemParameters()
        {
            // CreateDirectory does nothing for a folder that already exists, so this can run on
            // every start.
            Directory.CreateDirectory(DownloadPath);
            Directory.CreateDirectory(TempPath);

            // All values are stored as text; numeric ones are parsed where they are used, for
            // example ConnectionInterval in SetIntervalConnectionStartTime.
            SysParam["ServerURL"] = Settings?["ServerURL"] ?? "";
            SysParam["DownloadTimeLimit"] = "30 Minutes";
            SysParam["ConnectionInterval"] = "24";
            SysParam["PlayerSongFileLimit"] = "90";
            SysParam["AllottedDiskSpace"] = "10";
            SysParam["ServerVisualFolder"] = "Visuals";
            SysParam["ServerVisuallistFolder"] = "Visuallist";
            SysParam["LogFileType"] = "Signage";
            SysParam["IncludeAllFiles"] = "1";
            SysParam["IncludePlaylistFiles"] = "0";
            SysParam["IncludeSongFiles"] = "0";
            SysParam["EventListRestartFlag"] = "0";
            SysParam["ProxyIP"] = "";
            SysParam["ProxyPort"] = "";
            SysParam["ProxyUserName"] = "";
            SysParam["ProxyPassword"] = "";
            SysParam["SubscriberName"] = "";
            SysParam["LocationName"] = "";
            SysParam["AppOutputLog"] = "0";
            SysParam["VideoFadeInDuration"] = "0";
        }

        public static void ParseParamFile()
        {
            string[] ParamFiles = Directory.GetFiles(DownloadPath, "*.param");
            // Without a .param file the defaults stay as they are and ParamFileSerialNumber is not
            // touched.
            if (ParamFiles.Length == 0) { return; }

            ParamFileSerialNumber = Path.GetFileNameWithoutExtension(ParamFiles[0]);
            foreach (string Line in ReadAllLines(ParamFiles[0]))
            {
                int Pos = Line.IndexOf('=');
                // The '#' test runs before trimming, so a line with spaces before its '#' is still
                // read as a setting. Lines with no '=', or with '=' as the first character, are
                // skipped.
                if (Line.StartsWith("#") || Pos <= 0) { continue; }
                // The split is at the first '=', so "A=x=y" stores "x=y" under A. Keys the file
                // does not name keep their defaults, and a later duplicate key overwrites an
                // earlier one.
                SysParam[Line.Substring(0, Pos).Trim()] = Line.Substring(Pos + 1).Trim();
            }
        }

        public static void InstallParamFile(bool IsStartup)
        {
            // AppOutputLog must be exactly "1"; any other value, including null, turns file
            // logging off.
            IsWriteLogFile = SysParam["AppOutputLog"] == "1";
            // A value that does not parse leaves VideoFadeInDuration at 0, because TryParse writes
            // the default on failure. The invariant culture means "1.5" is read with '.' as the
            // decimal point.
            double.TryParse(SysParam["VideoFadeInDuration"], NumberStyles.Float, CultureInfo.InvariantCulture, out VideoFadeInDuration);

            string Message = ParamFileSerialNumber == "" ? "No parameter file, defaults in use" : "Parameters of " + ParamFileSerialNumber + ".param installed";
            // Messages at startup go to the OS routine log; later installs go to the parameter
            // routine log.
            if (IsStartup)
                SystemLogs.WriteOSRoutine_LogFile(Message);
            else
                SystemLogs.WriteParamRoutine_LogFile(Message);
        }

        public static bool IsParamSizeZero()
        {
            // The file is named by SerialNumber, not by ParamFileSerialNumber. A missing file
            // counts the same as an empty one.
            FileInfo ParamFile = new FileInfo(DownloadPath + SerialNumber + ".param");
            return !ParamFile.Exists || ParamFile.Length == 0;
        }

        public static void ParseSystemData()
        {
            string FilePath = DownloadPath + SerialNumber + ".dat";
            if (!File.Exists(FilePath)) { return; }
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external entities and DTDs are not fetched while the XML
                // loads.
                doc.XmlResolver = null;
                doc.LoadXml(AppCryptography.DecryptFileData(FilePath));
                // Each child of the first Data element becomes a SysData entry. Without a Data
                // element, SelectSingleNode returns null, and the resulting exception is only
                // written to the log.
                foreach (XmlNode Node in doc.SelectSingleNode("//Data").ChildNodes)
                {
                    SysData[Node.Name] = Node.InnerText;
                }
            }
            catch (Exception ex)
            {
                WriteLine("ParseSystemData|Error: " + ex.Message);
            }
        }

        public static void CreateDataFile()
        {
            // Writes an encrypted empty Data document, which ParseSystemData reads back as no
            // entries.
            AppCryptography.EncryptFileData("<Data></Data>", DownloadPath + SerialNumber + ".dat");
        }

        public static string GetRandomUniqueKey(int MinLength, int MaxLength)
        {
            const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            // The upper bound of Next is exclusive, hence the + 1: a range of 8 to 12 can yield
            // any length from 8 through 12, drawn from the 62 letters and digits.
            int Length = Random.Shared.Next(MinLength, MaxLength + 1);
            return new string(Enumerable.Range(0, Length).Select(i => Chars[Random.Shared.Next(Chars.Length)]).ToArray());
        }

        #endregion

        #region Dates and files

        /// <summary>
        /// Makes WriteFile and AppendFile run one at a time within this process; reads, moves and
        /// deletes do not take the lock.
        /// </summary>
        private static readonly object FileLock = new object();

        public static string GetDateTime()
        {
            // Month first, 24-hour clock, invariant culture; month 3, day 7 gives text starting
            // "03/07/".
            return GetDateTime("MM/dd/yyyy HH:mm:ss");
        }

        public static string GetDateTime(string Format)
        {
            return DateTime.Now.ToString(Format, CultureInfo.InvariantCulture);
        }

        public static string GetDate()
        {
            return DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        public static DateTime DateTimeParse(string Text)
        {
            DateTime Result;
            // Text that does not parse gives DateTime.MinValue instead of throwing.
            DateTime.TryParse(Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out Result);
            return Result;
        }

        public static DateTime DateTimeParse(string Text, string Format)
        {
            DateTime Result;
            // The text must match Format exactly; otherwise the result is DateTime.MinValue.
            DateTime.TryParseExact(Text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out Result);
            return Result;
        }

        public static string ReadAllText(string FilePath)
        {
            return File.ReadAllText(FilePath);
        }

        public static string[] ReadAllLines(string FilePath)
        {
            return File.ReadAllLines(FilePath);
        }

        public static void WriteFile(string FilePath, string Content)
        {
            lock (FileLock) { File.WriteAllText(FilePath, Content); }
        }

        public static void AppendFile(string FilePath, string Content)
        {
            lock (FileLock) { File.AppendAllText(FilePath, Content); }
        }

        public static void MoveFile(string SourcePath, string TargetPath)
        {
            // The true argument lets an existing target be overwritten.
            File.Move(SourcePath, TargetPath, true);
        }

        public static void DeleteFileByCheckingExist(string FilePath)
        {
            if (File.Exists(FilePath)) { File.Delete(FilePath); }
        }

        #endregion

        #region Logs

        public static bool IsWriteLogFile = false;

        public static void WriteLine(string Line)
        {
            // Every line goes to the console with a timestamp. The app output log gets the line
            // without it, and only while InstallParamFile has turned IsWriteLogFile on.
            Console.WriteLine(GetDateTime() + "|" + Line);
            if (IsWriteLogFile)
                AppOutputLogs.WriteAppOutputLogs(Line);
        }

        public static void MenuLog(string Text)
        {
            // The connection log buffer keeps the untrimmed text; only the console line is
            // trimmed.
            MakeConnectionLogString.AppendLine(Text);
            WriteLine("MenuLog|" + Text.Trim());
        }

        public static void WriteLogForUpdate()
        {
            SystemLogs.WriteUpdateRoutine_LogFile("Last check for update");
        }

        #endregion

        #region Connection

        public static Thread ObjConnectionThread;
        public static bool IsConnectionStart = false;
        public static bool InvalidSecurityKey = false;
        public static bool ChannelAEventListUpdated = false;
        public static bool DownloadAvailableFlag = false;
        public static StringBuilder MakeConnectionLogString = new StringBuilder();
        public static DateTime ConnectionEndTime;
        public static DateTime IntervalConnectionStartTime;

        /// <summary>
        /// timr fires every second and timrTH every minute.
        /// </summary>
        public static System.Timers.Timer timr = new System.Timers.Timer(1000);
        public static System.Timers.Timer timrTH = new System.Timers.Timer(60000);

        public static void SetIntervalConnectionStartTime()
        {
            // ConnectionInterval is in hours and parsed with the invariant culture, so "0.5" means
            // half an hour; text that is not a number throws. The loop moves the start forward by
            // whole intervals until it is after now: a start at 08:00, an interval of 24 and now
            // at 09:00 the next day give 08:00 the day after that. An interval of 0 or less leaves
            // the start unchanged.
            double Hours = double.Parse(SysParam["ConnectionInterval"], CultureInfo.InvariantCulture);
            while (Hours > 0 && IntervalConnectionStartTime <= SignageApp.WebUI.Pages.Index.GetDateTimeInDate())
            {
                IntervalConnectionStartTime = IntervalConnectionStartTime.AddHours(Hours);
            }
        }

        public static void Timer_Connection_Tick(object sender, EventArgs e)
        {
            DateTime Now = SignageApp.WebUI.Pages.Index.GetDateTimeInDate();
            // Once the interval start has come, a connection is started. Only while it has not
            // come is the download time limit checked, and that check also needs a started
            // connection thread whose ConnectionEndTime has passed.
            if (Now >= IntervalConnectionStartTime)
            {
                SignageAppService.StartConnectionThread("Interval", false);
            }
            else if (IsConnectionStart && ObjConnectionThread != null && Now > ConnectionEndTime)
            {
                WriteLine("MakeConnection|Download time limit reached");
                SignageAppService.StopConnectionThread(true);
            }
        }

        /// <summary>
        /// The proxy that the parameters name in ProxyIP, or null when they name none. Port 3128
        /// is used when ProxyPort is empty or "0". Credentials are set only when both the user
        /// name and the password are non-empty.
        /// </summary>
        public static WebProxy GetProxy()
        {
            if (SysParam["ProxyIP"] == null || SysParam["ProxyIP"] == "") { return null; }
            int iProxyPort = 3128;
            // An empty port or "0" keeps 3128; any other text goes to int.Parse, which throws if
            // it is not a number.
            if (SysParam["ProxyPort"] != "" && SysParam["ProxyPort"] != "0")
                iProxyPort = int.Parse(SysParam["ProxyPort"]);
            WebProxy proxy = new WebProxy(SysParam["ProxyIP"], iProxyPort);
            if (SysParam["ProxyUserName"] != null && SysParam["ProxyUserName"] != "" && SysParam["ProxyPassword"] != null && SysParam["ProxyPassword"] != "")
                proxy.Credentials = new NetworkCredential(SysParam["ProxyUserName"], SysParam["ProxyPassword"]);
            return proxy;
        }

        /// <summary>
        /// HTTP GET. With SaveFilePath "" the answer's text is returned, else the body is saved
        /// there (with the server's Last-Modified time) and "Success" is returned. With CheckNewer
        /// and a local copy, only a newer copy is asked for. Failures come back as "Error: ...".
        /// </summary>
        public static string WebConnect(string URL, string SaveFilePath, bool CheckNewer)
        {
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(URL);
                // Without a configured proxy, the request keeps its default proxy.
                Request.Proxy = GetProxy() ?? Request.Proxy;
                if (CheckNewer && SaveFilePath != "" && File.Exists(SaveFilePath))
                    Request.IfModifiedSince = File.GetLastWriteTime(SaveFilePath);

                using (HttpWebResponse Response = (HttpWebResponse)Request.GetResponse())
                using (Stream ResponseStream = Response.GetResponseStream())
                {
                    if (SaveFilePath == "")
                        return new StreamReader(ResponseStream).ReadToEnd();

                    // File.Create replaces any earlier copy before the body is copied in.
                    using (FileStream fs = File.Create(SaveFilePath))
                    {
                        ResponseStream.CopyTo(fs);
                    }
                    // The next IfModifiedSince check compares against this stamped server time, so
                    // later calls only fetch files that changed on the server.
                    File.SetLastWriteTime(SaveFilePath, Response.LastModified);
                    return "Success";
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse Response && Response.StatusCode == HttpStatusCode.NotModified)
            {
                // DownloadSystemFiles searches for this exact text to count the download as done.
                return "Remote file no newer than local file";
            }
            catch (Exception ex)
            {
                // Every other failure, including other HTTP error codes, becomes "Error: " plus
                // the exception message.
                return "Error: " + ex.Message;
            }
        }

        public static string GenerateHardURL(string Extension, string FilePath)
        {
            // Slashes are trimmed from both ends of ServerURL, and backslashes in the path become
            // '/'. A ServerURL ending in '/', the path "Visuals\UM1" and ".vxml" give that URL
            // without its slash, then "/Visuals/UM1.vxml".
            return SysParam["ServerURL"].Trim('/') + "/" + FilePath.Replace("\\", "/") + Extension;
        }

        public static bool DownloadSystemFiles(string Extension, string FolderName)
        {
            string FileName = SerialNumber + Extension;
            // Fetches <serial><extension> from the given server folder into the download folder,
            // asking only for a copy newer than the local one.
            string Response = WebConnect(GenerateHardURL(Extension, FolderName + "\\" + SerialNumber), DownloadPath + FileName, true);

            if (Response == "Success")
            {
                SystemLogs.WriteDownloadRoutine_LogFile("SUCCESS:" + FileName + " File Download");
                WriteLine("MakeConnection|Downloaded " + FileName);
                // A new copy is parsed at once. A .param file re-reads and installs the
                // parameters, a .vxml file reloads the visual document and raises IsChangedVXML,
                // and a .vevt file only raises RestartSignageChannel.
                switch (Extension)
                {
                    case ".param":
                        ParseParamFile();
                        InstallParamFile(false);
                        break;
                    case ".vxml":
                        ParseVXMLFile();
                        IsChangedVXML = true;
                        break;
                    case ".vevt":
                        RestartSignageChannel = true;
                        break;
                }
                return true;
            }
            // A not-modified answer also returns true, but nothing is parsed again.
            if (Response.IndexOf("no newer than local file") >= 0)
            {
                SystemLogs.WriteDownloadRoutine_LogFile("SUCCESS:" + FileName + " File not newer");
                WriteLine("MakeConnection|" + FileName + " not newer");
                return true;
            }
            // Any other response, including an "Error: ..." text, is logged and returns false.
            SystemLogs.WriteDownloadRoutine_LogFile("FAILED:" + FileName + " File Download - " + Response);
            WriteLine("MakeConnection|Error in Downloading " + FileName + ": " + Response);
            return false;
        }

        #endregion

        #region Scheduler state

        /// <summary>
        /// Holds the loaded .vxml document, or null when the file is missing or failed to load.
        /// </summary>
        public static XmlDocument objXmlDoc;
        public static string GadgetsNodeStr = "";
        public static Queue TodayEventList;
        public static int ParsedDay = 0;
        public static int TemplateId = 0;
        public static int EventListRestartFlag = 0;
        public static double PlayDuration = -1;
        public static double VideoFadeInDuration = 0;

        public static NameValueCollection PlayListIndex = new NameValueCollection();
        public static NameValueCollection SignagePlayListIndex = new NameValueCollection();
        public static NameValueCollection CurrentPlayListAttrs = new NameValueCollection();
        public static NameValueCollection PlayingMediaAttrs = new NameValueCollection();

        public static string CurrentPlayListNodeStr = "";
        public static string PlayingMediaNodeStr = "";
        public static string CurrentPlayingMedia = "";
        public static string CurrentPlayingPlaylist = "";
        public static string CurrentPlayingTemplate = "";
        public static string OldPlaylist = "";

        public static bool IsPlaying = false;
        public static bool IsFailoverPlaying = false;
        public static bool PlayFromCampaign = false;
        public static bool IsChangedTemplate = false;
        public static bool IsChangedSSParams = false;
        public static bool IsChangedVXML = false;
        public static bool IsSecondPresentation = false;
        public static bool RestartSignageChannel = false;
        public static bool SignageTimerStart = false;
        public static bool PreviousItemIsVideo = false;
        public static bool isSSLoaded = false;
        public static bool Once = false;
        public static bool IsUpdateAvailable = false;
        public static bool InvokeHTML = false;
        public static bool IsBlankPage = false;
        /// <summary>
        /// Set only by PlayDefaultMedia and never reset in this class.
        /// </summary>
        private static bool IsDefaultMediaShown = false;

        public static void ParseVXMLFile()
        {
            // Both values are cleared first, so a missing or unreadable file leaves no earlier
            // document in place.
            objXmlDoc = null;
            GadgetsNodeStr = "";
            string FilePath = DownloadPath + SerialNumber + ".vxml";
            if (!File.Exists(FilePath)) { return; }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(FilePath);
                objXmlDoc = doc;
                // Only the first /Signage/Gadgets element is kept, as its outer XML; without one
                // the string is empty.
                GadgetsNodeStr = doc.SelectSingleNode("/Signage/Gadgets")?.OuterXml ?? "";
            }
            catch (Exception ex)
            {
                WriteLine("Signage|Error in " + SerialNumber + ".vxml: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills TodayEventList with the lines of today's "[Weekday]" block and returns today's
        /// day of the month. A "pause" line anywhere leaves the list null and returns 0.
        /// </summary>
        public static int GetTodaysEventList(string FilePath)
        {
            TodayEventList = null;
            string[] Lines = ReadAllLines(FilePath).Select(l => l.Trim()).ToArray();
            // A line reading "pause" in any letter case, anywhere in the file, even outside
            // today's block, ends the call here with the list still null.
            if (Lines.Any(l => l.ToLower() == "pause")) { return 0; }

            DateTime Today = SignageApp.WebUI.Pages.Index.GetDateTimeInDate();
            string Block = "";
            TodayEventList = new Queue();
            foreach (string Line in Lines)
            {
                // A bracketed line switches the current block. Lines count only while the block
                // name matches today's weekday enum name, ignoring case, so "[monday]" matches on
                // a Monday. Blank lines and lines before any header are dropped.
                if (Line.StartsWith("[") && Line.EndsWith("]"))
                    Block = Line.Trim('[', ']');
                else if (Line != "" && string.Equals(Block, Today.DayOfWeek.ToString(), StringComparison.OrdinalIgnoreCase))
                    TodayEventList.Enqueue(Line);
            }
            // A day with no block still returns the day of the month, with an empty queue.
            return Today.Day;
        }

        public static void ParseEventList()
        {
            string FilePath = DownloadPath + SerialNumber + ".vevt";
            // ParsedDay is 0 when there is no .vevt file or when the file holds a pause line.
            ParsedDay = File.Exists(FilePath) ? GetTodaysEventList(FilePath) : 0;
        }

        public static void SetVideoTimeFrame(string Text)
        {
            // Each call overwrites the file under the file lock.
            WriteFile(TempPath + "videotimeframe.txt", Text);
        }

        public static void SetDefaultPlaylist()
        {
            // The page is written only when missing, so an existing default.html is kept. The
            // written page is a black box filling the viewport.
            if (!File.Exists(SignagePath + "default.html"))
                WriteFile(SignagePath + "default.html", "<div style=\"width:100vw;height:100vh;background-color:#000000\"></div>");
        }

        /// <summary>
        /// Shows default.html once per stretch of default play. IsChangedTemplate makes the next
        /// PlaySignage rebuild its template, which also ends the stretch.
        /// </summary>
        public static void PlayDefaultMedia()
        {
            // The call returns early only while both flags are still set; once IsChangedTemplate
            // is cleared, the next call shows the page again.
            if (IsDefaultMediaShown && IsChangedTemplate) { return; }
            IsDefaultMediaShown = true;
            IsChangedTemplate = true;
            WriteLine("Signage|Playing default media");
            // The script call is not awaited, so a failure in it does not surface here.
            JSRuntime.InvokeVoidAsync("WriteHTML", ReadAllText(SignagePath + "default.html"));
        }

        #endregion

        #region App update

        /// <summary>
        /// Hands the package that SignageAppService.ApplicationFile staged to the OS.
        /// </summary>
        public static async Task CheckAppUpdates()
        {
            // ShowUpdateText completes before any package is handed over.
            await SignageAppService.ShowUpdateText();
            string Package = "";
            try
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    // On Android, the package at a fixed name in the download folder is opened
                    // through the Launcher, so the OS handles it.
                    Package = DownloadPath + "RenvoLorSignage.apk";
                    WriteLine("InstallUpdates|Installing " + Package);
                    await Launcher.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(Package) });
                }
                else
                {
                    // On other platforms, the first .exe in the Update sub-folder is started
                    // through the shell. No .exe, or no such folder, throws and is logged as a
                    // failure below.
                    Package = Directory.GetFiles(DownloadPath + "Update", "*.exe")[0];
                    WriteLine("InstallUpdates|Installing " + Package);
                    Process.Start(new ProcessStartInfo(Package) { UseShellExecute = true });
                }
                // Success here means only that the package was handed to the OS.
                SystemLogs.WriteUpdateRoutine_LogFile("SUCCESS:" + Path.GetFileName(Package) + " handed to the OS");
            }
            catch (Exception ex)
            {
                WriteLine("InstallUpdates|Error: " + ex.Message);
                SystemLogs.WriteUpdateRoutine_LogFile("FAILED:" + Path.GetFileName(Package) + " Install - " + ex.Message);
            }
            // The flag is cleared whether the hand-over worked or failed.
            IsUpdateAvailable = false;
        }

        #endregion
    }
}
