/*
 * Renders the Index start page and checks what it shows with and without the sample parameter file
 * installed, along with the JavaScript calls and static state it leaves. The last test calls the
 * injected GoBack service and checks the history call it makes.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SignageApp.Data;
using Xunit;

namespace SignageApp.Tests
{
    public class StartScreenTests : PlayerTest
    {
        /// <summary>
        /// The sentence shown when a player has no parameter file installed.
        /// </summary>
        private const string NoMatch = "This player's serial number does not have a match on our servers.";

        [Fact]
        public void NewPlayerShowsItsSerialAndTheNoMatchSentence()
        {
            var page = RenderPage();

            // With no parameter file, the serial is built as UM followed by GetSNPart.
            Assert.Contains("S/N: UM" + CommonFunctions.GetSNPart(), page.Markup);
            Assert.Contains(NoMatch, page.Markup);
            Assert.Contains("Version: " + CommonFunctions.AppVersion + " - Build: " + CommonFunctions.BuildVersion, page.Markup);
            Assert.DoesNotContain("Slideshow will start in", page.Markup);
            Assert.True(CommonFunctions.IsNew);
            Assert.Contains("Init Complete", DeveloperLog());
        }

        [Fact]
        public void PlayerWithParamFileShowsItsSerialLocationAndCountdown()
        {
            InstallSampleParam();

            var page = RenderPage();

            Assert.Contains("S/N: " + Serial, page.Markup);
            Assert.Contains("Sample Subscriber - Front Window", page.Markup);
            Assert.DoesNotContain(NoMatch, page.Markup);
            Assert.Contains("Slideshow will start in <span id=\"SpnCounter\"></span> sec.", page.Markup);
            // The countdown in the markup is started by exactly one StartCounter call.
            Assert.Single(Calls("StartCounter"));
        }

        [Fact]
        public async Task InjectedGoBackStepsBackInHistory()
        {
            RenderPage();

            await GoBack.GoBackInTime();

            // history.go with -1 steps back by one entry.
            Assert.Equal(-1, Calls("history.go").Single().Arguments.Single());
        }
    }
}
