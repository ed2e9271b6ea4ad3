using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Velrorix.ShellOverlay;
using Xunit;

namespace Velrorix.Tests
{
    // A home folder holding the registry stand-in's HKCU keys, the sync roots, their placeholders and the icons,
    // built once before any handler runs: the handlers keep what they read from the registry for 15 seconds.
    public sealed class FakeHomeFixture : IDisposable
    {
        public FakeHomeFixture()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // VELRORIX_ICONS is what the cloudIconPath setting below expands into, inside this
            // home.
            Environment.SetEnvironmentVariable("VELRORIX_ICONS", At("icons"));

            string software = At(".registry", "HKEY_CURRENT_USER", "Software");
            string syncRoots = System.IO.Path.Combine(software, "Microsoft", "Windows", "CurrentVersion", "Explorer", "SyncRootManager");
            // Each sync-root key holds a Path. The two Contoso roots carry a ProviderId or a
            // ProviderName to be recognized by, while OtherCloud carries neither.
            WriteValue(System.IO.Path.Combine(syncRoots, "VelrorixDrive!S-1-5-21!Personal"), "Path", At("drive"));
            WriteValue(System.IO.Path.Combine(syncRoots, "Contoso!S-1-5-21!Work"), "Path", At("guid-root"));
            WriteValue(System.IO.Path.Combine(syncRoots, "Contoso!S-1-5-21!Work"), "ProviderId", "1A6A2A35-2F07-4B6C-8F4E-7C4C7BE7A0B1");
            WriteValue(System.IO.Path.Combine(syncRoots, "Contoso!S-1-5-21!Team"), "Path", At("marker-root"));
            WriteValue(System.IO.Path.Combine(syncRoots, "Contoso!S-1-5-21!Team"), "ProviderName", "Velrorix Drive");
            WriteValue(System.IO.Path.Combine(syncRoots, "OtherCloud!S-1-5-21!Personal"), "Path", At("other"));

            string settings = System.IO.Path.Combine(software, "VelrorixDrive", "ShellOverlay");
            WriteValue(settings, "cloudIconPath", "%VELRORIX_ICONS%/cloud.ico");
            // No missing.ico is ever written, so the check overlay's icon lookup is expected to
            // fail.
            WriteValue(settings, "checkIconPath", At("icons", "missing.ico"));
            WriteValue(At("icons"), "cloud.ico", "icon");
            // The syncing overlay has no icon setting, so its icon is expected at the fallback
            // path, and the file must exist there.
            WriteValue(System.IO.Path.GetDirectoryName(SyncingFallbackIcon)!, "syncing.ico", "icon");

            // The same unsynced placeholder sits in every root, so the tests tell roots apart only
            // by whether it is claimed. The root named outside has no sync-root key.
            foreach (string root in new[] { "drive", "guid-root", "marker-root", "other", "outside" })
            {
                Placeholder(At(root, "syncing.txt"), pinState: 0, inSyncState: 0);
            }

            Placeholder(At("drive", "check.txt"), pinState: 1, inSyncState: 1);
            Placeholder(At("drive", "cloud.txt"), pinState: 2, inSyncState: 1);
            System.IO.Directory.CreateDirectory(At("drive", "Folder"));
            // Placeholder writes a file only when no folder exists at the path, so Folder keeps
            // its folder and just gains attributes. An unspecified pin state with in-sync set is
            // expected to show the Cloud overlay.
            Placeholder(At("drive", "Folder"), pinState: 0, inSyncState: 1);
            WriteValue(At("drive"), "plain.txt", "no placeholder attributes");
        }

        public string Home { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velrorix-tests-" + Guid.NewGuid().ToString("N"));

        public string At(params string[] parts)
        {
            return System.IO.Path.Combine([Home, .. parts]);
        }

        public string SyncingFallbackIcon => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelrorixDriveShell", "overlay-icons", "syncing.ico");

        public void Dispose()
        {
            System.IO.Directory.Delete(Home, recursive: true);
        }

        private static void WriteValue(string folder, string name, string text)
        {
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, name), text);
        }

        private static void Placeholder(string path, int pinState, int inSyncState)
        {
            if (!System.IO.Directory.Exists(path))
            {
                WriteValue(System.IO.Path.GetDirectoryName(path)!, System.IO.Path.GetFileName(path), "content");
            }

            SetAttribute(path, "user.cf.pinstate", pinState);
            SetAttribute(path, "user.cf.insyncstate", inSyncState);
        }

        private static void SetAttribute(string path, string name, int value)
        {
            byte[] text = Encoding.ASCII.GetBytes(value.ToString());
            // setxattr returns 0 on success, so the fixture stops here on a file system that
            // rejects user attributes.
            Assert.Equal(0, setxattr(path, name, text, text.Length, 0));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int setxattr(string path, string name, byte[] value, nint size, int flags);
    }

    public class ShellOverlayHandlersTests : IClassFixture<FakeHomeFixture>
    {
        /// <summary>
        /// The HRESULT E_FAIL as a signed int, which GetOverlayInfo is expected to return on
        /// failure.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);

        private static readonly (string Name, IShellIconOverlayIdentifier Handler)[] Handlers =
        [
            ("Syncing", new SyncingOverlayHandler()),
            ("Check", new CheckOverlayHandler()),
            ("Cloud", new CloudOverlayHandler())
        ];

        private readonly FakeHomeFixture home;

        public ShellOverlayHandlersTests(FakeHomeFixture home)
        {
            this.home = home;
        }

        [Theory]
        [InlineData("drive/syncing.txt", "Syncing")]
        [InlineData("drive/check.txt", "Check")]
        [InlineData("drive/cloud.txt", "Cloud")]
        [InlineData("drive/Folder", "Cloud")]
        public void OnlyTheOverlayOfThePlaceholderStateClaimsIt(string relativePath, string expected)
        {
            Assert.Equal(expected, ClaimedBy(home.At(relativePath)));
        }

        [Theory]
        [InlineData("guid-root")]
        [InlineData("marker-root")]
        public void SyncRootIsKnownByProviderIdOrVelrorixMarker(string root)
        {
            Assert.Equal("Syncing", ClaimedBy(home.At(root, "syncing.txt")));
        }

        /// <summary>
        /// plain.txt exists without placeholder attributes and missing.txt does not exist at all.
        /// Both lie inside a Velrorix root, yet neither is expected to be claimed.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("outside/syncing.txt")]
        [InlineData("drive/plain.txt")]
        [InlineData("drive/missing.txt")]
        [InlineData("other/syncing.txt")]
        public void NoOverlayClaimsPathsOutsideVelrorixPlaceholders(string relativePath)
        {
            // Null test data stands for an empty path.
            string path = relativePath is null ? string.Empty : home.At(relativePath);
            Assert.Equal("none", ClaimedBy(path));
        }

        [Fact]
        public void IconComesFromSettingsWithVariablesExpandedOrFromTheFallbackFolder()
        {
            // The setting %VELRORIX_ICONS%/cloud.ico expands to <Home>/icons/cloud.ico, which
            // exists.
            Assert.Equal((0, home.At("icons", "cloud.ico")), IconOf(new CloudOverlayHandler(), 260));
            Assert.Equal((0, home.SyncingFallbackIcon), IconOf(new SyncingOverlayHandler(), 260));
        }

        [Fact]
        public void IconFailsWhenItsFileIsMissingOrItsPathDoesNotFit()
        {
            string cloudIcon = home.At("icons", "cloud.ico");
            Assert.Equal(E_FAIL, IconOf(new CheckOverlayHandler(), 260).Result);
            // A buffer of exactly cloudIcon.Length characters is expected to be too small, while
            // 260 succeeds above.
            Assert.Equal(E_FAIL, IconOf(new CloudOverlayHandler(), cloudIcon.Length).Result);
        }

        private static string ClaimedBy(string path)
        {
            // A handler claims a path when IsMemberOf returns 0, which is S_OK.
            string[] names = Handlers.Where(entry => entry.Handler.IsMemberOf(path, 0) == 0).Select(entry => entry.Name).ToArray();
            return names.Length == 0 ? "none" : string.Join(", ", names);
        }

        private static (int Result, string IconFile) IconOf(IShellIconOverlayIdentifier handler, int cchMax)
        {
            var iconFile = new StringBuilder(cchMax);
            int result = handler.GetOverlayInfo(iconFile, cchMax, out _, out _);
            return (result, iconFile.ToString());
        }
    }
}
