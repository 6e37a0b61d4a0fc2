using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SignageApp.Data;
using SignageApp.Stubs;
using SignageApp.WebUI.Pages;
using Index = SignageApp.WebUI.Pages.Index;
using SignagePortal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignageApp.Tests
{
    /// <summary>
    /// A fresh player for each test: its own data folder, the settings the start would give, the
    /// shared static state back at its start values, and bUnit's JS interop as the page's.
    /// </summary>
    public abstract class PlayerTest : IDisposable
    {
        public const string Serial = "UM000000000001";
        public const string ClosedPort = "http://127.0.0.1:9";
        protected readonly string DataFolder = Directory.CreateTempSubdirectory("player").FullName;
        protected readonly BunitContext Context = new BunitContext();
        private Portal portal;

        protected PlayerTest()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
            DesktopPlatformServices.Install();
            UseServer(ClosedPort);

            CommonFunctions.SerialNumber = CommonFunctions.ParamFileSerialNumber = "";
            CommonFunctions.IsConnectionStart = CommonFunctions.InvalidSecurityKey = CommonFunctions.IsUpdateAvailable = false;
            CommonFunctions.IsWriteLogFile = false;
            CommonFunctions.MakeConnectionLogString.Clear();
            CommonFunctions.SysParam = new NameValueCollection();
            CommonFunctions.SysData = new NameValueCollection();
            CommonFunctions.InitSystemParameters();
            Directory.CreateDirectory(CommonFunctions.LogPath);
            Directory.CreateDirectory(CommonFunctions.SignagePath);

            CommonFunctions.TodayEventList = null;
            CommonFunctions.objXmlDoc = null;
            CommonFunctions.ParsedDay = 0;
            CommonFunctions.PlayDuration = -1;
            foreach (NameValueCollection c in new[] { CommonFunctions.PlayListIndex, CommonFunctions.SignagePlayListIndex, CommonFunctions.CurrentPlayListAttrs, CommonFunctions.PlayingMediaAttrs })
                c.Clear();
            CommonFunctions.CurrentPlayListNodeStr = CommonFunctions.PlayingMediaNodeStr = CommonFunctions.CurrentPlayingMedia = "";
            CommonFunctions.CurrentPlayingPlaylist = CommonFunctions.CurrentPlayingTemplate = CommonFunctions.OldPlaylist = "";
            CommonFunctions.IsPlaying = CommonFunctions.PlayFromCampaign = CommonFunctions.IsChangedTemplate = CommonFunctions.RestartSignageChannel = false;
            CommonFunctions.SignageTimerStart = CommonFunctions.isSSLoaded = false;
            Index.HTMLTemplateFile = "";
            Index.IsDefaultTemplate = false;

            Context.JSInterop.Mode = JSRuntimeMode.Loose;
            Context.Services.AddScoped<SignageAppService>();
            Context.Services.AddScoped<GoBack>();
            CommonFunctions.JSRuntime = Context.JSInterop.JSRuntime;
        }

        protected void UseServer(string Url)
        {
            CommonFunctions.Settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DataFolder"] = DataFolder, ["ServerURL"] = Url, ["SiteUrl"] = Url + "/"
            }).Build();
            CommonFunctions.SysParam["ServerURL"] = Url;
        }

        /// <summary>
        /// The portal stand-in on a loopback port, serving a copy of its sample content.
        /// </summary>
        protected async Task<Portal> StartPortal()
        {
            portal = await Portal.Start(Path.Combine(DataFolder, "portal"));
            UseServer(portal.Url);
            return portal;
        }

        /// <summary>
        /// A file of the portal stand-in's sample content, as copied beside the tests.
        /// </summary>
        protected static string Content(string Folder, string FileName) => Path.Combine(AppContext.BaseDirectory, "portal-content", Folder, FileName);

        /// <summary>
        /// The sample serial's .param in the download folder, as a player of that serial has it.
        /// </summary>
        protected void InstallSampleParam(string Extra = "")
        {
            File.WriteAllText(CommonFunctions.DownloadPath + Serial + ".param", File.ReadAllText(Content("Sysparam", Serial + ".param")) + Extra);
        }

        /// <summary>
        /// A player of the sample serial, started as the page's service starts it.
        /// </summary>
        protected void StartPlayer()
        {
            InstallSampleParam();
            new SignageAppService(Context.JSInterop.JSRuntime).Init();
        }

        protected IRenderedComponent<Index> RenderPage()
        {
            return Context.Render<Index>();
        }

        protected List<JSRuntimeInvocation> Calls(string Identifier)
        {
            lock (Context.JSInterop.Invocations)
                return Context.JSInterop.Invocations.Where(i => i.Identifier == Identifier).ToList();
        }

        protected static string[] DecryptLines(string FilePath)
        {
            return File.ReadAllLines(FilePath).Where(l => l != "").Select(l => AppCryptography.DecryptInString(SystemLogs.UniqueKeyForLogFiles, l)).ToArray();
        }

        /// <summary>
        /// The lines of UpdtLst.log, in the file or already uploaded to the portal by a routine.
        /// </summary>
        protected static string[] UpdateLines(Portal portal)
        {
            return new[] { CommonFunctions.LogPath + "UpdtLst.log", Path.Combine(portal.Received, "SystemLogs.log") }
                .Where(File.Exists).SelectMany(DecryptLines).ToArray();
        }

        /// <summary>
        /// Developer.log, or "" while the player holds it open for a write.
        /// </summary>
        protected static string DeveloperLog()
        {
            try { return File.ReadAllText(CommonFunctions.LogPath + "Developer.log"); }
            catch (IOException) { return ""; }
        }

        protected static void WaitFor(Func<bool> Condition, int Seconds = 20)
        {
            DateTime End = DateTime.Now.AddSeconds(Seconds);
            while (!Condition())
            {
                Assert.True(DateTime.Now < End, "timed out waiting");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            CommonFunctions.timr.Stop();
            CommonFunctions.timrTH.Stop();
            Index.Timer_Parser.Stop();
            Index.Timer_Duration.Stop();
            // The stop only interrupts the routine, which goes on while it downloads (a download
            // can take the interrupt for a failure): the test interrupts it until it ends, so that
            // it writes into no later test's data folder.
            Thread Routine = CommonFunctions.ObjConnectionThread;
            SignageAppService.StopConnectionThread(false);
            while (Routine != null && !Routine.Join(100))
                Routine.Interrupt();
            Context.Dispose();
            portal?.DisposeAsync().AsTask().Wait();
        }
    }

    public sealed class Portal : IAsyncDisposable
    {
        private WebApplication App;
        public string Url { get; private set; }
        public string Content { get; private set; }
        public string Received { get; private set; }

        public static async Task<Portal> Start(string Folder)
        {
            Portal portal = new Portal { Content = Path.Combine(Folder, "content"), Received = Path.Combine(Folder, "received") };
            string Source = Path.Combine(AppContext.BaseDirectory, "portal-content");
            foreach (string File in Directory.GetFiles(Source, "*", SearchOption.AllDirectories))
            {
                string Target = Path.Combine(portal.Content, Path.GetRelativePath(Source, File));
                Directory.CreateDirectory(Path.GetDirectoryName(Target));
                System.IO.File.Copy(File, Target);
            }
            portal.App = PortalServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--ContentFolder", portal.Content, "--ReceivedFolder", portal.Received, "--Logging:LogLevel:Default", "Warning" });
            await portal.App.StartAsync();
            portal.Url = portal.App.Urls.First();
            return portal;
        }

        public async ValueTask DisposeAsync()
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }
}
