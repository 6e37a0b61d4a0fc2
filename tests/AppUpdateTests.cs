/*
 * Checks the application update path by building packages as zip archives and running them through
 * the player's service. ManagedExe saves an in-memory assembly that carries only an
 * AssemblyFileVersion attribute, and Zip writes named entries into a new archive. The archives go
 * either into the portal content folder, where a connection routine fetches them by serial, or
 * into the temp path for a direct ApplicationFile call. The tests then check what the service
 * stages, flags, logs and shows. ExtractZipFile is also tested against an entry whose name climbs
 * out of the target folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using Bunit;
using SignageApp.Data;
using Xunit;

namespace SignageApp.Tests
{
    public class AppUpdateTests : PlayerTest
    {
        /// <summary>
        /// A managed assembly with the given file version, as the desktop package's .exe.
        /// </summary>
        private static byte[] ManagedExe(string FileVersion)
        {
            PersistedAssemblyBuilder Builder = new PersistedAssemblyBuilder(new AssemblyName("SignagePlayer"), typeof(object).Assembly);
            Builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { FileVersion }));
            Builder.DefineDynamicModule("SignagePlayer");
            using MemoryStream Stream = new MemoryStream();
            // Save writes the whole image into the stream, so ToArray gives bytes that can go
            // straight into a zip entry.
            Builder.Save(Stream);
            return Stream.ToArray();
        }

        /// <summary>
        /// ZipArchiveMode.Create opens the file with CreateNew, so an existing file at ZipPath
        /// makes Open throw; each test therefore uses its own archive name.
        /// </summary>
        private static void Zip(string ZipPath, params (string Name, byte[] Data)[] Entries)
        {
            using ZipArchive Archive = ZipFile.Open(ZipPath, ZipArchiveMode.Create);
            // Entry names go in unchanged, even one starting with "../". That is what lets the
            // escape test build an entry pointing outside the target folder.
            foreach ((string Name, byte[] Data) in Entries)
            {
                using Stream Entry = Archive.CreateEntry(Name).Open();
                Entry.Write(Data);
            }
        }

        [Fact]
        public async Task NewerPackageIsStagedFlaggedShownAndHandedToTheOS()
        {
            Portal portal = await StartPortal();
            StartPlayer();
            Zip(Path.Combine(portal.Content, Serial + "_Signage.zip"), ("SignagePlayer.exe", ManagedExe("9.1.0.0")));

            // MakeConnection runs synchronously on the test thread, so its results can be asserted
            // right after it returns.
            SignageAppService.MakeConnection();

            Assert.True(CommonFunctions.IsUpdateAvailable);
            Assert.True(File.Exists(CommonFunctions.DownloadPath + "Update/SignagePlayer.exe"));
            // UpdateLines searches both the local UpdtLst.log and the uploaded SystemLogs.log,
            // because the routine may already have uploaded and cleared the local file.
            Assert.Contains(UpdateLines(portal), l => l.EndsWith("|SUCCESS:'RenvoLor Signage' New Version"));

            // The page's own routine ends before the click: its log upload, which clears the logs
            // after it has read them, would drop a line written meanwhile.
            var page = RenderPage();
            CommonFunctions.ObjConnectionThread.Join();
            var Banner = page.Find("#UpdateOverlay");
            // With IsUpdateAvailable set, the overlay's style attribute is expected to be exactly
            // "display:" with no value.
            Assert.Equal("display:", Banner.GetAttribute("style"));
            await Banner.ClickAsync(new Microsoft.AspNetCore.Components.Web.MouseEventArgs());

            // The click is expected to show MainLoader3 through JS interop, clear the flag and log
            // an update routine line that names the staged .exe.
            Assert.Contains(Calls("ShowThisById"), c => (string)c.Arguments[0] == "MainLoader3");
            Assert.False(CommonFunctions.IsUpdateAvailable);
            Assert.Contains(UpdateLines(portal), l => l.Contains("|UPDT|Update Routine|") && l.Contains("SignagePlayer.exe"));
        }

        [Fact]
        public void SameVersionIsNotStaged()
        {
            string Package = CommonFunctions.TempPath + "same.zip";
            Zip(Package, ("SignagePlayer.exe", ManagedExe(CommonFunctions.AppVersion + ".0.0")));

            Assert.False(SignageAppService.ApplicationFile(Package));

            // A package that is not newer must not even create the Update folder.
            Assert.False(Directory.Exists(CommonFunctions.DownloadPath + "Update"));
            Assert.Contains(DecryptLines(CommonFunctions.LogPath + "UpdtLst.log"), l => l.EndsWith("Version checked but not newer"));
        }

        [Fact]
        public void AndroidPackageWithNewerVersionNameIsStaged()
        {
            // Update.apk: a manifest with android:versionName="2.0", packaged by Debian's aapt
            // (aapt package -M AndroidManifest.xml -I framework-res.apk -F Update.apk).
            string Package = CommonFunctions.TempPath + "android.zip";
            // The prebuilt Update.apk is read from the data folder copied beside the test
            // binaries.
            Zip(Package, ("SignagePlayer.apk", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "Update.apk"))));

            Assert.True(SignageAppService.ApplicationFile(Package));

            // The .apk is staged in the download folder root under a fixed name, not under Update.
            Assert.True(File.Exists(CommonFunctions.DownloadPath + "RenvoLorSignage.apk"));
        }

        [Fact]
        public void ZipEntryOutsideTheFolderIsSkipped()
        {
            string Package = CommonFunctions.TempPath + "escape.zip";
            string Target = Path.Combine(DataFolder, "inside");
            // The first entry resolves to the parent of Target, which is DataFolder; the second
            // stays inside Target. The asserts show that the bad entry is skipped without stopping
            // the good one.
            Zip(Package, ("../escaped.txt", new byte[] { 1 }), ("kept.txt", new byte[] { 2 }));

            SignageAppService.ExtractZipFile(Package, Target);

            Assert.False(File.Exists(Path.Combine(DataFolder, "escaped.txt")));
            Assert.True(File.Exists(Path.Combine(Target, "kept.txt")));
        }
    }
}
