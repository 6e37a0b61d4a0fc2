/*
 * Tests the encrypted log files and the system data file. The tests write each kind of log entry,
 * read what PrepareSystemLogs builds, upload through PrepareAndUploadLogs, and round-trip values
 * through SaveSystemData and ParseSystemData. The constructor sets the serial directly because
 * these tests do not call StartPlayer. Rows splits an upload builder into lines and decrypts each
 * one with the log key.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SignageApp.Data;
using Xunit;

namespace SignageApp.Tests
{
    public class LogTests : PlayerTest
    {
        public LogTests()
        {
            CommonFunctions.SerialNumber = Serial;
        }

        private static string[] Rows(System.Text.StringBuilder Upload)
        {
            // Splitting on both CR and LF leaves an empty piece between each pair, and
            // RemoveEmptyEntries drops those pieces before decryption.
            return Upload.ToString().Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(l => AppCryptography.DecryptInString(SystemLogs.UniqueKeyForLogFiles, l)).ToArray();
        }

        [Fact]
        public async Task UploadSendsEncryptedLogsAndAppOutputThenClearsThem()
        {
            Portal portal = await StartPortal();
            // The flag is turned on before WriteLine so that its line reaches the app output log.
            CommonFunctions.IsWriteLogFile = true;
            SystemLogs.WriteParamRoutine_LogFile("param line");
            SystemLogs.WriteUpdateRoutine_LogFile("update line");
            SystemLogs.WriteDownloadRoutine_LogFile("download line");
            SystemLogs.WriteImageLogs("a.png", "Played [1.v3u]", false);
            CommonFunctions.WriteLine("Test|app output line");

            // With the portal running, the upload is expected to report true.
            Assert.True(SignageAppService.PrepareAndUploadLogs(false));

            string[] Received = DecryptLines(Path.Combine(portal.Received, "SystemLogs.log"));
            Assert.Equal("#PlayerSerialNumber=" + Serial, Received[0]);
            Assert.Equal("#LogFileType=Signage", Received[1]);
            // Rows 0 and 1 are the header, rows 2 to 4 are not checked, and rows 5 to 9 follow the
            // order of the writes above, ending with the prepared line.
            Assert.EndsWith("|PARA|Parser Routine|param line", Received[5]);
            Assert.EndsWith("|UPDT|Update Routine|update line", Received[6]);
            Assert.EndsWith("|DNLD|Download Routine|download line", Received[7]);
            Assert.EndsWith("|IMG|a.png|Played [1.v3u]", Received[8]);
            Assert.EndsWith("|Player log file successfully prepared", Received[9]);
            Assert.Contains("|Test|app output line", File.ReadAllText(Path.Combine(portal.Received, "AppOutputLogs.log")));
            // After upload each log is emptied but still exists, so ReadAllText returns "" instead
            // of throwing.
            foreach (string Log in new[] { "SysParam.log", "UpdtLst.log", "DwnldLst.log", "EventLst.log", "AppOutput.log" })
                Assert.Equal("", File.ReadAllText(CommonFunctions.LogPath + Log));
            Assert.DoesNotContain("app output line", File.ReadAllText(CommonFunctions.LogPath + "AppOutput_temp.log"));
        }

        [Fact]
        public void IncludeFlagsPickThePlayEventsSent()
        {
            SystemLogs.WriteImageLogs("list.png", "Played [1.v3u]", false);
            SystemLogs.WriteVideoLogs("song.mp4", "Played", true);

            // With IncludeAllFiles off, each Include flag picks one kind of play event: playlist
            // images, then song videos, then neither.
            CommonFunctions.SysParam["IncludeAllFiles"] = "0";
            CommonFunctions.SysParam["IncludePlaylistFiles"] = "1";
            Assert.Single(Rows(SystemLogs.PrepareSystemLogs()), r => r.Contains("|IMG|list.png|"));
            Assert.DoesNotContain(Rows(SystemLogs.PrepareSystemLogs()), r => r.Contains("song.mp4"));

            CommonFunctions.SysParam["IncludePlaylistFiles"] = "0";
            CommonFunctions.SysParam["IncludeSongFiles"] = "1";
            string[] Songs = Rows(SystemLogs.PrepareSystemLogs());
            Assert.Single(Songs, r => r.Contains("|VCVDO|song.mp4|"));
            Assert.DoesNotContain(Songs, r => r.Contains("list.png"));

            CommonFunctions.SysParam["IncludeSongFiles"] = "0";
            Assert.DoesNotContain(Rows(SystemLogs.PrepareSystemLogs()), r => r.Contains(".png") || r.Contains(".mp4"));
        }

        [Fact]
        public void FailedUploadKeepsTheLogs()
        {
            // The first upload, before any output is written, has nothing to send.
            AppOutputLogs.PrepareAndUploadLogs();
            CommonFunctions.IsWriteLogFile = true;
            SystemLogs.WriteDownloadRoutine_LogFile("kept");
            CommonFunctions.WriteLine("Test|kept output");

            // With the portal unreachable the upload returns false, and the asserts below expect
            // the logs to be kept.
            Assert.False(SignageAppService.PrepareAndUploadLogs(false));
            AppOutputLogs.PrepareAndUploadLogs();

            Assert.Contains(DecryptLines(CommonFunctions.LogPath + "DwnldLst.log"), l => l.EndsWith("|kept"));
            Assert.Contains("|Test|kept output", File.ReadAllText(CommonFunctions.LogPath + "AppOutput_temp.log"));
        }

        [Fact]
        public void MultiLineEntryBecomesOneEncryptedLineEachAndBlankLinesNone()
        {
            // Lines that are blank or hold only spaces are expected to be dropped, leaving the two
            // text lines each encrypted on its own line.
            SystemLogs.WriteSyncParamLogs("first\r\n\r\n   \nsecond\n");

            Assert.Equal(2, File.ReadAllLines(CommonFunctions.LogPath + "MenuSyncParam.log").Length);
            Assert.Equal(new[] { "first", "second" }, DecryptLines(CommonFunctions.LogPath + "MenuSyncParam.log"));
        }

        [Fact]
        public void DataFileRoundTripsEncrypted()
        {
            SignageAppService.SaveSystemData("LastSuccessUpdate", "first");
            // The second save for the same key is expected to replace the first, as the value
            // "second" read back below shows.
            SignageAppService.SaveSystemData("LastSuccessUpdate", "second");
            SignageAppService.SaveSystemData("LastConnectionAttempt", "third");
            CommonFunctions.SysData.Clear();

            CommonFunctions.ParseSystemData();

            Assert.Equal("second", CommonFunctions.SysData["LastSuccessUpdate"]);
            Assert.Equal("third", CommonFunctions.SysData["LastConnectionAttempt"]);
            // The plain "<Data>" tag never appears in the file, which shows that it is stored
            // encrypted.
            Assert.DoesNotContain("<Data>", File.ReadAllText(CommonFunctions.DownloadPath + Serial + ".dat"));
        }
    }
}
