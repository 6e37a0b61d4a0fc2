using System;
using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using SignageApp.Data;
using SignageApp.Stubs;
using SignageApp.WebUI;

namespace SignageApp
{
    /// <summary>
    /// The desktop host: the player page at "/" as an interactive Blazor Server app, the page
    /// script and images from wwwroot, and the player's signage folder at the site root.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // The player's date checks read en-US date text, as on the Windows player.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
            DesktopPlatformServices.Install();

            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseStaticWebAssets();
            CommonFunctions.Settings = builder.Configuration;
            // A closed page's circuit goes soon, and with it its handlers on the player's static
            // timers; a call to a page that no longer answers fails soon.
            builder.Services.AddRazorComponents().AddInteractiveServerComponents(options =>
            {
                options.DisconnectedCircuitRetentionPeriod = TimeSpan.FromSeconds(10);
                options.JSInteropDefaultCallTimeout = TimeSpan.FromSeconds(10);
            });
            builder.Services.AddScoped<SignageAppService>();
            builder.Services.AddScoped<GoBack>();

            WebApplication app = builder.Build();
            Directory.CreateDirectory(CommonFunctions.LogPath);
            Directory.CreateDirectory(CommonFunctions.SignagePath);
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(CommonFunctions.SignagePath) });
            app.UseAntiforgery();
            app.MapStaticAssets();
            app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
            app.Run();
        }
    }
}
