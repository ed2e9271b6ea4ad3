// Stand-in for Windows' registry (Microsoft.Win32.Registry and RegistryKey), compiled into the overlay
// only off Windows. HKEY_CURRENT_USER is the folder .registry/HKEY_CURRENT_USER in the user's home folder;
// a key is a folder and a string value is a file named after the value, holding its text.
using System;
using System.Linq;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        internal static RegistryKey CurrentUser { get; } = new RegistryKey(null);
    }

    internal sealed class RegistryKey : IDisposable
    {
        private readonly string? folder;

        internal RegistryKey(string? folder)
        {
            this.folder = folder;
        }

        internal RegistryKey? OpenSubKey(string name, bool writable)
        {
            string parent = folder ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".registry", "HKEY_CURRENT_USER");
            string subKeyFolder = System.IO.Path.Combine(parent, name.Replace('\\', System.IO.Path.DirectorySeparatorChar));
            return System.IO.Directory.Exists(subKeyFolder) ? new RegistryKey(subKeyFolder) : null;
        }

        internal string[] GetSubKeyNames()
        {
            return new System.IO.DirectoryInfo(folder!).GetDirectories().Select(child => child.Name).ToArray();
        }

        /// <summary>
        /// Every value comes back as a string; Windows' GetValue returns DWORD values as int.
        /// </summary>
        internal object? GetValue(string name)
        {
            string valueFile = System.IO.Path.Combine(folder!, name);
            if (!System.IO.File.Exists(valueFile))
            {
                return null;
            }

            return System.IO.File.ReadAllText(valueFile).TrimEnd('\r', '\n');
        }

        public void Dispose()
        {
        }
    }
}
