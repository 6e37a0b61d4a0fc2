/*
 * Drives the Index page's slideshow over sample content that StartPage writes into the player's
 * download and signage folders. Some tests go through StartSlideshow and wait for asynchronous
 * play. Others call Timer_Parser_Tick, CallSSFnc, ParseTodayList or ParseEventList directly. A
 * schedule is given either as .vevt lines read at start or as a queue put straight into
 * CommonFunctions.TodayEventList. Results are read from the static fields of CommonFunctions, the
 * decrypted event log and the recorded JavaScript calls, so tests set fields such as IsPlaying or
 * ParsedDay themselves to reach a given branch.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bunit;
using Microsoft.JSInterop;
using SignageApp.Data;
using Xunit;
using Index = SignageApp.WebUI.Pages.Index;

namespace SignageApp.Tests
{
    public class SlideshowTests : PlayerTest
    {
        /// <summary>
        /// The sample content on disk, as the connection routine leaves it, with one-second items
        /// and the given lines as today's schedule.
        /// </summary>
        private Index StartPage(params string[] TodaysLines)
        {
            InstallSampleParam();
            // Every Duration of 5 in the sample layout becomes 1, so items last one second;
            // PlaylistWrapsToItsFirstItem sees this as a PlayDuration of 1.
            File.WriteAllText(CommonFunctions.DownloadPath + Serial + ".vxml", File.ReadAllText(Content("VisualXML", Serial + ".vxml")).Replace("Duration=\"5\"", "Duration=\"1\""));
            // A comment line and a header with today's weekday come first, so the given lines
            // count as today's schedule; PausedOrEmptyDayPlaysNothing shows that lines under
            // another weekday are not queued.
            File.WriteAllLines(CommonFunctions.DownloadPath + Serial + ".vevt", new[] { "# today", "[" + DateTime.Now.DayOfWeek + "]" }.Concat(TodaysLines));
            // The template and both media files are copied into the signage folder;
            // MissingTemplatePlaysTheDefaultPage deletes the template again to reach the default
            // page.
            File.Copy(Content("Visuallist", "7.html"), CommonFunctions.SignagePath + "7.html");
            foreach (string Media in new[] { "sample1.png", "sample2.png" })
                File.Copy(Content("Visuals", Media), CommonFunctions.SignagePath + Media);
            Index page = RenderPage().Instance;
            // ParseVXMLFile runs after rendering and fills CommonFunctions.objXmlDoc from the
            // rewritten layout, which a test later edits in place.
            CommonFunctions.ParseVXMLFile();
            return page;
        }

        private void Schedule(params string[] Lines)
        {
            // Replaces the day's queue, bypassing the event file; the first line given is at the
            // front and is parsed first.
            CommonFunctions.TodayEventList = new Queue(Lines);
        }

        [Fact]
        public async Task SlideshowPlaysThePlaylistsItemsInOrderAndLogsThem()
        {
            // The window covers the whole day, so the playlist is due whatever time the test runs.
            Index page = StartPage("playfromlist \"1.v3u\" from \"00:00:00\" \"23:59:59\"");

            await page.StartSlideshow();
            // Play continues after StartSlideshow returns, so the test polls until the encrypted
            // log holds one line for each of the two items.
            WaitFor(() => File.Exists(CommonFunctions.LogPath + "EventLst.log") && DecryptLines(CommonFunctions.LogPath + "EventLst.log").Length >= 2);

            string[] Played = DecryptLines(CommonFunctions.LogPath + "EventLst.log");
            Assert.EndsWith("|IMG|sample1.png|Played [1.v3u]", Played[0]);
            Assert.EndsWith("|IMG|sample2.png|Played [1.v3u]", Played[1]);
            Assert.Single(Calls("StartSlideshow"));
            Assert.Contains(Calls("WriteHTML"), c => ((string)c.Arguments[0]).Contains("zone_2") && ((string)c.Arguments[0]).Contains("blank.png"));
            Assert.Equal("zone_2", Calls("RenderSlideShowProperties").First().Arguments[2]);
            // Each RenderMediaFnc call gets one item's markup, and the calls come in playlist
            // order.
            string[] Media = Calls("RenderMediaFnc").Select(c => (string)c.Arguments[0]).ToArray();
            Assert.Contains("FName=\"sample1.png\"", Media[0]);
            Assert.Contains("FName=\"sample2.png\"", Media[1]);
        }

        [Fact]
        public async Task ClosedPageStopsWithoutEndingThePlayerAndANewPagePlays()
        {
            Index page = StartPage("playfromlist \"1.v3u\" from \"00:00:00\" \"23:59:59\"");
            bool Gone = false;
            // The predicate reads Gone each time a void call is made, so calls throw
            // JSDisconnectedException only while Gone is true.
            Context.JSInterop.SetupVoid(_ => Gone).SetException(new JSDisconnectedException("The circuit is gone."));
            await page.StartSlideshow();
            WaitFor(() => Calls("RenderMediaFnc").Count == 1);

            // The page's circuit goes while the first item plays: the next item's call fails, and
            // so do both retries of the catch blocks, which write the template again.
            Gone = true;
            WaitFor(() => Calls("WriteHTML").Count == 3);
            // The components are disposed while calls still fail, and Gone is reset so the next
            // page's calls succeed.
            await Context.DisposeComponentsAsync();
            Gone = false;

            // A tick of the closed page that its Dispose could not take off the timer plays nothing.
            CommonFunctions.IsPlaying = false;
            page.Timer_Parser_Tick(null, null);
            // The count stays at 2: the first item's call and the one that failed when the circuit
            // went.
            Assert.Equal(2, Calls("RenderMediaFnc").Count);

            // A newly rendered page plays again despite the static state the closed page left,
            // adding one media call and one template write.
            await RenderPage().Instance.StartSlideshow();
            WaitFor(() => Calls("RenderMediaFnc").Count == 3);
            Assert.Equal(4, Calls("WriteHTML").Count);
        }

        [Fact]
        public void ParserTickArmsAFractionalDurationAndAFailingItemLeavesTheSchedulerRunning()
        {
            Index page = StartPage();
            // A 32-second video plays 32.45 s: in milliseconds not a whole double.
            CommonFunctions.IsPlaying = CommonFunctions.InvokeHTML = true;
            CommonFunctions.PlayDuration = 32.45;
            page.Timer_Parser_Tick(null, null);
            // 32.45 × 1000 as a double is slightly above 32450, so this exact comparison holds
            // only if the page rounds before setting Interval.
            Assert.Equal(32450, Index.Timer_Duration.Interval);
            Assert.True(Index.Timer_Duration.Enabled);

            // A playlist whose template name is not a number throws while it is parsed.
            File.Copy(CommonFunctions.SignagePath + "7.html", CommonFunctions.SignagePath + "main.html");
            // Playlist 1 in the loaded layout now names main.html, a copy of 7.html, so the file
            // exists and only its name causes the failure.
            CommonFunctions.objXmlDoc.SelectSingleNode("/Signage/VP/SS[@Id='1']").Attributes["TMP"].Value = "main.html";
            Schedule("playfromlist \"1.v3u\" from \"00:00:00\" \"23:59:59\"");
            CommonFunctions.IsPlaying = false;
            // ParsedDay is set to today's day of the month, the value ParseEventList returns for a
            // day it has read.
            CommonFunctions.ParsedDay = DateTime.Now.Day;
            page.Timer_Parser_Tick(null, null);
            Assert.False(CommonFunctions.SignageTimerStart);
        }

        [Fact]
        public async Task FailingSlideshowCallIsRetriedOnceWithTheTemplateWrittenAgain()
        {
            Index page = StartPage();
            Index.HTMLTemplateFile = "7.html";
            // Every RenderSlideShowProperties call throws, so two calls mean one try and one
            // retry, with a single template write between them.
            Context.JSInterop.SetupVoid("RenderSlideShowProperties", _ => true).SetException(new JSException("zone_2 has no slideshow"));

            await page.CallSSFnc();

            Assert.Equal(2, Calls("RenderSlideShowProperties").Count);
            Assert.Single(Calls("WriteHTML"));
        }

        [Fact]
        public void WaitUntilAheadHoldsTheDefaultPage()
        {
            Index page = StartPage();
            // 23:59:59 lies ahead of any run time except the day's last second, so the wait holds
            // back the campaign behind it.
            Schedule("waituntil today \"23:59:59\"", "playfromcamp \"10\"");

            page.ParseTodayList();
            // Parsing twice leaves both lines queued and writes the default page only once.
            page.ParseTodayList();

            Assert.Equal(2, CommonFunctions.TodayEventList.Count);
            Assert.Equal(File.ReadAllText(CommonFunctions.SignagePath + "default.html"), Calls("WriteHTML").Single().Arguments[0]);
            Assert.Empty(Calls("RenderMediaFnc"));
        }

        [Fact]
        public void PassedEndTimeDropsThePlaylistAndCampaignPlaysOnce()
        {
            Index page = StartPage();
            // The comment and the expired playlist are dropped, campaign 10 plays and leaves the
            // queue, and parsing stops at the wait.
            Schedule("# comment", "playfromlist \"1.v3u\" from \"00:00:00\" \"00:00:01\"", "playfromcamp \"10\"", "waituntil today \"23:59:59\"");

            page.ParseTodayList();

            Assert.Equal(new object[] { "waituntil today \"23:59:59\"" }, CommonFunctions.TodayEventList.ToArray());
            Assert.Contains("VCSId=\"10\"", (string)Calls("RenderMediaFnc").Single().Arguments[0]);
            Assert.True(CommonFunctions.PlayFromCampaign);
            Assert.Equal("sample2.png", CommonFunctions.CurrentPlayingMedia);
        }

        [Fact]
        public void MissingTemplatePlaysTheDefaultPage()
        {
            Index page = StartPage();
            File.Delete(CommonFunctions.SignagePath + "7.html");
            // The campaign comes first, so it is the line dropped when the template is missing.
            Schedule("playfromcamp \"10\"", "playfromlist \"1.v3u\" from \"00:00:00\" \"23:59:59\"");

            page.ParseTodayList();

            // The campaign item is dropped, the playlist waits for its template.
            Assert.Equal(new object[] { "playfromlist \"1.v3u\" from \"00:00:00\" \"23:59:59\"" }, CommonFunctions.TodayEventList.ToArray());
            Assert.Equal(File.ReadAllText(CommonFunctions.SignagePath + "default.html"), Calls("WriteHTML").Single().Arguments[0]);
            Assert.Empty(Calls("RenderMediaFnc"));
            Assert.False(CommonFunctions.IsPlaying);
        }

        [Fact]
        public void PlaylistWrapsToItsFirstItem()
        {
            Index page = StartPage();
            // With two items at indexes 0 and 1, a stored 1 means the last item played, so the
            // next play wraps to 0, which is sample1.png.
            CommonFunctions.PlayListIndex["1.v3u"] = "1";
            Schedule("playfromlist \"1.v3u\" from \"00:00:00\" \"23:59:59\"");

            page.ParseTodayList();

            Assert.Equal("sample1.png", CommonFunctions.CurrentPlayingMedia);
            Assert.Equal("0", CommonFunctions.PlayListIndex["1.v3u"]);
            Assert.True(CommonFunctions.IsPlaying);
            Assert.Equal(1, CommonFunctions.PlayDuration);
        }

        [Fact]
        public void PausedOrEmptyDayPlaysNothing()
        {
            Index page = StartPage("playfromcamp \"10\"");
            // A pause line after today's lines makes ParseEventList return 0 and leave the queue
            // null.
            File.AppendAllText(CommonFunctions.DownloadPath + Serial + ".vevt", "pause\n");

            Assert.Equal(0, page.ParseEventList());
            Assert.Null(CommonFunctions.TodayEventList);

            // This file has only tomorrow's header, so today's day is still returned but nothing
            // is queued.
            File.WriteAllText(CommonFunctions.DownloadPath + Serial + ".vevt", "[" + DateTime.Now.AddDays(1).DayOfWeek + "]\nplayfromcamp \"10\"\n");
            Assert.Equal(DateTime.Now.Day, page.ParseEventList());
            Assert.Empty(CommonFunctions.TodayEventList);
        }
    }
}
