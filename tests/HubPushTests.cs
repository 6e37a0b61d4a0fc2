/*
 * Tests that a hub push to the player's serial runs the update routine, while a push carrying a
 * message is only logged. The page is rendered and its own start-up routine is awaited first.
 * Pushes go through the portal's /push/{serial} endpoint. Triggered picks out the update log lines
 * that mark a triggered update.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SignageApp.Data;
using Xunit;

namespace SignageApp.Tests
{
    public class HubPushTests : PlayerTest
    {
        private static string[] Triggered(Portal portal) => UpdateLines(portal).Where(l => l.Contains("|SUCCESS:Triggered update from ")).ToArray();

        [Fact]
        public async Task PushToTheSerialRunsTheUpdateRoutineAndOtherMessagesAreOnlyLogged()
        {
            Portal portal = await StartPortal();
            InstallSampleParam();
            var page = RenderPage();
            WaitFor(() => DeveloperLog().Contains("Build: "));
            // Pushing only after the page's own routine has finished means its WriteInId call and
            // upload cannot be mistaken for the pushed one.
            WaitFor(() => !CommonFunctions.IsConnectionStart && Calls("WriteInId").Count == 1);
            using HttpClient Client = new HttpClient();

            await Client.GetStringAsync(portal.Url + "/push/" + Serial + "?message=Hello");
            WaitFor(() => DeveloperLog().Contains("UpdateRoutine message : Hello"));
            // The half-second pause gives a wrongly triggered update time to log before the empty
            // check.
            Thread.Sleep(500);
            Assert.Empty(Triggered(portal));

            int Renders = page.RenderCount;
            // A push without a message is expected to run the whole update routine, calling
            // ShowDoUpdate and HideDoUpdate once each and rendering the page again.
            await Client.GetStringAsync(portal.Url + "/push/" + Serial);

            // The update routine runs whole: it writes the location again and uploads the line.
            WaitFor(() => Triggered(portal).Length == 1 && Calls("WriteInId").Count == 2 && !CommonFunctions.IsConnectionStart);
            Assert.EndsWith("|SUCCESS:Triggered update from " + portal.Url + "/", Triggered(portal).Single());
            Assert.Single(Calls("ShowDoUpdate"));
            Assert.Single(Calls("HideDoUpdate"));
            WaitFor(() => page.RenderCount > Renders);
        }
    }
}
