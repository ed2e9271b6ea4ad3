/*
 * Decides, for Windows Explorer, which of three overlay icons to draw on an item inside a Velrorix
 * sync root. Three COM-visible handlers share one base implementing the shell's icon overlay
 * interface and differ only in overlay kind and priority. IsMemberOf normalizes the path, checks
 * it against sync roots read from the user's SyncRootManager registry key, reads the item's Cloud
 * Files pin and sync state, and tests that state against the handler's kind. GetOverlayInfo
 * returns an icon path from per-user registry settings or a fallback folder. Both registry readers
 * cache results for 15 seconds behind a lock.
 */
using Microsoft.Win32;
using Vanara.PInvoke;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using static Vanara.PInvoke.CldApi;

namespace Velrorix.ShellOverlay
{
    /// <summary>
    /// Selects both the placeholder-state test in Matches and the icon path that
    /// OverlayIconPathResolver returns.
    /// </summary>
    public enum OverlayKind
    {
        Cloud = 0,
        Syncing = 1,
        Check = 2
    }

    [SupportedOSPlatform("windows")]
    [ComVisible(true)]
    [Guid("3A4D4B6E-2D89-4F9B-99B4-3AB6A8F7D261")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class SyncingOverlayHandler : ShellOverlayHandlerBase
    {
        /// <summary>
        /// Highest of the three priorities; the shell treats lower numbers as more important when
        /// several overlays claim one item.
        /// </summary>
        protected override OverlayKind Kind => OverlayKind.Syncing;
        protected override int Priority => 0;
    }

    [SupportedOSPlatform("windows")]
    [ComVisible(true)]
    [Guid("76171C59-4F35-4E12-8E87-7AD1224FD2D5")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CheckOverlayHandler : ShellOverlayHandlerBase
    {
        /// <summary>
        /// Shown on items that are in sync and pinned, meaning they are kept available locally.
        /// </summary>
        protected override OverlayKind Kind => OverlayKind.Check;
        protected override int Priority => 1;
    }

    [SupportedOSPlatform("windows")]
    [ComVisible(true)]
    [Guid("B6CBAE57-B3C8-4DC7-9DA9-D50DE7F5F0A8")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CloudOverlayHandler : ShellOverlayHandlerBase
    {
        /// <summary>
        /// Shown on items that are in sync but not pinned; lowest priority of the three.
        /// </summary>
        protected override OverlayKind Kind => OverlayKind.Cloud;
        protected override int Priority => 2;
    }

    [SupportedOSPlatform("windows")]
    public abstract class ShellOverlayHandlerBase : IShellIconOverlayIdentifier
    {
        /// <summary>
        /// Shell return codes: S_OK from IsMemberOf means the overlay applies and S_FALSE means it
        /// does not; E_FAIL from GetOverlayInfo reports that no usable icon exists.
        /// </summary>
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int E_FAIL = unchecked((int)0x80004005);
        /// <summary>
        /// Together these tell the shell that both the icon file and the icon index written by
        /// GetOverlayInfo are valid.
        /// </summary>
        private const uint ISIOI_ICONFILE = 0x00000001;
        private const uint ISIOI_ICONINDEX = 0x00000002;

        protected abstract OverlayKind Kind { get; }
        protected abstract int Priority { get; }

        /// <summary>
        /// Each step that cannot decide returns S_FALSE rather than an error, so a bad path, a
        /// folder outside any Velrorix root, or an item that is not a placeholder simply gets no
        /// overlay.
        /// </summary>
        public int IsMemberOf(string pwszPath, uint dwAttrib)
        {
            if (string.IsNullOrWhiteSpace(pwszPath))
            {
                return S_FALSE;
            }

            string fullPath;
            try
            {
                // Invalid path syntax throws here; that is caught and treated as no match.
                fullPath = System.IO.Path.GetFullPath(pwszPath);
            }
            catch
            {
                return S_FALSE;
            }

            if (!VelrorixSyncRootRegistryCache.IsUnderVelrorixSyncRoot(fullPath))
            {
                return S_FALSE;
            }

            if (!TryReadPlaceholderState(fullPath, out PlaceholderState state))
            {
                return S_FALSE;
            }

            return Matches(state) ? S_OK : S_FALSE;
        }

        /// <summary>
        /// The icon path is copied into the caller's buffer with index 0, so each .ico file must
        /// hold the overlay as its first icon.
        /// </summary>
        public int GetOverlayInfo(StringBuilder pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags)
        {
            pIndex = 0;
            pdwFlags = ISIOI_ICONFILE | ISIOI_ICONINDEX;

            string? path = OverlayIconPathResolver.Resolve(Kind);
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                return E_FAIL;
            }

            // The buffer must also hold the terminating null, so a path exactly cchMax characters
            // long is rejected: with cchMax 260, only paths up to 259 characters fit.
            if (path.Length >= cchMax)
            {
                return E_FAIL;
            }

            pwszIconFile.Clear();
            pwszIconFile.Append(path);
            return S_OK;
        }

        public int GetPriority(out int pPriority)
        {
            pPriority = Priority;
            return S_OK;
        }

        /// <summary>
        /// The three tests are mutually exclusive: Syncing needs a state other than in sync, while
        /// Check and Cloud both need in sync and differ on pinned. A given item is therefore
        /// claimed by at most one of the three handlers.
        /// </summary>
        private bool Matches(in PlaceholderState state)
        {
            return Kind switch
            {
                OverlayKind.Syncing => state.InSyncState != CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC,
                OverlayKind.Check => state.InSyncState == CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC
                                     && state.PinState == CF_PIN_STATE.CF_PIN_STATE_PINNED,
                OverlayKind.Cloud => state.InSyncState == CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC
                                     && state.PinState != CF_PIN_STATE.CF_PIN_STATE_PINNED,
                _ => false
            };
        }

        /// <summary>
        /// Returns false instead of throwing whenever the item is missing, cannot be opened, or has
        /// no placeholder information.
        /// </summary>
        private static bool TryReadPlaceholderState(string fullPath, out PlaceholderState state)
        {
            state = default;

            // Checking existence first avoids opening a handle for paths that are already gone.
            if (!System.IO.File.Exists(fullPath) && !System.IO.Directory.Exists(fullPath))
            {
                return false;
            }

            // Backup semantics are needed to open a directory handle, and opening the reparse
            // point opens the placeholder itself rather than whatever the reparse point resolves
            // to.
            FileFlagsAndAttributes fileFlags =
                FileFlagsAndAttributes.FILE_FLAG_BACKUP_SEMANTICS
                | FileFlagsAndAttributes.FILE_FLAG_OPEN_REPARSE_POINT;

            // Sharing read, write and delete keeps this handle from blocking other processes that
            // are using or removing the item while the shell queries it.
            using var handle = Kernel32.CreateFile(
                fullPath,
                Kernel32.FileAccess.GENERIC_READ,
                System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete,
                null,
                System.IO.FileMode.Open,
                fileFlags,
                HFILE.NULL);

            if (handle.IsInvalid || handle.IsNull)
            {
                return false;
            }

            try
            {
                // Throws for files that are not Cloud Files placeholders; the catch turns that
                // into false, so ordinary files get no overlay.
                var basic = CldApi.CfGetPlaceholderInfo<CldApi.CF_PLACEHOLDER_BASIC_INFO>(handle);
                state = new PlaceholderState(basic.PinState, basic.InSyncState);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    internal static class OverlayIconPathResolver
    {
        /// <summary>
        /// Per-user key whose values may override each icon path; a value may contain environment
        /// variables such as %LOCALAPPDATA%.
        /// </summary>
        private const string SettingsRegistryPath = @"Software\VelrorixDrive\ShellOverlay";
        private const string CloudIconValueName = "cloudIconPath";
        private const string SyncingIconValueName = "syncingIconPath";
        private const string CheckIconValueName = "checkIconPath";

        private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(15);
        private static readonly object CacheGate = new();
        private static DateTimeOffset cacheExpiresAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Shared by all three handlers and guarded by CacheGate; rebuilt in full on each refresh
        /// so its entries always come from one registry read.
        /// </summary>
        private static readonly Dictionary<OverlayKind, string?> cachedPaths = [];

        internal static string? Resolve(OverlayKind kind)
        {
            EnsureCache();
            // Returns null when the kind has no entry or only whitespace; the caller turns that
            // into E_FAIL.
            if (!cachedPaths.TryGetValue(kind, out string? path) || string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return path;
        }

        private static void EnsureCache()
        {
            lock (CacheGate)
            {
                // Reuses the entries while the 15-second window is open and the dictionary is
                // populated; otherwise it clears and reloads all three.
                if (DateTimeOffset.UtcNow <= cacheExpiresAt && cachedPaths.Count > 0)
                {
                    return;
                }

                cachedPaths.Clear();

                using RegistryKey? settingsKey = Registry.CurrentUser.OpenSubKey(SettingsRegistryPath, writable: false);
                cachedPaths[OverlayKind.Cloud] = ReadPath(settingsKey, CloudIconValueName) ?? BuildFallbackIconPath("cloud.ico");
                cachedPaths[OverlayKind.Syncing] = ReadPath(settingsKey, SyncingIconValueName) ?? BuildFallbackIconPath("syncing.ico");
                cachedPaths[OverlayKind.Check] = ReadPath(settingsKey, CheckIconValueName) ?? BuildFallbackIconPath("check.ico");
                cacheExpiresAt = DateTimeOffset.UtcNow.Add(CacheDuration);
            }
        }

        /// <summary>
        /// Values that are not strings, such as DWORDs, are ignored by the cast, and blank results
        /// become null so the caller uses the fallback path.
        /// </summary>
        private static string? ReadPath(RegistryKey? settingsKey, string valueName)
        {
            string? raw = settingsKey?.GetValue(valueName) as string;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            string expanded = Environment.ExpandEnvironmentVariables(raw.Trim());
            return string.IsNullOrWhiteSpace(expanded) ? null : expanded;
        }

        /// <summary>
        /// Builds LocalApplicationData\VelrorixDriveShell\overlay-icons\&lt;fileName&gt;; whether
        /// the file exists is checked later in GetOverlayInfo.
        /// </summary>
        private static string BuildFallbackIconPath(string fileName)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return System.IO.Path.Combine(localAppData, "VelrorixDriveShell", "overlay-icons", fileName);
        }
    }

    [SupportedOSPlatform("windows")]
    internal static class VelrorixSyncRootRegistryCache
    {
        private const string SyncRootManagerRegistryPath =
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

        /// <summary>
        /// Compared with each sync root's ProviderId value as one of several ways to spot a
        /// Velrorix root.
        /// </summary>
        private static readonly Guid VelrorixProviderId = Guid.Parse("1A6A2A35-2F07-4B6C-8F4E-7C4C7BE7A0B1");
        private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(15);
        private static readonly object CacheGate = new();
        private static DateTimeOffset cacheExpiresAt = DateTimeOffset.MinValue;
        /// <summary>
        /// Unlike the icon cache, an empty array is also cached for the full window, so a registry
        /// failure suppresses lookups for 15 seconds.
        /// </summary>
        private static string[] cachedRoots = [];

        internal static bool IsUnderVelrorixSyncRoot(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return false;
            }

            string normalized = NormalizePath(fullPath);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            string[] roots = GetRoots();
            // Without registered roots, a path segment named exactly Velrorix Drive decides
            // instead: C:\Users\x\Velrorix Drive\a.txt and C:\Users\x\Velrorix Drive match, while
            // C:\Velrorix Drive2\a.txt does not.
            if (roots.Length == 0)
            {
                return normalized.Contains($"{System.IO.Path.DirectorySeparatorChar}Velrorix Drive{System.IO.Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                       || normalized.EndsWith($"{System.IO.Path.DirectorySeparatorChar}Velrorix Drive", StringComparison.OrdinalIgnoreCase);
            }

            foreach (string root in roots)
            {
                if (IsPathUnderRoot(normalized, root))
                {
                    return true;
                }
            }

            return false;
        }

        private static string[] GetRoots()
        {
            lock (CacheGate)
            {
                if (DateTimeOffset.UtcNow <= cacheExpiresAt)
                {
                    return cachedRoots;
                }

                cachedRoots = LoadRoots();
                cacheExpiresAt = DateTimeOffset.UtcNow.Add(CacheDuration);
                return cachedRoots;
            }
        }

        /// <summary>
        /// Any exception while reading the registry yields an empty list, which sends
        /// IsUnderVelrorixSyncRoot to its folder-name check.
        /// </summary>
        private static string[] LoadRoots()
        {
            try
            {
                using RegistryKey? syncRootManagerKey = Registry.CurrentUser.OpenSubKey(SyncRootManagerRegistryPath, writable: false);
                if (syncRootManagerKey is null)
                {
                    return [];
                }

                // Case-insensitive set so two registrations of the same folder differing only in
                // letter case produce one root.
                var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string subKeyName in syncRootManagerKey.GetSubKeyNames())
                {
                    using RegistryKey? child = syncRootManagerKey.OpenSubKey(subKeyName, writable: false);
                    if (child is null)
                    {
                        continue;
                    }

                    string? path = child.GetValue("Path") as string;
                    // Roots pass through the same normalization as queried paths, so
                    // IsPathUnderRoot compares like with like.
                    string expandedPath = NormalizePath(Environment.ExpandEnvironmentVariables(path ?? string.Empty));
                    if (string.IsNullOrWhiteSpace(expandedPath))
                    {
                        continue;
                    }

                    if (!IsVelrorixSyncRootKey(subKeyName, child))
                    {
                        continue;
                    }

                    roots.Add(expandedPath);
                }

                return roots.Count == 0 ? [] : roots.ToArray();
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// Returns true on the first hit: a case-insensitive Velrorix substring in the subkey name,
        /// DisplayNameResource, IconResource or ProviderName, or else a ProviderId equal to
        /// VelrorixProviderId.
        /// </summary>
        private static bool IsVelrorixSyncRootKey(string subKeyName, RegistryKey syncRootKey)
        {
            if (ContainsVelrorixMarker(subKeyName))
            {
                return true;
            }

            if (ContainsVelrorixMarker(syncRootKey.GetValue("DisplayNameResource") as string))
            {
                return true;
            }

            if (ContainsVelrorixMarker(syncRootKey.GetValue("IconResource") as string))
            {
                return true;
            }

            if (ContainsVelrorixMarker(syncRootKey.GetValue("ProviderName") as string))
            {
                return true;
            }

            // ToString lets the GUID be read whether it is stored as a string or another value
            // type; unparseable values simply fail the match.
            string? providerIdRaw = syncRootKey.GetValue("ProviderId")?.ToString();
            if (Guid.TryParse(providerIdRaw, out Guid providerId) && providerId == VelrorixProviderId)
            {
                return true;
            }

            return false;
        }

        private static bool ContainsVelrorixMarker(string? value)
        {
            return !string.IsNullOrWhiteSpace(value)
                   && value.Contains("Velrorix", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires a separator right after the prefix so root C:\Sync matches C:\Sync\a but not
        /// C:\SyncOther. A drive root C:\ is trimmed to C:, and C:\x still matches because its
        /// character at index 2 is the separator.
        /// </summary>
        private static bool IsPathUnderRoot(string path, string root)
        {
            if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return path.Length > root.Length
                   && path[root.Length] == System.IO.Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Trailing separators are removed so C:\Sync\ and C:\Sync compare equal; invalid paths
        /// become an empty string, which callers treat as not under any root.
        /// </summary>
        private static string NormalizePath(string path)
        {
            try
            {
                return System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Copy of the two placeholder fields Matches needs, passed by readonly reference.
    /// </summary>
    internal readonly struct PlaceholderState
    {
        internal PlaceholderState(CF_PIN_STATE pinState, CF_IN_SYNC_STATE inSyncState)
        {
            PinState = pinState;
            InSyncState = inSyncState;
        }

        internal CF_PIN_STATE PinState { get; }
        internal CF_IN_SYNC_STATE InSyncState { get; }
    }

    /// <summary>
    /// COM contract the shell calls on each overlay handler; the Guid is the interface's shell
    /// identifier.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [ComVisible(true)]
    [Guid("0C6C4200-C589-11D0-999A-00C04FD655E1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellIconOverlayIdentifier
    {
        /// <summary>
        /// PreserveSig makes each method return its HRESULT as a plain int instead of .NET throwing
        /// on failure codes.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string pwszPath, uint dwAttrib);

        /// <summary>
        /// The caller allocates pwszIconFile with room for cchMax characters, and the
        /// implementation fills it in place.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetOverlayInfo(
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder pwszIconFile,
            int cchMax,
            out int pIndex,
            out uint pdwFlags);

        [PreserveSig]
        [return: MarshalAs(UnmanagedType.I4)]
        int GetPriority(out int pPriority);
    }
}
