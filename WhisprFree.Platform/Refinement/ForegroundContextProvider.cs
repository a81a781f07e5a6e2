using System.ComponentModel;
using System.Diagnostics;
using WhisprFree.Core.Refinement;
using static WhisprFree.Platform.Interop.Win32;

namespace WhisprFree.Platform.Refinement;

/// <summary>
/// Names the application that owns the foreground window (Windows only), so the cleanup prompt
/// can match the destination: "Microsoft Outlook" rather than "OUTLOOK" where the executable
/// carries a file description.
/// </summary>
public sealed class ForegroundContextProvider : IForegroundContextProvider
{
    public RefinementContext? Capture()
    {
        var window = GetForegroundWindow();
        if (window == nint.Zero) return null;
        GetWindowThreadProcessId(window, out var processId);
        if (processId == 0) return null;

        try
        {
            using var process = Process.GetProcessById((int)processId);
            string? description = null;
            // An elevated process denies reading its modules; its name is still known.
            try { description = process.MainModule?.FileVersionInfo.FileDescription; }
            catch (Win32Exception) { }
            return new RefinementContext(string.IsNullOrWhiteSpace(description) ? process.ProcessName : description.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // The process exited between the two calls.
            return null;
        }
    }
}
