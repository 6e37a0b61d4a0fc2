/*
 * Renders the landing screen of a signage player at "/" and runs its playback scheduler from the
 * same component. OnInitializedAsync opens a SignalR hub connection that listens under the device
 * serial number and triggers an update on an "UpdateRoutine" message. OnAfterRender hooks the
 * countdown timer; when the countdown ends, StartSlideshow and CheckIFLoaded call StartSignage,
 * which parses the day's event list and starts Timer_Parser. Each 200 ms parser tick takes the
 * head of the event queue through ParseTodayList. Playing an item goes PlayV3u or
 * PlayFromCampaignCommand, then PlaySignageFile, then PlaySignage, which drives the page through
 * JS interop. Timer_Duration then ends the item via StopPlayingAndLogIt, and almost all state
 * lives in static CommonFunctions fields and static timers.
 */
using SignageApp.Data;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Timers;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Threading.Tasks;
using Xamarin.Forms;
using MarkupString = Microsoft.AspNetCore.Components.MarkupString;
using Microsoft.AspNetCore.SignalR.Client;
using System.Xml;
using Xamarin.Essentials;
using SignageApp.WebUI;
using System.IO;

namespace SignageApp.WebUI.Pages
{
    [Route("/")]
    public partial class Index : ComponentBase, IDisposable
    {
        /// <summary>
        /// Name of the template file last written into the page, such as "3.html". PlaySignage
        /// compares it with the playlist's TMP attribute to decide whether the page must be
        /// rewritten, and CallSSFnc and CallMediaFnc use it to rebuild the page after a failure.
        /// </summary>
        public static string HTMLTemplateFile = "";
        /// <summary>
        /// Set once an empty TMP has produced the blank page, so later items with an empty TMP do
        /// not write default.html again. A change to a real template clears it.
        /// </summary>
        public static bool IsDefaultTemplate = false;
        /// <summary>
        /// Set by PlaySignage when the template is empty or its file is missing, and passed on to
        /// CallMediaFnc. RunIt reads CommonFunctions.IsBlankPage, not this field.
        /// </summary>
        public static bool IsBlankPage = false;
        /// <summary>
        /// Set from PlaySignage's argument and cleared by StopPlayingAndLogIt. The parser tick
        /// reads CommonFunctions.InvokeHTML, a separate flag, when it decides to arm
        /// Timer_Duration.
        /// </summary>
        public static bool InvokeHTML = false;
        public static int SignageVolume = 0;
        /// <summary>
        /// Static, so a single 200 ms scheduler timer is shared by every instance of this page.
        /// StartTimer adds this page's handler and Dispose removes it.
        /// </summary>
        public static System.Timers.Timer Timer_Parser = new System.Timers.Timer(200);
        /// <summary>
        /// The 250 ms value holds only until the first item: Timer_Parser_Tick sets Interval to the
        /// item's duration before starting it, and Timer_Duration_Tick stops it after one tick.
        /// </summary>
        public static System.Timers.Timer Timer_Duration = new System.Timers.Timer(250);
        /// <summary>
        /// Replaced by ReIntSignalR whenever the connection closes for good, and disposed by
        /// Dispose.
        /// </summary>
        private HubConnection hubConnection;
        /// <summary>
        /// Cleared after the first playfromlist command on a platform other than Android, so the
        /// 3-second wait happens once per page.
        /// </summary>
        bool isFirst = true;
        /// <summary>
        /// Set by Dispose. ReIntSignalR and Timer_Parser_Tick test it so that a closed page neither
        /// reconnects nor keeps scheduling.
        /// </summary>
        bool isDisposed = false;
        /// <summary>
        /// True only while CallSSFnc's catch block reruns RunIt, so a second failure inside that
        /// retry returns instead of retrying again.
        /// </summary>
        bool IsSSRetry = false;

        /// <summary>
        /// Builds the page as a render tree. The integer in each call is its fixed sequence number,
        /// which Blazor uses to diff one render against the next, so numbers must stay unique and
        /// in order when markup is added or removed.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Read once per render. The same colour string fills every button, serial, location
            // and overlay rule in the style block below.
            var senv = CommonFunctions.GetENVColors();


            __builder.AddMarkupContent(0, "\r\n");
            __builder.OpenElement(1, "style");
            __builder.AddMarkupContent(2, "\r\n    body, html {\r\n        overflow: hidden !important\r\n    }\r\n\r\n    .myfooter {\r\n        position: fixed;\r\n        bottom: 0;\r\n        width: 100%;\r\n    }\r\n\r\n    .btn{\r\n        background-color:");
            __builder.AddContent(3, senv);
            __builder.AddMarkupContent(4, ";\r\n        border-color:");
            __builder.AddContent(5, senv);
            __builder.AddMarkupContent(6, ";\r\n    }\r\n    .btn-primary{\r\n        background-color:");
            __builder.AddContent(7, senv);
            __builder.AddMarkupContent(8, ";\r\n         border-color:");
            __builder.AddContent(9, senv);
            __builder.AddMarkupContent(10, ";\r\n    }\r\n\r\n     .btn:hover{\r\n        background-color:");
            __builder.AddContent(11, senv);
            __builder.AddMarkupContent(12, ";\r\n         border-color:");
            __builder.AddContent(13, senv);
            __builder.AddMarkupContent(14, ";\r\n    }\r\n    .btn-primary:hover {\r\n        background-color: ");
            __builder.AddContent(15, senv);
            __builder.AddMarkupContent(16, ";\r\n         border-color:");
            __builder.AddContent(17, senv);
            __builder.AddMarkupContent(18, ";\r\n    }\r\n\r\n    .SNClass {\r\n        margin-top: 30px;\r\n        color: ");
            __builder.AddContent(19, senv);
            __builder.AddMarkupContent(20, ";\r\n    }\r\n\r\n    .LocClass {\r\n        margin-top: 15px;\r\n        margin-bottom: 15px;\r\n        color: ");
            __builder.AddContent(21, senv);
            __builder.AddMarkupContent(22, ";\r\n    }\r\n\r\n    .playerLogs {\r\n        border: 1px solid black;\r\n        overflow: auto;\r\n        height: 20vh;\r\n        width: 35vw;\r\n        margin-left: 10px\r\n    }\r\n\r\n        .playerLogs div {\r\n            display: inline-block;\r\n            width: 100%\r\n        }\r\n\r\n    #MainLoader {\r\n        height: 100vh;\r\n        width: 100vw;\r\n        position: fixed;\r\n        background-color: #fff;\r\n        text-align: center;\r\n        z-index: 9999\r\n    }\r\n    #MainLoader2 {\r\n        height: 100vh;\r\n        width: 100vw;\r\n        position: fixed;\r\n        background-color: #fff;\r\n        text-align: center;\r\n        z-index: 9999\r\n    }\r\n    #MainLoader3 {\r\n        height: 100vh;\r\n        width: 100vw;\r\n        position: fixed;\r\n        background-color: #fff;\r\n        text-align: center;\r\n        z-index: 9999;\r\n        color: #000000;\r\n        font-size: 34px\r\n    }\r\n\r\n    .UpdateOverlay1{\r\n        position:fixed;\r\n        padding:10px;\r\n        background-color:");
            __builder.AddContent(23, senv);
            __builder.AddMarkupContent(24, ";\r\n        color:#ffffff;\r\n        text-align:center;\r\n        border-radius:4px;\r\n        right:10px;\r\n        top:10px;\r\n    }\r\n    .UpdateOverlay2{\r\n        position:fixed;\r\n        padding:10px;\r\n        background-color:");
            __builder.AddContent(25, senv);
            __builder.AddMarkupContent(26, ";\r\n        color:#ffffff;\r\n        text-align:center;\r\n        top:0;\r\n        width:100vw;\r\n        font-size:8px\r\n    }\r\n    .UpdateOverlay3{\r\n        position:fixed;\r\n        padding:10px;\r\n        background-color: ");
            __builder.AddContent(27, senv);
            __builder.AddMarkupContent(28, ";\r\n        color:#ffffff;\r\n        text-align:center;\r\n        border-radius:4px;\r\n        right:10px;\r\n        top:10px;\r\n    }\r\n\r\n    .MainSlideshow{\r\n        cursor:none;\r\n    }\r\n    .MainScreen {\r\n        cursor:default;\r\n    }\r\n");
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\r\n");
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "id", "UpdateOverlay");
            __builder.AddAttribute(32, "class", "UpdateOverlay2");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(PopupInstaller)));
            // Evaluated at render time, so the overlay shows or hides only when the component
            // renders again after CommonFunctions.IsUpdateAvailable changes.
            __builder.AddAttribute(34, "style", "display:" + (CommonFunctions.IsUpdateAvailable ? "" : "none"));
            __builder.AddMarkupContent(35, "\r\n    Update is Available. Click here to Install.\r\n");
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\r\n");
            __builder.OpenElement(37, "div");
            __builder.AddAttribute(38, "class", "MainScreen");
            __builder.AddMarkupContent(39, "\r\n    ");
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "id", "MainLoader");
            __builder.AddAttribute(42, "style", "display:none");
            __builder.AddMarkupContent(43, "\r\n        ");
            __builder.OpenElement(44, "img");
            // On Android static images are served under "_content/SignageApp/images/", while other
            // platforms use the bare file name. The same prefix rule is repeated for every image
            // on the page.
            __builder.AddAttribute(45, "src", (Device.RuntimePlatform == "Android" ? "_content/SignageApp/images/" : "") + "loader.gif");
            __builder.AddAttribute(46, "width", "30");
            __builder.AddAttribute(47, "style", "margin-left: auto; margin-right: auto; display: block; margin-top: 50vh;");
            __builder.CloseElement();
            __builder.AddMarkupContent(48, "\r\n    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(49, "\r\n    ");
            __builder.AddMarkupContent(50, "<div id=\"MainLoader3\" style=\"display:none\">\r\n        Stand by, App is Updating.\r\n    </div>\r\n    ");
            __builder.OpenElement(51, "div");
            __builder.AddAttribute(52, "class", "LandingPage");
            __builder.AddAttribute(53, "style", "width: 100vw; text-align: center;");
            __builder.AddMarkupContent(54, "\r\n        ");
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "style", "font-size:25px;margin-left:auto;margin-right:auto;display:block;margin-top:25vh;color:#3493CD;");
            __builder.AddMarkupContent(57, "\r\n            ");
            __builder.OpenElement(58, "img");
            // The logo file name gets a colour chosen from the environment: "TEST" gives red,
            // "UAT" gives green and any other value gives blue.
            __builder.AddAttribute(59, "src", (Device.RuntimePlatform == "Android" ? "_content/SignageApp/images/" : "") + "renvolor" + (CommonFunctions.GetEnvironment() == "TEST" ? "red" : CommonFunctions.GetEnvironment() == "UAT" ? "green" : "blue") + "signage.png");
            __builder.AddAttribute(60, "style", "width:20%");
            __builder.CloseElement();
            __builder.AddMarkupContent(61, "\r\n        ");
            __builder.CloseElement();
            __builder.AddMarkupContent(62, "\r\n        ");
            __builder.OpenElement(63, "button");
            __builder.AddAttribute(64, "id", "HiddenSS");
            __builder.AddAttribute(65, "class", "btn btn-primary m-3");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(66, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(StartSlideshow)));
            // Rendered hidden with display:none. When clicked it runs the parameterless
            // StartSlideshow, which is the manual counterpart of the timer-driven overload.
            __builder.AddAttribute(67, "style", "margin-top:2.3% !important;display:none");
            __builder.AddContent(68, "Click Here to Start");
            __builder.CloseElement();
            __builder.AddMarkupContent(69, "\r\n        ");
            __builder.OpenElement(70, "div");
            __builder.AddAttribute(71, "class", "SNClass");
            // Clicking the serial line copies CommonFunctions.SerialNumber rather than the
            // rendered SignageSVC value, and does so only on Android.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(72, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(CopyTextToClipboard)));
            __builder.AddContent(73, "S/N: ");
            __builder.AddContent(74, SignageSVC.GetSystemMACID());
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\r\n        ");
            __builder.OpenElement(76, "div");
            __builder.AddAttribute(77, "id", "LocClassId");
            __builder.AddAttribute(78, "class", "LocClass");
            __builder.AddContent(79, SignageSVC.GetLocationName());
            __builder.CloseElement();
            __builder.AddMarkupContent(80, "\r\n\r\n\r\n    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(81, "\r\n\r\n    ");
            __builder.OpenElement(82, "div");
            __builder.AddAttribute(83, "class", "myfooter");
            __builder.AddMarkupContent(84, "\r\n        ");
            __builder.AddMarkupContent(85, "<div class=\"playerLogs\" style=\"display:none\">\r\n        </div>\r\n        ");
            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "class", "row");
            __builder.AddMarkupContent(88, "\r\n            ");
            // Puts the same serial value in the DOM under the id SNPlayer, where page scripts can
            // read it.
            __builder.OpenElement(89, "input");
            __builder.AddAttribute(90, "type", "hidden");
            __builder.AddAttribute(91, "id", "SNPlayer");
            __builder.AddAttribute(92, "value", SignageSVC.GetSystemMACID());
            __builder.CloseElement();
            __builder.AddMarkupContent(93, "\r\n            ");
            __builder.OpenElement(94, "div");
            __builder.AddAttribute(95, "class", "col-md-4");
            __builder.AddMarkupContent(96, "\r\n                ");
            __builder.OpenElement(97, "button");
            __builder.AddAttribute(98, "id", "update");
            __builder.AddAttribute(99, "class", "btn btn-primary m-2");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(100, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(InvokeUpdate)));
            __builder.AddAttribute(101, "style", "margin-top:15px");
            __builder.AddContent(102, "Update");
            __builder.CloseElement();
            __builder.AddMarkupContent(103, "\r\n                ");
            __builder.OpenElement(104, "img");
            __builder.AddAttribute(105, "id", "loader");
            __builder.AddAttribute(106, "src", (Device.RuntimePlatform == "Android" ? "_content/SignageApp/images/" : "") + "loader.gif");
            __builder.AddAttribute(107, "width", "30");
            __builder.AddAttribute(108, "style", "display:none;margin-left:15px;margin-top:15px");
            __builder.CloseElement();
            __builder.AddMarkupContent(109, "\r\n            ");
            __builder.CloseElement();
            __builder.AddMarkupContent(110, "\r\n            ");
            __builder.OpenElement(111, "div");
            __builder.AddAttribute(112, "class", "col-md-4 mt-3 mb-3");
            __builder.AddAttribute(113, "style", "text-align:center;");
            __builder.AddMarkupContent(114, "\r\n                © RenvoLor, LLC - ");
            __builder.AddContent(115, DateTime.Now.Year);
            __builder.AddContent(116, " - Version: ");
            __builder.AddContent(117, CommonFunctions.AppVersion);
            __builder.AddContent(118, " - Build: ");
            __builder.AddContent(119, CommonFunctions.BuildVersion);
            __builder.AddMarkupContent(120, "\r\n            ");
            __builder.CloseElement();
            __builder.AddMarkupContent(121, "\r\n");

            // The countdown line is rendered only when parameters are present. OnAfterRender
            // applies the same check before it starts the countdown timer, so the timer and its
            // visible span go together.
            if (!CommonFunctions.IsParamSizeZero())
            {
                __builder.AddContent(122, "                ");
                // SpnCounter is the span that StartSlideshow reads back through the JS function
                // getSpanCount to learn how many seconds remain.
                __builder.AddMarkupContent(123, "<div id=\"CounterLine\" class=\"col-md-4 mt-3\" style=\"text-align:right;\">Slideshow will start in <span id=\"SpnCounter\"></span> sec. &nbsp;</div>\r\n");
            }

            __builder.AddContent(124, "        ");
            __builder.CloseElement();
            __builder.AddMarkupContent(125, "\r\n    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(126, "\r\n");
            __builder.CloseElement();
            __builder.AddMarkupContent(127, "\r\n");
            // The slideshow container starts invisible and behind the landing screen (opacity 0,
            // z-index -1), so the landing page stays on top until page scripts change that.
            __builder.OpenElement(128, "div");
            __builder.AddAttribute(129, "class", "MainSlideshow");
            __builder.AddAttribute(130, "style", "opacity:0;z-index:-1");
            __builder.AddMarkupContent(131, "\r\n    ");

            // Cast to MarkupString so the slideshow HTML is inserted as markup instead of escaped
            // text.
            __builder.AddContent(132, (MarkupString)SignageSVC.GetSlideshow());

            __builder.AddMarkupContent(133, "\r\n");
            __builder.CloseElement();
        }
        /// <summary>
        /// Builds a fresh hub connection with the same URL and handlers as OnInitializedAsync. If
        /// StartAsync throws, it logs to Exception.log, waits 5 seconds and calls itself, so
        /// attempts continue until one starts or the page is disposed.
        /// </summary>
        public async System.Threading.Tasks.Task ReIntSignalR()
        {
            // A closed page builds no new connection; the connection replaced is let go.
            if (isDisposed) return;
            _ = hubConnection?.DisposeAsync();
            hubConnection = new HubConnectionBuilder()
            .WithUrl(CommonFunctions.GetNewSiteUrl() + "playerupdates")
            .WithAutomaticReconnect()
            .Build();

            // With automatic reconnect, SignalR raises Closed only after its own reconnect
            // attempts give up or the connection stops. This handler then builds a whole new
            // connection instead of reusing the old one.
            hubConnection.Closed += async (exception) =>
            {
                // A failure while logging, for example a null exception on a connection stopped
                // without error, is swallowed so that the rebuild below still runs.
                try
                {
                    AppOutputLogs.WriteDevLogs(exception.ToString());
                    AppOutputLogs.WriteDevLogs("Need to reconnect server.");
                }
                catch (Exception)
                {

                }
                await ReIntSignalR();
            };

            var serialNo = SignageSVC.GetSystemMACID();
            // Registered under a method name equal to the device serial, so the server reaches
            // this player alone. Only the message "UpdateRoutine" has an effect; any other text is
            // just logged.
            hubConnection.On<string, string>(serialNo, async (user, message) =>
            {
                AppOutputLogs.WriteDevLogs("UpdateRoutine message : " + message);
                if (message == "UpdateRoutine")
                {
                    await InvokeUpdateServer();
                    await Task.Delay(100);
                    // Hub callbacks run off the component's dispatcher, so the render request is
                    // marshalled through InvokeAsync.
                    await InvokeAsync(StateHasChanged);
                }

            });
            try
            {
                AppOutputLogs.WriteDevLogs("Reconnecting.");
                await hubConnection.StartAsync();
                AppOutputLogs.WriteDevLogs("Reconnected.");
            }
            catch (Exception ex)
            {
                File.AppendAllText(CommonFunctions.LogPath + "/Exception.log", DateTime.Now.ToString() + " " + ex.ToString());
                // The 5-second pause spaces out attempts while the server cannot be reached.
                await Task.Delay(5000);
                await ReIntSignalR();
            }
        }
        /// <summary>
        /// Runs before the first render. It prepares the service, shares the JS runtime and opens
        /// the first hub connection; the countdown and scheduler wait for OnAfterRender, because JS
        /// calls need a rendered page.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {

            SignageSVC.Init();
            // Stored in a static so that code outside this component can make JS calls through the
            // same runtime.
            CommonFunctions.JSRuntime = js;
            hubConnection = new HubConnectionBuilder()
          .WithUrl(CommonFunctions.GetNewSiteUrl() + "playerupdates")
          .WithAutomaticReconnect()
          .Build();

            // Reconnecting uses ReIntSignalR, which builds a new connection. The connection built
            // here is replaced and disposed.
            hubConnection.Closed += async (exception) =>
            {
                try
                {
                    AppOutputLogs.WriteDevLogs(exception.ToString());
                    AppOutputLogs.WriteDevLogs("Need to reconnect server. Attempting Manually.");
                }
                catch (Exception)
                {
                }
                await ReIntSignalR();
            };
            var serialNo = SignageSVC.GetSystemMACID();
            AppOutputLogs.WriteDevLogs("UpdateRoutine : " + serialNo);
            hubConnection.On<string, string>(serialNo, async (user, message) =>
            {
                AppOutputLogs.WriteDevLogs("UpdateRoutine message : " + message);
                if (message == "UpdateRoutine")
                {
                    await InvokeUpdateServer();
                    await Task.Delay(100);
                    await InvokeAsync(StateHasChanged);
                }
            });
            try
            {
                // Unlike ReIntSignalR, a failed start here is only logged and not retried from
                // this method.
                await hubConnection.StartAsync();
                AppOutputLogs.WriteDevLogs("Build: " + CommonFunctions.BuildVersion);
            }
            catch (Exception ex)
            {
                File.AppendAllText(CommonFunctions.LogPath + "/Exception.log", DateTime.Now.ToString() + " " + ex.ToString());
            }


        }
        public void Dispose()
        {
            // A page that is closed stops its handlers on the shared static timers and its hub
            // connection.
            CommonFunctions.timr.Elapsed -= StartSlideshow;
            Timer_Parser.Elapsed -= Timer_Parser_Tick;
            Timer_Duration.Elapsed -= Timer_Duration_Tick;
            // The template went with the page: the next page's first item writes it again.
            HTMLTemplateFile = "";
            // Set before the connection is disposed, so that if disposing raises Closed, the
            // handler's call to ReIntSignalR returns at once instead of building a new connection.
            isDisposed = true;
            _ = hubConnection?.DisposeAsync();
            StateHasChanged();
        }
        /// <summary>
        /// Only Android writes to the clipboard. Elsewhere the short delay just gives the click
        /// callback a task to await.
        /// </summary>
        private async Task CopyTextToClipboard()
        {
            if (Device.RuntimePlatform == "Android")
                await Clipboard.SetTextAsync(CommonFunctions.SerialNumber);
            else
                await Task.Delay(1);
        }

        /// <summary>
        /// All startup work runs on the first render only, because JS interop is available only
        /// once the page has rendered.
        /// </summary>
        protected override void OnAfterRender(bool first)
        {
            if (first)
            {
                AppOutputLogs.WriteDevLogs("OnAfterRender");
                // Starts the visible countdown in the page. The call is not awaited.
                js.InvokeVoidAsync("StartCounter");
                // Subscribed even when the countdown timer is not started, so a manual start and a
                // later timer start both reach the same handler.
                CommonFunctions.timr.Elapsed += StartSlideshow;
                if (!CommonFunctions.IsParamSizeZero())
                {
                    AppOutputLogs.WriteDevLogs("Timer Enabled");
                    CommonFunctions.timr.Enabled = true;
                    CommonFunctions.timr.Start();
                }

                // Connection timer and thread are started here, after the page exists, with
                // "Startup" as the trigger name.
                CommonFunctions.timrTH.Elapsed += new ElapsedEventHandler(CommonFunctions.Timer_Connection_Tick);
                CommonFunctions.timrTH.Enabled = true;
                CommonFunctions.timrTH.Start();
                SignageAppService.StartConnectionThread("Startup", true);

                js.InvokeAsync<string>("getSpanCount");

            }


        }

        /// <summary>
        /// Starts the scheduler only when CommonFunctions.isSSLoaded is true. It clears that flag
        /// and stops the countdown first, so repeated countdown ticks or clicks cannot start the
        /// scheduler a second time. When the flag is false nothing happens.
        /// </summary>
        public void CheckIFLoaded(object sender, EventArgs e)
        {
            AppOutputLogs.WriteDevLogs("Called CheckIFLoaded ");
            if (CommonFunctions.isSSLoaded)
            {
                AppOutputLogs.WriteDevLogs("Called CheckIFLoaded - Inside");
                CommonFunctions.isSSLoaded = false;
                CommonFunctions.timr.Stop();
                StartSignage();
            }
        }
        /// <summary>
        /// Runs when the update overlay is clicked, and hands the whole check-and-install step to
        /// CommonFunctions.CheckAppUpdates.
        /// </summary>
        public async Task PopupInstaller()
        {

            await CommonFunctions.CheckAppUpdates();
            await Task.Delay(100);

        }

        /// <summary>
        /// Adapts InvokeUpdate to an event-handler signature by blocking until the task completes.
        /// </summary>
        public void InvokeUpdateHandle(object sender, EventArgs e)
        {
            InvokeUpdate().Wait();
        }

        /// <summary>
        /// Manual start from the hidden button. It shows the loader, sets CommonFunctions.Once,
        /// starts the slideshow in JS and hides the loader, with 100 ms pauses between the steps,
        /// then calls CheckIFLoaded, which starts scheduling only if isSSLoaded is set by then.
        /// </summary>
        public async Task StartSlideshow()
        {
            AppOutputLogs.WriteDevLogs("Called StartSlideshow Manually");
            await js.InvokeVoidAsync("ShowLoader");
            await Task.Delay(100);
            CommonFunctions.Once = true;
            await js.InvokeVoidAsync("StartSlideshow");
            await Task.Delay(100);
            await js.InvokeVoidAsync("HideLoader");
            await Task.Delay(100);
            CheckIFLoaded(null, null);
        }

        /// <summary>
        /// Countdown-timer handler. It acts only when the page's counter reads "0" or "1", and at
        /// "1" it waits one second first, so the start lines up with the counter reaching zero.
        /// Other values such as "5" just let the next tick check again.
        /// </summary>
        public async void StartSlideshow(object sender, EventArgs e)
        {
            try
            {
                AppOutputLogs.WriteDevLogs("Called StartSlideshow by Timer");
                var spanValue = await js.InvokeAsync<string>("getSpanCount");

                if (spanValue == "0" || spanValue == "1")
                {
                    if (spanValue == "1")
                    {
                        await Task.Delay(1000);
                    }
                    AppOutputLogs.WriteDevLogs("Called StartSlideshow by Timer - inside ");
                    await js.InvokeVoidAsync("ShowLoader");
                    await Task.Delay(100);
                    await js.InvokeVoidAsync("StartSlideshow");
                    await Task.Delay(100);
                    await js.InvokeVoidAsync("HideLoader");
                    await Task.Delay(100);
                    CheckIFLoaded(null, null);
                }
            }
            catch (Exception ex)
            {
                // The page no longer answers (its circuit is gone): it stops listening to the
                // countdown, so an unanswered call cannot end the host process.
                CommonFunctions.timr.Elapsed -= StartSlideshow;
                AppOutputLogs.WriteDevLogs(ex.ToString());
            }




        }

        /// <summary>
        /// Pushes a freshly written template its content. Slideshow properties and gadgets are sent
        /// only for a non-blank page, and media is sent in both cases. CallMediaFnc is not awaited,
        /// so RunIt can return before the media call finishes.
        /// </summary>
        public async Task RunIt()
        {
            if (!CommonFunctions.IsBlankPage)
            {
                await CallSSFnc();
                await CallGadgetFnc();
            }

            CallMediaFnc(CommonFunctions.IsBlankPage, CommonFunctions.InvokeHTML);






        }
        public async Task CallGadgetFnc()
        {
            try
            {
                await js.InvokeVoidAsync("GadgetsFnc", CommonFunctions.GadgetsNodeStr, Device.RuntimePlatform == "Android" ? "file://" + CommonFunctions.SignagePath : "");
            }
            catch (Exception e)
            {
                AppOutputLogs.WriteDevLogs(e.ToString());
            }
        }
        /// <summary>
        /// Sends the current playlist node string, the same base path, and the zone chosen for the
        /// current TemplateId. For example, TemplateId 9 sends "zone_3".
        /// </summary>
        public async Task CallSSFnc()
        {
            try
            {

                await js.InvokeVoidAsync("RenderSlideShowProperties", CommonFunctions.CurrentPlayListNodeStr, Device.RuntimePlatform == "Android" ? "file://" + CommonFunctions.SignagePath : "", SlideShowFncZone(CommonFunctions.TemplateId));
            }
            catch (Exception e)
            {
                // If the slideshow call fails, the template is written again from disk and the
                // whole render is retried once through RunIt, which calls CallSSFnc again. A retry
                // that fails as well is only logged.
                AppOutputLogs.WriteDevLogs(e.ToString());
                // Being inside the retry means the rebuilt template failed too; returning here
                // ends the chain.
                if (IsSSRetry) return;
                CommonFunctions.IsBlankPage = false;

                // The template is copied to TempPath with a "temp_" prefix. For example, "3.html"
                // becomes TempPath + "temp_3.html", with every "default.jpg" in the copy pointed
                // at the blank image.
                string TempFilePath = CommonFunctions.TempPath + "temp_" + HTMLTemplateFile;
                AppOutputLogs.WriteDevLogs("TempFilePath: " + TempFilePath);
                string FileContent = CommonFunctions.ReadAllText(CommonFunctions.SignagePath + HTMLTemplateFile);
                FileContent = FileContent.Replace("default.jpg", Device.RuntimePlatform == "Android" ? "_content/SignageApp/images/blank.png" : "blank.png");
                File.WriteAllText(TempFilePath, FileContent);
                await WriteHTMLOnSignage(FileContent);

                IsSSRetry = true;
                await RunIt();
                IsSSRetry = false;
            }
        }

        /// <summary>
        /// Renders the current media item. A blank page shows the item's FName as a plain image
        /// through RenderImage, and otherwise the item's XML goes to RenderMediaFnc. Setting
        /// CommonFunctions.InvokeHTML at the end is what lets the next parser tick arm
        /// Timer_Duration for this item.
        /// </summary>
        public async Task CallMediaFnc(bool IsBlankPage, bool InvokeHTML)
        {
            try
            {

                if (IsBlankPage)
                {
                    // An image or empty item on a blank page clears the video time frame, so no
                    // earlier video window remains in effect.
                    CommonFunctions.SetVideoTimeFrame("");
                    await js.InvokeVoidAsync("RenderImage", CommonFunctions.ViewSignagePath + CommonFunctions.PlayingMediaAttrs["FName"]);
                }
                else
                {
                    if (CommonFunctions.PlayingMediaNodeStr != "")
                    {
                        try
                        {
                            await js.InvokeVoidAsync("RenderMediaFnc", CommonFunctions.PlayingMediaNodeStr, Device.RuntimePlatform == "Android" ? "file://" + CommonFunctions.SignagePath : "");
                        }
                        catch (Exception ex)
                        {
                            // When the media call fails, the page renders again,
                            // IsSecondPresentation is set and the slideshow properties are sent
                            // again. The error is logged after that recovery.
                            await InvokeAsync(() =>
                            {
                                StateHasChanged();
                            });
                            CommonFunctions.IsSecondPresentation = true;
                            await CallSSFnc();
                            AppOutputLogs.WriteDevLogs(ex.ToString());
                        }

                    }
                    else
                        CommonFunctions.SetVideoTimeFrame("");
                }

                CommonFunctions.InvokeHTML = true;
            }
            catch (Exception e)
            {
                AppOutputLogs.WriteDevLogs(e.ToString());
                AppOutputLogs.WriteDevLogs("IsBlankPage: " + IsBlankPage.ToString());
                CommonFunctions.IsBlankPage = false;

                // Any other failure rebuilds the page from the template file on disk, like
                // CallSSFnc does, and reruns RunIt, which calls this method again.
                string TempFilePath = CommonFunctions.TempPath + "temp_" + HTMLTemplateFile;
                AppOutputLogs.WriteDevLogs("TempFilePath: " + TempFilePath);
                string FileContent = CommonFunctions.ReadAllText(CommonFunctions.SignagePath + HTMLTemplateFile);
                FileContent = FileContent.Replace("default.jpg", Device.RuntimePlatform == "Android" ? "_content/SignageApp/images/blank.png" : "blank.png");
                File.WriteAllText(TempFilePath, FileContent);
                await WriteHTMLOnSignage(FileContent);
                await RunIt();
            }



        }


        /// <summary>
        /// Maps a template number to the zone that holds its slideshow. Ids 2, 4, 7, 8, 12, 15, 17
        /// and 19 give "zone_2"; 9, 14 and 18 give "zone_3"; 11 and 21 give "zone_4"; 13 gives
        /// "zone_5". Every other value, including 0 or 22 and up, gives "zone_1".
        /// </summary>
        public static string SlideShowFncZone(int TMPID)
        {
            if (TMPID == 1)
                return "zone_1";
            else if (TMPID == 2)
                return "zone_2";
            else if (TMPID == 3)
                return "zone_1";
            else if (TMPID == 4)
                return "zone_2";
            else if (TMPID == 5)
                return "zone_1";
            else if (TMPID == 6)
                return "zone_1";
            else if (TMPID == 7)
                return "zone_2";
            else if (TMPID == 8)
                return "zone_2";
            else if (TMPID == 9)
                return "zone_3";
            else if (TMPID == 10)
                return "zone_1";
            else if (TMPID == 11)
                return "zone_4";
            else if (TMPID == 12)
                return "zone_2";
            else if (TMPID == 13)
                return "zone_5";
            else if (TMPID == 14)
                return "zone_3";
            else if (TMPID == 15)
                return "zone_2";
            else if (TMPID == 16)
                return "zone_1";
            else if (TMPID == 17)
                return "zone_2";
            else if (TMPID == 18)
                return "zone_3";
            else if (TMPID == 19)
                return "zone_2";
            else if (TMPID == 20)
                return "zone_1";
            else if (TMPID == 21)
                return "zone_4";
            else
                return "zone_1";

        }
        /// <summary>
        /// Calls the page's CheckScript function and ignores any failure.
        /// </summary>
        public async Task CheckScript()
        {
            try
            {
                await js.InvokeVoidAsync("CheckScript");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The returned day goes into CommonFunctions.ParsedDay, which the parser tick uses to spot
        /// a new day. Zero keeps the tick from parsing commands.
        /// </summary>
        public void StartSignage()
        {
            AppOutputLogs.WriteDevLogs("Called StartSignage - Inside");
            CommonFunctions.ParsedDay = ParseEventList();
            StartTimer();
        }
        /// <summary>
        /// Each call adds another handler to each shared timer, so it should run once per page.
        /// CheckIFLoaded guards that through isSSLoaded. Setting Enabled on Timer_Duration starts
        /// it at its current interval.
        /// </summary>
        public void StartTimer()
        {
            Timer_Parser.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Parser_Tick);
            Timer_Parser.Enabled = true;
            Timer_Parser.Start();


            Timer_Duration.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Duration_Tick);
            Timer_Duration.Enabled = true;

        }
        /// <summary>
        /// Ends the current item: it logs and clears the play state, then stops the timer, because
        /// an auto-resetting System.Timers timer would otherwise fire again.
        /// </summary>
        private void Timer_Duration_Tick(object sender, EventArgs e)
        {
            StopPlayingAndLogIt(true);
            Timer_Duration.Stop();
        }
        public void Timer_Parser_Tick(object sender, EventArgs e)
        {
            // Handlers added and taken off at once by two pages can be lost: a closed page's tick
            // that is still on the timer takes itself off.
            if (isDisposed) { Timer_Parser.Elapsed -= Timer_Parser_Tick; return; }
            // The duration timer is armed once per item: only after the item is marked playing and
            // CallMediaFnc has set InvokeHTML. Clearing InvokeHTML afterwards keeps later ticks
            // from restarting it. A PlayDuration of -1 means no item is active.
            if (CommonFunctions.IsPlaying && CommonFunctions.InvokeHTML)
            {
                if (CommonFunctions.PlayDuration != -1)
                {
                    // PlayDuration is in seconds and the timer wants milliseconds. For example, a
                    // video whose Duration is 10 becomes 10.45 in SetDuration, so this sets 10450
                    // ms. The product is rounded: 32.45 * 1000 is 32450.000000000004.
                    Timer_Duration.Interval = Math.Round(CommonFunctions.PlayDuration * 1000);
                    Timer_Duration.Start();
                }
                CommonFunctions.InvokeHTML = false;
            }

            // System.Timers ticks run on pool threads and can overlap when parsing or playback
            // takes longer than 200 ms. The flag lets only one tick do the work at a time. The
            // finally resets it on every path, or the scheduler would stop for good.
            if (CommonFunctions.SignageTimerStart)
                return;

            CommonFunctions.SignageTimerStart = true;

            try
            {
                // A new event list stops the current item at once, reparses, and returns. The next
                // tick then starts with the new list.
                if (CommonFunctions.RestartSignageChannel)
                {
                    CommonFunctions.WriteLine("Signage|New EventList Detected");
                    CommonFunctions.RestartSignageChannel = false;
                    CommonFunctions.WriteLine("Signage|Stop Playing...");
                    CommonFunctions.PlayDuration = -1;
                    StopPlayingAndLogIt(true);
                    CommonFunctions.ParsedDay = ParseEventList();
                    return;
                }

                // Commands are read only while nothing is playing, so a playing item holds the
                // queue until Timer_Duration calls StopPlayingAndLogIt.
                if (!CommonFunctions.IsPlaying)
                {
                    // When the stored day differs from today's day of the month, the list is
                    // parsed again for the new day; for example, ParsedDay 14 on the 15th triggers
                    // a reparse. A ParsedDay of 0 means no file or a paused list, and nothing runs
                    // until RestartSignageChannel is set.
                    if (CommonFunctions.ParsedDay != GetDateTimeInDate().Day && CommonFunctions.ParsedDay > 0)
                    {
                        CommonFunctions.ParsedDay = ParseEventList();
                        return;
                    }
                    else if (CommonFunctions.ParsedDay > 0)
                    {
                        // A page that stops answering makes the command throw; the error is logged.
                        try { ParseTodayList(); } catch (Exception ex) { AppOutputLogs.WriteDevLogs(ex.ToString()); }
                    }
                }
            }
            finally
            {
                CommonFunctions.SignageTimerStart = false;
            }
        }

        /// <summary>
        /// Loads today's command queue and returns the day it belongs to. Last-played indexes in
        /// PlayListIndex survive a reparse, so playlists carry on where they stopped. A missing
        /// .vevt file returns 0. A null list with day 0 is reported as paused, and an empty list
        /// waits for the next day.
        /// </summary>
        public int ParseEventList()
        {
            CommonFunctions.TodayEventList = null;
            if (CommonFunctions.PlayListIndex == null)
                CommonFunctions.PlayListIndex = new NameValueCollection();

            // TryParse leaves 0 when the parameter is missing or not a number. A value of 1 makes
            // PlayFromCampaignCommand drop campaigns until a waituntil or playfromlist command
            // resets the flag to 0.
            int.TryParse(CommonFunctions.SysParam["EventListRestartFlag"], out CommonFunctions.EventListRestartFlag);

            // The event file is named after the serial number, for example DownloadPath +
            // SerialNumber + ".vevt".
            string strVEVTFile = CommonFunctions.DownloadPath + CommonFunctions.SerialNumber + ".vevt";
            if (!File.Exists(strVEVTFile))
            {
                CommonFunctions.WriteLine("Signage|File " + CommonFunctions.SerialNumber + ".vevt not found");
                return 0;
            }
            CommonFunctions.ParseVXMLFile();
            CommonFunctions.WriteLine("Signage|Parsing " + CommonFunctions.SerialNumber + ".vevt");
            int day = CommonFunctions.GetTodaysEventList(strVEVTFile);
            if (CommonFunctions.TodayEventList == null)
            {
                if (day == 0)
                {
                    CommonFunctions.WriteLine("Signage|Paused");
                    return day;
                }
            }
            else if (CommonFunctions.TodayEventList.Count == 0)
                CommonFunctions.WriteLine("Signage|No EventList for Day - " + day.ToString() + " (Wait until next day)");
            else
                CommonFunctions.WriteLine("Signage|Start EventList Execution for Day - " + day.ToString());
            return day;
        }

        /// <summary>
        /// Brings the page in line with the current playlist item. A template change, or
        /// IsChangedTemplate, rewrites the page and runs RunIt. Without a rewrite, only what
        /// changed is sent again: slideshow properties, then gadgets, then media.
        /// </summary>
        public async Task PlaySignage(bool InvokeHTMLVal)
        {
            InvokeHTML = InvokeHTMLVal;
            IsBlankPage = false;
            bool Resetpage = false;
            if (CommonFunctions.CurrentPlayListAttrs["TMP"] != null)
            {
                string TemplatePath = CommonFunctions.CurrentPlayListAttrs["TMP"];
                // IsChangedTemplate forces a rewrite even when the file name is the same.
                if (HTMLTemplateFile != TemplatePath || CommonFunctions.IsChangedTemplate)
                {

                    // An empty TMP or a template file that is not on disk leads to the blank
                    // default page.
                    if (TemplatePath == "")
                    {
                        IsBlankPage = true;
                    }
                    else
                    {
                        if (!File.Exists(CommonFunctions.SignagePath + TemplatePath))
                            IsBlankPage = true;
                        try
                        {
                            // The template number comes from the file name; "12.html" gives 12. A
                            // name that is not a number leaves TemplateId as it was.
                            CommonFunctions.TemplateId = Convert.ToInt32(TemplatePath.Replace(".html", ""));
                        }
                        catch { }

                    }
                    CommonFunctions.IsChangedTemplate = false;
                    Resetpage = true;
                    IsDefaultTemplate = false;
                    HTMLTemplateFile = TemplatePath;
                    CommonFunctions.IsSecondPresentation = true;
                }
                // An empty TMP while HTMLTemplateFile is already empty skips the block above. This
                // check then writes the blank page once, and IsDefaultTemplate stops it from being
                // written again for each later item.
                if (TemplatePath == "" && !IsDefaultTemplate)
                {
                    IsBlankPage = true;
                    Resetpage = true;
                    IsDefaultTemplate = true;
                }
            }


            if (Resetpage)
            {
                if (IsBlankPage)
                {
                    // The blank page is written from default.html as it is. This branch does not
                    // run RunIt.
                    string FileContent = File.ReadAllText(CommonFunctions.SignagePath + "default.html");
                    await WriteHTMLOnSignage(FileContent);
                }
                else
                {
                    // Same temp-copy step as the recovery in CallSSFnc: "default.jpg" references
                    // point at blank.png before the page content is written.
                    string TempFilePath = CommonFunctions.TempPath + "temp_" + HTMLTemplateFile;

                    string FileContent = CommonFunctions.ReadAllText(CommonFunctions.SignagePath + HTMLTemplateFile);
                    FileContent = FileContent.Replace("default.jpg", Device.RuntimePlatform == "Android" ? "_content/SignageApp/images/blank.png" : "blank.png");
                    File.WriteAllText(TempFilePath, FileContent);


                    // The component renders again before the template is written, so
                    // GetSlideshow's markup is current when the page is rebuilt.
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    });


                    await WriteHTMLOnSignage(FileContent);

                    
                    await RunIt();
                    

                }
            }
            else if (CommonFunctions.IsChangedSSParams || CommonFunctions.PlayFromCampaign)
            {
                await CallSSFnc();


            }


            // Gadgets are sent again only after a VXML change; the flag is cleared once they are
            // sent.
            if (!Resetpage && CommonFunctions.IsChangedVXML)
            {
                await CallGadgetFnc();
                CommonFunctions.IsChangedVXML = false;
            }

            // After a rewrite, RunIt has already sent the media, so media is sent here only when
            // the page was kept.
            if (!Resetpage)
            {
                CallMediaFnc(IsBlankPage, InvokeHTML);
            }
        }
        /// <summary>
        /// The whole template HTML is passed to the page's WriteHTML function in a single call.
        /// </summary>
        public async Task WriteHTMLOnSignage(string HTML)
        {
            await js.InvokeVoidAsync("WriteHTML", HTML);
        }
        /// <summary>
        /// Plays one resolved item. A non-empty URL attribute skips the disk check. An existing
        /// file is played and its index recorded. A missing file is skipped by recording its index,
        /// unless it is the file being downloaded, which is held; "Msg_" files that are missing are
        /// neither skipped nor held.
        /// </summary>
        public async Task PlaySignageFile(string MediaFile, string V3uFile, int Index, string WaitTime, NameValueCollection FileCollection, XmlNode SSNode)
        {
            string FilePath = CommonFunctions.SignagePath + MediaFile;
            bool FileExist = true;
            bool FileExistOnWeb = true;

            if (CommonFunctions.PlayingMediaAttrs["URL"] != null && CommonFunctions.PlayingMediaAttrs["URL"] != "")
                FileExistOnWeb = false;

            if (FileExistOnWeb && !File.Exists(FilePath))
                FileExist = false;
            CommonFunctions.CurrentPlayingTemplate = CommonFunctions.CurrentPlayListAttrs["TMP"];
            CommonFunctions.CurrentPlayingPlaylist = V3uFile;
            if (FileExist)
            {
                // A change of playlist since the last stop makes PlaySignage send the slideshow
                // properties again. For example, OldPlaylist "a.v3u" and now "b.v3u" sets the
                // flag; an empty OldPlaylist on the first item does not.
                if (CommonFunctions.OldPlaylist != "" && CommonFunctions.OldPlaylist != CommonFunctions.CurrentPlayingPlaylist)
                    CommonFunctions.IsChangedSSParams = true;
                CommonFunctions.CurrentPlayingMedia = MediaFile;
                SetDuration();
                if (CommonFunctions.PlayFromCampaign)
                    CommonFunctions.WriteLine("Signage|Playing [Campaign Id: " + CommonFunctions.PlayingMediaAttrs["VCSId"] + " - " + MediaFile + "] from disk");
                else
                    CommonFunctions.WriteLine("Signage|Playing [" + V3uFile + " - " + MediaFile + "] from disk");

                await PlaySignage(true);

                if (!CommonFunctions.PlayFromCampaign && CommonFunctions.VideoFadeInDuration >= 0)
                    PickupNextItemForVideoVolume(V3uFile, Index.ToString(), WaitTime, FileCollection, SSNode);

                // Recording the index makes the next PlayV3u call for this list move on to index +
                // 1.
                SetLastPlayedMediaIndex(V3uFile, Index);
                // Only non-default items hold the queue as playing. A default list leaves
                // IsPlaying false, so the next tick reads the next command.
                if (!V3uFile.StartsWith("default"))
                    CommonFunctions.IsPlaying = true;
            }
            else
            {
                if (!MediaFile.StartsWith("Msg_"))
                {
                    if (SignageAppService.CurrentDownloadingSong != MediaFile)
                    {
                        CommonFunctions.WriteLine("Signage|Not Exist on disk and not downloading - Skip it");
                        //for some reason file removed even after downloading. i.e if it is invalid file like 0 byte file
                        SetLastPlayedMediaIndex(V3uFile, Index);
                    }
                    else
                        CommonFunctions.WriteLine("Signage|Still Downloading [" + V3uFile + " - " + MediaFile + "], hold for that signage file.");
                }
            }
        }



        /// <summary>
        /// Reads the head of today's queue without removing it, and stops at the first command
        /// whose handler returns true. Comments starting with "#", empty lines and invalid commands
        /// are removed and the loop goes on. A handler that returns false has removed its own line.
        /// A command that returns true stays at the head unless its handler removed it, so it runs
        /// again on later ticks.
        /// </summary>
        public void ParseTodayList()
        {
            while (true)
            {
                if (CommonFunctions.TodayEventList == null)
                    return;
                if (CommonFunctions.TodayEventList.Count == 0)
                    return;

                string strCommandLine = CommonFunctions.TodayEventList.Peek().ToString();
                if (strCommandLine.StartsWith("#") || strCommandLine == "")
                {
                    RemoveFromQueueIfBegining(strCommandLine);
                    continue;
                }

                bool Play = false;
                // Split(' ') keeps empty entries, so two spaces in a row shift the token
                // positions. ParseCommandLine has already checked that enough tokens exist for the
                // indexes used below.
                string[] arrLine = strCommandLine.Split(' ');

                if (!ParseCommandLine(arrLine[0].ToLower(), strCommandLine))
                {
                    RemoveFromQueueIfBegining(strCommandLine);
                    continue;
                }

                switch (arrLine[0].ToLower())
                {
                    case "waituntil":
                        // waituntil uses its third token as the time of day, with surrounding
                        // quotes removed.
                        Play = WaitUntillCommand(strCommandLine, arrLine[2].Trim('"'));
                        break;
                    case "playfromlist":
                        // playfromlist uses its second token as the .v3u name and its fifth as the
                        // end time. The tick thread blocks until the async handler finishes.
                        Play = PlayFromListCommand(strCommandLine, arrLine[1].Trim('"'), arrLine[4].Trim('"')).Result;
                        break;
                    case "playfromcamp":
                        Play = PlayFromCampaignCommand(strCommandLine, arrLine[1].Trim('"'));
                        break;
                    default:
                        RemoveFromQueueIfBegining(strCommandLine);
                        Play = false;
                        break;
                }
                if (Play)
                    break;
            }

        }
        /// <summary>
        /// Plays a campaign's single item, then removes the command, so each campaign line plays
        /// once. If the XML is not loaded or no VCM node has this VCSId, it returns true without
        /// removing the line, and the line is tried again on later ticks.
        /// </summary>
        private bool PlayFromCampaignCommand(string CommandLine, string CampaignID)
        {
            if (CommonFunctions.EventListRestartFlag == 1)
            {
                RemoveFromQueueIfBegining(CommandLine);
                return false;
            }
            if (CommonFunctions.objXmlDoc == null)
                return true;

            XmlNode PlayListNode = CommonFunctions.objXmlDoc.SelectSingleNode("/Signage/VC/VCM[@VCSId='" + CampaignID + "']");
            if (PlayListNode == null)
                return true;

            SetCurrentPlayingPlaylistAttrs(PlayListNode);
            // A missing template plays the default media instead, and the line is removed.
            if (!TemplateFileExists(CommonFunctions.CurrentPlayListAttrs["TMP"]))
            {
                RemoveFromQueueIfBegining(CommandLine);
                return true;
            }
            CommonFunctions.PlayFromCampaign = true;
            SetCurrentPlayingMediaAttrs(PlayListNode);
            PlayListNode = null;

            PlaySignageFile(CommonFunctions.PlayingMediaAttrs["FName"], "", 0, "", null, null).Wait();
            RemoveFromQueueIfBegining(CommandLine);
            return true;
        }
        /// <summary>
        /// Returns false only when the end time has passed; the line is then removed and
        /// ParseTodayList goes on to the next command. Otherwise the line stays at the head, so
        /// each tick that finds nothing playing plays this list's next item until the end time.
        /// </summary>
        private async Task<bool> PlayFromListCommand(string CommandLine, string V3uFileName, string WaitTime)
        {
            //waiting for 3 seconds for windows 
            if (Device.RuntimePlatform != "Android" && isFirst)
            {
                await Task.Delay(3000);
                isFirst = false;
            }

            if (GetRemainingTime(WaitTime) < 0)
            {
                RemoveFromQueueIfBegining(CommandLine);
                return false;
            }

            if (!V3uFileName.StartsWith("default"))
            {
                // If the XML is not loaded, or no SS node has this Id (the file name without
                // ".v3u", such as "promo" for "promo.v3u"), the line is held without playing
                // anything.
                if (CommonFunctions.objXmlDoc == null)
                    return true;

                XmlNode nodeSelected = CommonFunctions.objXmlDoc.SelectSingleNode("/Signage/VP/SS[@Id='" + V3uFileName.Replace(".v3u", "") + "']");
                if (nodeSelected == null)
                    return true;
                CommonFunctions.EventListRestartFlag = 0;
                await PlayV3u(V3uFileName, WaitTime);
            }
            else
            {
                // Names starting with "default" play the default media instead of a list, and
                // IsPlaying stays false.
                CommonFunctions.EventListRestartFlag = 0;
                CommonFunctions.PlayDefaultMedia();
                CommonFunctions.IsPlaying = false;
            }

            return true;
        }
        /// <summary>
        /// Copies the node's attributes into CurrentPlayListAttrs and into a one-element XML string
        /// for RenderSlideShowProperties. For example, attributes Id="7" and TMP="3.html" give
        /// &lt;SS Id="7" TMP="3.html" /&gt;. A null node leaves both empty, so a later TMP lookup
        /// returns null.
        /// </summary>
        private void SetCurrentPlayingPlaylistAttrs(XmlNode PlayListNode)
        {
            CommonFunctions.CurrentPlayListAttrs.Clear();

            CommonFunctions.CurrentPlayListNodeStr = "";
            if (PlayListNode != null)
            {
                if (PlayListNode.Attributes.Count > 0)
                {

                    StringBuilder strDetail = new StringBuilder();
                    strDetail.Append("<SS ");
                    for (int i = 0; i < PlayListNode.Attributes.Count; i++)
                    {
                        CommonFunctions.CurrentPlayListAttrs.Add(PlayListNode.Attributes[i].Name, PlayListNode.Attributes[i].InnerText);
                        strDetail.Append(PlayListNode.Attributes[i].Name + "=\"" + PlayListNode.Attributes[i].InnerText + "\" ");
                    }
                    strDetail.Append("/>");
                    CommonFunctions.CurrentPlayListNodeStr = strDetail.ToString();
                    strDetail = null;
                }
            }
            PlayListNode = null;
        }

        /// <summary>
        /// "-1" for a list never played, so the +1 in PlayV3u starts at index 0.
        /// </summary>
        private string GetLastPlayedMediaIndex(string V3uFileName)
        {
            if (CommonFunctions.PlayListIndex[V3uFileName] == null)
                return "-1";
            else
                return CommonFunctions.PlayListIndex[V3uFileName];
        }
        /// <summary>
        /// Writes the same index into both PlayListIndex and SignagePlayListIndex. An empty name,
        /// as used for campaigns, records nothing.
        /// </summary>
        public static void SetLastPlayedMediaIndex(string V3uFileName, int index)
        {
            if (V3uFileName == "")
                return;

            // NameValueCollection.Add appends a further value to an existing key, so Set is used
            // once the key exists in order to replace the value.
            if (CommonFunctions.PlayListIndex[V3uFileName] == null)
                CommonFunctions.PlayListIndex.Add(V3uFileName, index.ToString());
            else
                CommonFunctions.PlayListIndex.Set(V3uFileName, index.ToString());

            if (CommonFunctions.SignagePlayListIndex[V3uFileName] == null)
                CommonFunctions.SignagePlayListIndex.Add(V3uFileName, index.ToString());
            else
                CommonFunctions.SignagePlayListIndex.Set(V3uFileName, index.ToString());
        }

        /// <summary>
        /// Has a side effect: a missing template starts the default media. A null name gives the
        /// bare SignagePath, a directory, for which File.Exists returns false.
        /// </summary>
        private bool TemplateFileExists(string TemplateFile)
        {
            bool TemplateFileExist = File.Exists(CommonFunctions.SignagePath + TemplateFile);
            if (!TemplateFileExist)
            {
                CommonFunctions.PlayDefaultMedia();
            }
            return TemplateFileExist;
        }
        /// <summary>
        /// Picks the item after the last one played in this list, wrapping to the first. File names
        /// are keyed "0", "1", … in child order, while the media attributes come from the child
        /// whose Priority is the index plus one. A list with no children renders the playlist
        /// through PlaySignage without media.
        /// </summary>
        private async Task PlayV3u(string V3uFileName, string WaitTime)
        {
            string SSMID = V3uFileName.Replace(".v3u", "");
            XmlNode PlayListNode = CommonFunctions.objXmlDoc.SelectSingleNode("/Signage/VP/SS[@Id='" + SSMID + "']");
            SetCurrentPlayingPlaylistAttrs(PlayListNode);
            PlayListNode = null;
            if (!TemplateFileExists(CommonFunctions.CurrentPlayListAttrs["TMP"]))
                return;

            // Convert.ToInt32 needs a numeric template name such as "5.html".
            CommonFunctions.TemplateId = Convert.ToInt32(CommonFunctions.CurrentPlayListAttrs["TMP"].Replace(".html", ""));

            int cnt = 0;
            NameValueCollection FileCollection = new NameValueCollection();
            XmlNode SSMNode = CommonFunctions.objXmlDoc.SelectNodes("/Signage/VP/SS[@Id='" + SSMID + "']")[0];
            if (SSMNode.ChildNodes.Count > 0)
            {
                for (int i = 0; i < SSMNode.ChildNodes.Count; i++)
                {
                    FileCollection.Add(cnt.ToString(), SSMNode.ChildNodes[i].Attributes["FName"].InnerText);
                    cnt += 1;
                }

                if (FileCollection.Count != 0)
                {
                    int lstSongIndex = 0;
                    string LstPlayedSongIndex = GetLastPlayedMediaIndex(V3uFileName);
                    if (LstPlayedSongIndex != "")
                    {
                        int intLstSongIndex = -1;
                        int.TryParse(LstPlayedSongIndex, out intLstSongIndex);
                        // Wrap-around example: with three items and last index "2", index "3" is
                        // absent, so lstSongIndex stays 0 and the list starts over.
                        intLstSongIndex = intLstSongIndex + 1;
                        if (FileCollection[intLstSongIndex.ToString()] != null)
                            lstSongIndex = intLstSongIndex;

                    }
                    // The end time is checked again here, because the list lookup can happen right
                    // at the boundary.
                    if (GetRemainingTime(WaitTime) >= 0)
                    {
                        string SongFile = FileCollection[lstSongIndex.ToString()];
                        XmlNode SSNode = SSMNode.SelectSingleNode("SSM[@Priority='" + (lstSongIndex + 1).ToString() + "']");
                        SetCurrentPlayingMediaAttrs(SSNode);
                        SSNode = null;
                        await PlaySignageFile(SongFile, V3uFileName, lstSongIndex, WaitTime, FileCollection, SSMNode);
                    }
                }
            }
            else
            {
                if (GetRemainingTime(WaitTime) >= 0)
                    await PlaySignage(true);
            }
            SSMNode = null;
            FileCollection.Clear();
        }

        /// <summary>
        /// Stores the media node's XML for RenderMediaFnc and its attributes for the play and log
        /// steps. A null node, such as a Priority with no match, leaves both empty.
        /// </summary>
        private void SetCurrentPlayingMediaAttrs(XmlNode MediaNode)
        {
            CommonFunctions.PlayingMediaAttrs.Clear();
            CommonFunctions.PlayingMediaNodeStr = "";
            if (MediaNode != null)
            {
                CommonFunctions.PlayingMediaNodeStr = MediaNode.OuterXml;
                for (int i = 0; i < MediaNode.Attributes.Count; i++)
                {
                    CommonFunctions.PlayingMediaAttrs.Add(MediaNode.Attributes[i].Name, MediaNode.Attributes[i].InnerText);
                }
            }
            MediaNode = null;
        }
        /// <summary>
        /// Derives the item's play time in seconds. A missing or invalid Duration parses to 0 and
        /// becomes 1, and video items (MType "2") get 0.45 extra. For example, an image with "8"
        /// plays 8 s, and a video with no Duration plays 1.45 s.
        /// </summary>
        public static void SetDuration()
        {
            double Duration = 1d;
            Double.TryParse(CommonFunctions.PlayingMediaAttrs["Duration"], out Duration);
            if (Duration == 0)
                Duration = 1;
            if (CommonFunctions.PlayingMediaAttrs["MType"] == "2")
            {
                Duration += 0.45;
            }



            CommonFunctions.PlayDuration = Duration;
        }


        public static void PickupNextItemForVideoVolume(string V3uFile, string LstPlayedSongIndex, string WaitTime, NameValueCollection FileCollection, XmlNode NextSSNode)
        {
            if (0 == 0)
                return;
            DateTime CurrentTime = GetDateTimeInDate().AddSeconds(CommonFunctions.PlayDuration);
            TimeSpan tsDifference = CommonFunctions.DateTimeParse(CommonFunctions.GetDate() + " " + WaitTime) - CurrentTime;
            int CompareDifference = (int)Math.Round(tsDifference.TotalSeconds);
            if (CompareDifference < 0)
                return;

            int index = 0;
            if (LstPlayedSongIndex != "")
            {
                int intLstSongIndex = -1;
                int.TryParse(LstPlayedSongIndex, out intLstSongIndex);
                intLstSongIndex = intLstSongIndex + 1;
                if (FileCollection[intLstSongIndex.ToString()] != null)
                    index = intLstSongIndex;
            }

            string SongFile = FileCollection[index.ToString()];

            XmlNode SSNode = NextSSNode.SelectSingleNode("SSM[@Priority='" + (index + 1).ToString() + "']");
            NameValueCollection PlayingMediaAttrs = new NameValueCollection();
            if (SSNode != null)
            {
                for (int i = 0; i < SSNode.Attributes.Count; i++)
                {
                    PlayingMediaAttrs.Add(SSNode.Attributes[i].Name, SSNode.Attributes[i].InnerText);
                }
            }
            SSNode = null;

            string FilePath = CommonFunctions.SignagePath + SongFile;
            bool FileExist = true;
            bool FileExistOnWeb = true;
            if (PlayingMediaAttrs["URL"] != null && PlayingMediaAttrs["URL"] != "")
                FileExistOnWeb = false;

            if (FileExistOnWeb && !File.Exists(FilePath))
                FileExist = false;

            if (FileExist)
            {
                try
                {
                    double PlayDuration = 0d;
                    int IsAudioExist = 0;
                    if (PlayingMediaAttrs["Duration"] != null)
                        Double.TryParse(PlayingMediaAttrs["Duration"], out PlayDuration);
                    if (PlayingMediaAttrs["IsAudioExist"] != null)
                        int.TryParse(PlayingMediaAttrs["IsAudioExist"], out IsAudioExist);
                    if (PlayDuration > 0 && IsAudioExist == 1)
                    {
                        string TimeFrame = "";
                        if (File.Exists(CommonFunctions.TempPath + "videotimeframe.txt"))
                            TimeFrame = File.ReadAllText(CommonFunctions.TempPath + "videotimeframe.txt");

                        DateTime FromTime = CurrentTime;
                        if (TimeFrame == "" || !CommonFunctions.PreviousItemIsVideo)
                        {
                            if (CommonFunctions.VideoFadeInDuration == 0)
                                CommonFunctions.SetVideoTimeFrame(FromTime.ToString("MM/dd/yyyy hh:mm:ss tt") + "|" + FromTime.AddSeconds(PlayDuration).ToString("MM/dd/yyyy hh:mm:ss tt"));
                            else
                                CommonFunctions.SetVideoTimeFrame(FromTime.AddSeconds(-CommonFunctions.VideoFadeInDuration).ToString("MM/dd/yyyy hh:mm:ss tt") + "|" + FromTime.AddSeconds(PlayDuration).ToString("MM/dd/yyyy hh:mm:ss tt"));
                        }
                        else
                            CommonFunctions.SetVideoTimeFrame(TimeFrame.Split('|')[0] + "|" + FromTime.AddSeconds(PlayDuration).ToString("MM/dd/yyyy hh:mm:ss tt"));

                        CommonFunctions.PreviousItemIsVideo = true;
                    }
                    else
                        CommonFunctions.PreviousItemIsVideo = false;
                }
                catch (Exception ex)
                {
                    AppOutputLogs.WriteDevLogs(ex.ToString());
                    CommonFunctions.WriteLine("Signage|PickupNextItemForVideoVolume - Error: " + ex.Message);
                    CommonFunctions.PreviousItemIsVideo = false;
                }
            }

            PlayingMediaAttrs.Clear();
        }
        /// <summary>
        /// Before the target time, the default media plays and the line is held; from the target
        /// time on, the line is removed. Rounding means 0.4 s remaining already counts as 0, so the
        /// line is removed.
        /// </summary>
        private bool WaitUntillCommand(string CommandLine, string WaitTime)
        {
            if (GetRemainingTime(WaitTime) > 0)
            {
                CommonFunctions.PlayDefaultMedia();
                CommonFunctions.EventListRestartFlag = 0;
                return true;
            }

            RemoveFromQueueIfBegining(CommandLine);
            return false;
        }

        public static DateTime GetDateTimeInDate()
        {
            return DateTime.Now;
        }
        /// <summary>
        /// Seconds from now until the given time of day today, rounded: positive in the future,
        /// negative in the past. For example, at 14:00:00 the time "14:05:00" gives 300.
        /// </summary>
        private int GetRemainingTime(string WaitTime)
        {
            DateTime CurrentTime = GetDateTimeInDate();
            TimeSpan tsDifference = CommonFunctions.DateTimeParse(CommonFunctions.GetDate() + " " + WaitTime) - CurrentTime;
            int CompareDifference = (int)Math.Round(tsDifference.TotalSeconds);
            return CompareDifference;
        }
        /// <summary>
        /// Removes the head only if it is still this exact line, so calling it after a handler has
        /// already removed the line does nothing harmful. Callers reach it only after
        /// ParseTodayList found the queue non-empty, because Peek throws on an empty queue.
        /// </summary>
        private void RemoveFromQueueIfBegining(string line)
        {
            if (CommonFunctions.TodayEventList.Peek().ToString() == line)
                CommonFunctions.TodayEventList.Dequeue();
        }
        /// <summary>
        /// Checks that a command has enough tokens and a time that parses before ParseTodayList
        /// indexes into it. waituntil needs 3 tokens, playfromlist needs 5 and a ".v3u" name, and
        /// playfromcamp needs 2. Any other command name returns false, so its line is removed.
        /// </summary>
        private bool ParseCommandLine(string CommandName, string CommandLine)
        {
            bool ret = false;
            string[] arrLine = CommandLine.Split(' ');
            switch (CommandName.ToLower())
            {
                case "waituntil":
                    if (arrLine.Length < 3)
                        break;
                    DateTime datetime = CommonFunctions.DateTimeParse(CommonFunctions.GetDate() + " " + arrLine[2].Trim('"'));
                    // A time that could not be parsed leaves the parse at DateTime.MinValue.
                    if (datetime == DateTime.MinValue)
                        break;
                    ret = true;
                    break;
                case "playfromlist":
                    if (arrLine.Length < 5 || !arrLine[1].Trim('"').EndsWith(".v3u"))
                        break;
                    DateTime datetime1 = CommonFunctions.DateTimeParse(CommonFunctions.GetDate() + " " + arrLine[4].Trim('"'));
                    if (datetime1 == DateTime.MinValue)
                        break;
                    ret = true;
                    break;
                case "playfromcamp":
                    if (arrLine.Length < 2)
                        break;
                    ret = true;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Logs the finished item, if any, then resets all play state so the next parser tick picks
        /// up the next command. Items with a LogPrefix use the prefix log. Otherwise MType "1" goes
        /// to the image log and "2" to the video log, and any other type gets only the console
        /// line.
        /// </summary>
        public void StopPlayingAndLogIt(bool IsForceFullyStop)
        {
            if (CommonFunctions.CurrentPlayingMedia != "")
            {
                string LogDetail = "Played";
                if (CommonFunctions.IsFailoverPlaying)
                    LogDetail += " from Failover playlist";
                if (CommonFunctions.CurrentPlayingPlaylist != "")
                    LogDetail += " [" + CommonFunctions.CurrentPlayingPlaylist + "]";

                if (CommonFunctions.PlayingMediaAttrs["LogPrefix"] != null && CommonFunctions.PlayingMediaAttrs["LogPrefix"] != "")
                {
                    SystemLogs.WriteSignageFileLogs(CommonFunctions.PlayingMediaAttrs["LogPrefix"], CommonFunctions.CurrentPlayingMedia, LogDetail, CommonFunctions.PlayFromCampaign);
                }
                else if (CommonFunctions.PlayingMediaAttrs["MType"] == "1")
                {
                    SystemLogs.WriteImageLogs(CommonFunctions.CurrentPlayingMedia, LogDetail, CommonFunctions.PlayFromCampaign);
                }
                else if (CommonFunctions.PlayingMediaAttrs["MType"] == "2")
                {
                    SystemLogs.WriteVideoLogs(CommonFunctions.CurrentPlayingMedia, LogDetail, CommonFunctions.PlayFromCampaign);
                }
                if (CommonFunctions.PlayFromCampaign)
                    CommonFunctions.WriteLine("Signage|Played from campaign - " + CommonFunctions.CurrentPlayingMedia);
                else if (CommonFunctions.IsFailoverPlaying)
                    CommonFunctions.WriteLine("Signage|Played from Failover playlist [" + CommonFunctions.CurrentPlayingPlaylist + " - " + CommonFunctions.CurrentPlayingMedia + "]");
                else
                    CommonFunctions.WriteLine("Signage|Played [" + CommonFunctions.CurrentPlayingPlaylist + " - " + CommonFunctions.CurrentPlayingMedia + "]");
            }


            // Campaign items leave OldPlaylist as the last list, so going back to that list after
            // a campaign does not count as a playlist change in PlaySignageFile.
            if (!CommonFunctions.PlayFromCampaign)
                CommonFunctions.OldPlaylist = CommonFunctions.CurrentPlayingPlaylist;

            CommonFunctions.PlayDuration = -1;
            CommonFunctions.CurrentPlayingMedia = "";
            CommonFunctions.CurrentPlayingPlaylist = "";
            CommonFunctions.IsFailoverPlaying = false;
            CommonFunctions.IsPlaying = false;
            CommonFunctions.PlayingMediaAttrs.Clear();
            CommonFunctions.PlayingMediaNodeStr = "";
            CommonFunctions.PlayFromCampaign = false;
            InvokeHTML = false;
        }


        /// <summary>
        /// Shows the update indicator, restarts the connection thread with "Manually" as its
        /// trigger, then hides the indicator. The running thread is stopped before the new one
        /// starts.
        /// </summary>
        public async Task InvokeUpdate()
        {
            await js.InvokeVoidAsync("ShowDoUpdate");
            await Task.Delay(100);
            SignageAppService.StopConnectionThread(false);
            SignageAppService.StartConnectionThread("Manually", true);
            await js.InvokeVoidAsync("HideDoUpdate");
        }
        [Inject]
        private GoBack goBack { get; set; }
        [Inject]
        private IJSRuntime js { get; set; }

        [Inject]
        private SignageAppService SignageSVC { get; set; }
        [Inject]
        private NavigationManager navigationManager { get; set; }

        /// <summary>
        /// Server-triggered form of InvokeUpdate, reached from the hub's "UpdateRoutine" message.
        /// It also writes the trigger to the console and the update log, and renders again once the
        /// connection thread has restarted.
        /// </summary>
        public async Task InvokeUpdateServer()
        {
            

            await js.InvokeVoidAsync("ShowDoUpdate");
            await Task.Delay(100);
            CommonFunctions.WriteLine("MakeConnection|Triggered update from " + CommonFunctions.GetNewSiteUrl());
            StringBuilder strData = new StringBuilder();
            strData.AppendLine(SystemLogs.UpdateRoutine_LogString("SUCCESS:Triggered update from " + CommonFunctions.GetNewSiteUrl()));
            SystemLogs.WriteUpdateLogs(strData.ToString());
            SignageAppService.StopConnectionThread(false);
            SignageAppService.StartConnectionThread("Manually", true);
            await js.InvokeVoidAsync("HideDoUpdate");
            await InvokeAsync(StateHasChanged);
        }

    }
}
