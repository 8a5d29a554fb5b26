/*
 * Reads the verbose flag once, when the class is first used. Any non-empty value except "0" turns
 * it on, and a failed read counts as off.
 */
using System;

namespace ByRhinoView.Export;

// Internal instrumentation, switched on by BYRHINOVIEW_VERBOSE.
internal static class Diagnostics
{
    private static readonly bool _verbose = Read();

    public static bool Verbose => _verbose;

    private static bool Read()
    {
        try
        {
            var raw = Environment.GetEnvironmentVariable("BYRHINOVIEW_VERBOSE");
            return !string.IsNullOrEmpty(raw) && raw != "0";
        }
        catch
        {
            return false;
        }
    }
}
