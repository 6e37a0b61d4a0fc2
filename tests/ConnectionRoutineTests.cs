/*
 * Tests the connection routine, which downloads system files and media from the portal and uploads
 * the logs. Each test starts it a different way: by calling MakeConnection directly, through the
 * interval timer tick, on a named thread, or through the called download. Most tests first run
 * StartPortal, which copies the sample content and points the settings at it, and StartPlayer,
 * which installs the sample .param and runs Init. The unregistered-serial cases hide the portal's
 * .param by renaming it. The tests read and set the shared static fields ObjConnectionThread,
 * IsConnectionStart, ConnectionEndTime and IntervalConnectionStartTime to steer what each timer
 * tick does.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SignageApp.Data;
using Xunit;

namespace SignageApp.Tests
{
    public class ConnectionRoutineTests : PlayerTest
    {
        [Fact]
        public async Task RoutineDownloadsThePortalsFilesAndUploadsTheLog()
        {
            Portal portal = await StartPortal();
            StartPlayer();

            SignageAppService.MakeConnection();

            // The three system files are named by serial and land in DownloadPath; the extension
            // is passed as the assert message, so a failure names the missing file.
            foreach (string Extension in new[] { ".vxml", ".vevt", ".vdnld" })
                Assert.True(File.Exists(CommonFunctions.DownloadPath + Serial + Extension), Extension);
            // The template comes from the portal's Visuallist folder and the images from Visuals,
            // and each is compared byte for byte with its copy in SignagePath.
            foreach (string FileName in new[] { "7.html", "sample1.png", "sample2.png" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(portal.Content, FileName.EndsWith(".html") ? "Visuallist" : "Visuals", FileName)), File.ReadAllBytes(CommonFunctions.SignagePath + FileName));
            Assert.Contains("#PlayerSerialNumber=" + Serial, DecryptLines(Path.Combine(portal.Received, "SystemLogs.log")));
            // The routine is expected to write the location text from the .param into the page
            // once, as the second argument of WriteInId.
            Assert.Equal("Sample Subscriber - Front Window", Calls("WriteInId").Single().Arguments[1]);
            Assert.Single(Calls("ShowThisById"), c => (string)c.Arguments[0] == "HiddenSS");
            Assert.False(CommonFunctions.IsConnectionStart);

            // SysData is cleared and parsed again, which proves that both timestamps were written
            // to the data file and not only kept in memory.
            CommonFunctions.SysData.Clear();
            CommonFunctions.ParseSystemData();
            Assert.NotNull(CommonFunctions.SysData["LastConnectionAttempt"]);
            Assert.NotNull(CommonFunctions.SysData["LastSuccessUpdate"]);

            // A second routine runs whole: the page's Update button and the interval timer rely on it.
            SignageAppService.MakeConnection();
            // The WriteInId count rising from one to two shows that the second routine was not
            // skipped because of state left by the first.
            Assert.Equal(2, Calls("WriteInId").Count);
        }

        [Fact]
        public async Task IntervalTickStartsTheRoutineWhenItsTimeHasComeAndMovesTheNextOn()
        {
            await StartPortal();
            StartPlayer();
            // A start time one minute in the past makes the next tick due.
            CommonFunctions.IntervalConnectionStartTime = DateTime.Now.AddMinutes(-1);

            CommonFunctions.Timer_Connection_Tick(null, null);

            // The tick starts a thread named Interval and returns without waiting, so the test
            // joins it with a 20-second limit.
            Assert.Equal("Interval", CommonFunctions.ObjConnectionThread.Name);
            Assert.True(CommonFunctions.ObjConnectionThread.Join(TimeSpan.FromSeconds(20)));
            Assert.True(File.Exists(CommonFunctions.DownloadPath + Serial + ".vxml"));
            // The next start is expected about an hour on; the window of 58 to 60 minutes from the
            // assert allows for the time the routine ran before the check.
            Assert.InRange(CommonFunctions.IntervalConnectionStartTime, DateTime.Now.AddMinutes(58), DateTime.Now.AddMinutes(60));

            // Before its time, a tick starts nothing.
            Thread Finished = CommonFunctions.ObjConnectionThread;
            CommonFunctions.Timer_Connection_Tick(null, null);
            // The same finished thread object stays in the field, which shows that no new routine
            // was started.
            Assert.Same(Finished, CommonFunctions.ObjConnectionThread);

            // A routine still running past its download time limit is stopped.
            Thread Running = new Thread(() => { try { Thread.Sleep(60000); } catch (ThreadInterruptedException) { } });
            Running.Start();
            CommonFunctions.ObjConnectionThread = Running;
            CommonFunctions.IsConnectionStart = true;
            // The thread, the running flag and an end time already past together make it look like
            // a routine that has overrun its limit.
            CommonFunctions.ConnectionEndTime = DateTime.Now.AddMinutes(-1);
            CommonFunctions.Timer_Connection_Tick(null, null);
            Assert.Null(CommonFunctions.ObjConnectionThread);
            // A join that succeeds within five seconds, against a 60-second sleep, proves that the
            // tick interrupted the thread as well as clearing the field.
            Assert.True(Running.Join(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task CalledDownloadRunsTheSameSteps()
        {
            await StartPortal();
            StartPlayer();

            // A new service instance is built on bUnit's JS runtime, and the awaited call finishes
            // its downloads before the asserts run.
            await new SignageAppService(Context.JSInterop.JSRuntime).DownloadAllSystemFiles(Context.JSInterop.JSRuntime);

            Assert.True(File.Exists(CommonFunctions.DownloadPath + Serial + ".vevt"));
            Assert.True(File.Exists(CommonFunctions.SignagePath + "sample2.png"));
            Assert.True(CommonFunctions.RestartSignageChannel);
        }

        [Fact]
        public void UnreachablePortalFailsTheConnectionWithoutUpload()
        {
            // StartPortal is not called, so the settings still point at the closed loopback port
            // 9.
            StartPlayer();
            // The line written beforehand shows whether a failed routine uploads and clears the
            // logs.
            SystemLogs.WriteDownloadRoutine_LogFile("kept");

            // StartConnectionThread returns at once, so the test polls until UpdtLst.log exists
            // and holds a "Connection Failed" line.
            SignageAppService.StartConnectionThread("Startup", true);
            WaitFor(() => File.Exists(CommonFunctions.LogPath + "UpdtLst.log") && DecryptLines(CommonFunctions.LogPath + "UpdtLst.log").Any(l => l.EndsWith("Connection Failed")));

            Assert.False(CommonFunctions.IsConnectionStart);
            Assert.Contains("Connection FAILED", CommonFunctions.MakeConnectionLogString.ToString());
            Assert.Contains(DecryptLines(CommonFunctions.LogPath + "DwnldLst.log"), l => l.EndsWith("|kept"));
        }

        /// <summary>
        /// A player of a serial that the portal holds no .param for; returns the path to put it back.
        /// </summary>
        private async Task<string> StartUnregisteredPlayer()
        {
            Portal portal = await StartPortal();
            string Registered = Path.Combine(portal.Content, "Sysparam", Serial + ".param");
            // Renaming the .param to .off makes the portal treat the serial as unregistered, and
            // renaming it back registers it again.
            File.Move(Registered, Registered + ".off");
            StartPlayer();
            return Registered;
        }

        [Fact]
        public async Task ErrorAnswerMarksTheKeyInvalidAndKeepsTheLogsUntilTheSerialIsRegistered()
        {
            string Registered = await StartUnregisteredPlayer();
            SystemLogs.WriteDownloadRoutine_LogFile("kept");

            // MakeConnection runs on its own thread because after an error answer it waits and
            // retries, which would block the test thread.
            Thread Routine = new Thread(SignageAppService.MakeConnection);
            Routine.Start();
            // The wait is capped at 10 seconds, which is enough for the first error answer to set
            // the flag.
            WaitFor(() => CommonFunctions.InvalidSecurityKey, 10);
            Assert.Contains("Invalid security key", CommonFunctions.MakeConnectionLogString.ToString());
            Assert.Contains(DecryptLines(CommonFunctions.LogPath + "DwnldLst.log"), l => l.EndsWith("|kept"));
            Assert.False(File.Exists(CommonFunctions.DownloadPath + Serial + ".vxml"));

            // The serial registered on the portal, the retry five seconds later goes on to download.
            File.Move(Registered + ".off", Registered);
            // The 30-second join covers the retry delay plus a full download.
            Assert.True(Routine.Join(TimeSpan.FromSeconds(30)));
            Assert.False(CommonFunctions.InvalidSecurityKey);
            Assert.True(File.Exists(CommonFunctions.DownloadPath + Serial + ".vxml"));
        }

        [Fact]
        public async Task RoutineStoppedAtItsTimeLimitLetsTheNextIntervalRun()
        {
            string Registered = await StartUnregisteredPlayer();
            SignageAppService.StartConnectionThread("Manually", false);
            WaitFor(() => CommonFunctions.InvalidSecurityKey, 10);

            // Stopped while it waits to try again, the routine no longer holds the connection.
            Thread Stopped = CommonFunctions.ObjConnectionThread;
            // An end time already past makes this tick stop the routine while it waits between
            // tries.
            CommonFunctions.ConnectionEndTime = DateTime.Now.AddMinutes(-1);
            CommonFunctions.Timer_Connection_Tick(null, null);
            Assert.True(Stopped.Join(TimeSpan.FromSeconds(5)));
            // Once stopped, IsConnectionStart is expected to be false; otherwise the next interval
            // would find a routine still marked as running.
            Assert.False(CommonFunctions.IsConnectionStart);

            File.Move(Registered + ".off", Registered);
            CommonFunctions.IntervalConnectionStartTime = DateTime.Now.AddMinutes(-1);
            // With the serial registered again and the start time past, this tick starts a fresh
            // routine, which must finish and download the .vxml.
            CommonFunctions.Timer_Connection_Tick(null, null);
            Assert.True(CommonFunctions.ObjConnectionThread.Join(TimeSpan.FromSeconds(30)));
            Assert.True(File.Exists(CommonFunctions.DownloadPath + Serial + ".vxml"));
        }

        [Fact]
        public async Task DiskLimitFreesFiveArchivedFilesAndStopsTheDownload()
        {
            await StartPortal();
            StartPlayer();
            // The asserts below show that a limit of 0 makes the disk check fail for the first
            // media file.
            CommonFunctions.SysParam["PlayerSongFileLimit"] = "0";
            // Only the download list is fetched, so DownloadFiles below works from it without
            // running the whole routine.
            CommonFunctions.DownloadSystemFiles(".vdnld", "Downloadlist");
            for (int i = 1; i <= 6; i++)
                File.WriteAllText(CommonFunctions.SignagePath + "old" + i + ".png", "old");

            // The archived files are default.html and the six old files, seven in all, since none
            // of them is in the list. Freeing five leaves two files besides 7.html, and the
            // stopped download leaves sample1.png absent.
            SignageAppService.DownloadFiles(false);

            // default.html and the six old files are archived (not in the list): five of them go.
            // The template needs no disk check and comes all the same.
            Assert.Equal(2, Directory.GetFiles(CommonFunctions.SignagePath).Count(f => !f.EndsWith("7.html")));
            Assert.True(File.Exists(CommonFunctions.SignagePath + "7.html"));
            Assert.False(File.Exists(CommonFunctions.SignagePath + "sample1.png"));
            Assert.Contains("Insufficient memory in disk.", CommonFunctions.MakeConnectionLogString.ToString());
        }

        [Fact]
        public async Task DownloadListLinesThatFailToParseAreSkipped()
        {
            Portal portal = await StartPortal();
            StartPlayer();
            // Copies of sample1.png under two new names put both files on the portal, so only
            // their list lines decide whether they download.
            File.Copy(Path.Combine(portal.Content, "Visuals", "sample1.png"), Path.Combine(portal.Content, "Visuals", "baddate.png"));
            File.Copy(Path.Combine(portal.Content, "Visuals", "sample1.png"), Path.Combine(portal.Content, "Visuals", "nodate.png"));
            // The list holds one good line, one whose date cannot parse, one with no date and a
            // .v3u line, and it overwrites the downloaded .vdnld.
            File.WriteAllText(CommonFunctions.DownloadPath + Serial + ".vdnld",
                "sample1.png 2048 -d \"12-01-2026\"\nbaddate.png 2048 -d \"13-45-2026\"\nnodate.png 2048\nlist.v3u 1 -d \"12-01-2026\"\n");

            SignageAppService.DownloadFiles(false);

            // The sorted names are compared exactly, so any further downloaded file makes the test
            // fail.
            Assert.Equal(new[] { "default.html", "sample1.png" }, Directory.GetFiles(CommonFunctions.SignagePath).Select(Path.GetFileName).OrderBy(n => n));
        }
    }
}
