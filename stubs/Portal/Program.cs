// Stand-in for the signage portal, the server that commands the players (not the real portal).
// It serves a content folder at the paths the player builds (ServerURL + "/" + folder + "/" + file),
// with Last-Modified and 304 answers, answers testconnection.html with "success", keeps both log
// uploads in the received folder and answers "success" (the system log upload only for a serial
// whose Sysparam/<serial>.param it holds, else "Error: ..."), and runs the SignalR hub "playerupdates".
// GET or POST /push/{serial}?message=UpdateRoutine sends ("portal", message) to the hub method
// named by that serial.
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using SignageApp.Data;
using SignageApp.Stubs;

namespace SignagePortal
{
    public class PlayerUpdatesHub : Hub
    {
    }

    public class PortalServer
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Settings: ContentFolder (default: content beside the project) and ReceivedFolder
        /// (default: received beside the project).
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            // The player's log classes, which read the upload, ask Xamarin.Forms for the platform.
            DesktopPlatformServices.Install();
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSignalR();
            WebApplication app = builder.Build();

            string ContentFolder = Path.GetFullPath(app.Configuration["ContentFolder"] ?? Path.Combine(app.Environment.ContentRootPath, "content"));
            string ReceivedFolder = Path.GetFullPath(app.Configuration["ReceivedFolder"] ?? Path.Combine(app.Environment.ContentRootPath, "received"));
            Directory.CreateDirectory(ContentFolder);
            Directory.CreateDirectory(ReceivedFolder);

            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(ContentFolder),
                ContentTypeProvider = new FileExtensionContentTypeProvider(),
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream"
            });

            app.MapGet("/testconnection.html", () => "success");
            app.MapPost("/postsignage_logs/index_new_signage_player.aspx", async (HttpRequest request) =>
            {
                string Body = await new StreamReader(request.Body).ReadToEndAsync();
                // The first line, encrypted as every line, is "#PlayerSerialNumber=<serial>": a
                // serial is known when the content holds its Sysparam/<serial>.param.
                string Serial = AppCryptography.DecryptInString(SystemLogs.UniqueKeyForLogFiles, Body.Split('\n')[0].Trim()).Replace("#PlayerSerialNumber=", "");
                if (!File.Exists(Path.Combine(ContentFolder, "Sysparam", Serial + ".param")))
                    return "Error: serial " + Serial + " is not registered";
                return await Receive(Body, Path.Combine(ReceivedFolder, "SystemLogs.log"));
            });
            app.MapPost("/postsignage_logs/post_appoutput_log_np.aspx", async (HttpRequest request) => await Receive(await new StreamReader(request.Body).ReadToEndAsync(), Path.Combine(ReceivedFolder, "AppOutputLogs.log")));

            app.MapHub<PlayerUpdatesHub>("/playerupdates");
            app.MapMethods("/push/{serial}", new[] { "GET", "POST" }, async (string serial, string message, IHubContext<PlayerUpdatesHub> hub) =>
            {
                await hub.Clients.All.SendAsync(serial, "portal", message ?? "UpdateRoutine");
                return "sent";
            });
            return app;
        }

        private static async Task<string> Receive(string Body, string FilePath)
        {
            await File.AppendAllTextAsync(FilePath, Body);
            return "success";
        }
    }
}
