using System;

namespace PlanetaryShapeWars.Desktop;

internal sealed class DesktopOptions
{
    public DesktopOptions(string[] args)
    {
        // Flags match whole arguments exactly, in any position and case-sensitively.
        TestMode = Array.IndexOf(args, "--test") >= 0;
        EnableDevTools = Array.IndexOf(args, "--devtools") >= 0;
    }

    public bool TestMode { get; }

    public bool EnableDevTools { get; }
}
