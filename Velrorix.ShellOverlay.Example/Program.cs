using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Velrorix.ShellOverlay;

// Plays Explorer's part: creates the three overlay handlers, shows each one's priority and icon,
// then asks every handler whether it claims each path given on the command line.
var handlers = new List<(string Name, IShellIconOverlayIdentifier Handler)>
{
    ("Syncing", new SyncingOverlayHandler()),
    ("Check", new CheckOverlayHandler()),
    ("Cloud", new CloudOverlayHandler())
};

foreach ((string name, IShellIconOverlayIdentifier handler) in handlers)
{
    handler.GetPriority(out int priority);
    var iconFile = new StringBuilder(260);
    // Only a result of 0 fills iconFile; the capacity of 260 is passed as cchMax, so a path needs
    // at most 259 characters.
    int result = handler.GetOverlayInfo(iconFile, iconFile.Capacity, out _, out _);
    string icon = result == 0 ? iconFile.ToString() : $"failed 0x{result:X8}";
    Console.WriteLine($"{name}: priority {priority}, icon {icon}");
}

foreach (string path in args)
{
    // Returning 0 (S_OK) claims the path; 1 (S_FALSE) declines it.
    string[] claimedBy = handlers.Where(entry => entry.Handler.IsMemberOf(path, 0) == 0).Select(entry => entry.Name).ToArray();
    Console.WriteLine($"{path}: {(claimedBy.Length == 0 ? "none" : string.Join(", ", claimedBy))}");
}
