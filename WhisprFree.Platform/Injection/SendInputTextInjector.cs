using System.Runtime.InteropServices;
using WhisprFree.Core.Injection;
using WhisprFree.Platform.Diagnostics;
using static WhisprFree.Platform.Interop.Win32;

namespace WhisprFree.Platform.Injection;

/// <summary>
/// Types dictation into the focused control as Unicode keystrokes (Windows only), so it works in
/// any app without touching the clipboard. When nothing has keyboard focus, or Windows refuses the
/// input, the text goes to the clipboard instead and the caller is told it was not typed.
/// </summary>
public sealed class SendInputTextInjector : ITextInjector
{
    public Task<bool> InjectAsync(string text, CancellationToken cancellationToken = default)
    {
        var window = GetForegroundWindow();
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        var focused = window != nint.Zero
            && GetGUIThreadInfo(GetWindowThreadProcessId(window, out _), ref info)
            && info.hwndFocus != nint.Zero;

        if (focused && Type(text)) return Task.FromResult(true);

        DiagnosticLog.Write(focused ? "inject: SendInput was refused" : "inject: no focused control");
        SetClipboardText(text);
        return Task.FromResult(false);
    }

    /// <summary>
    /// One key-down/key-up pair per UTF-16 unit; a line break is sent as Enter, since a Unicode
    /// "\n" is ignored by most edit controls. False when Windows did not take every event (for
    /// example a target running elevated).
    /// </summary>
    private static bool Type(string text)
    {
        var inputs = new List<INPUT>();
        foreach (var c in text.ReplaceLineEndings("\n"))
        {
            var (vk, scan, flags) = c == '\n' ? (VK_RETURN, (ushort)0, 0u) : ((ushort)0, c, KEYEVENTF_UNICODE);
            inputs.Add(Key(vk, scan, flags));
            inputs.Add(Key(vk, scan, flags | KEYEVENTF_KEYUP));
        }
        var array = inputs.ToArray();
        return SendInput((uint)array.Length, array, Marshal.SizeOf<INPUT>()) == array.Length;
    }

    private static INPUT Key(ushort vk, ushort scan, uint flags) => new()
    {
        type = INPUT_KEYBOARD,
        u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } },
    };

    /// <summary>
    /// Puts the text on the clipboard as CF_UNICODETEXT. The clipboard is opened with a hidden
    /// message-only window as owner, because data set on a clipboard opened without an owner may
    /// be refused; another app holding the clipboard gets a few short retries.
    /// </summary>
    private static void SetClipboardText(string text)
    {
        var owner = CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, HWND_MESSAGE, nint.Zero, nint.Zero, nint.Zero);
        try
        {
            var opened = false;
            for (var attempt = 0; attempt < 3 && !(opened = OpenClipboard(owner)); attempt++) Thread.Sleep(40);
            if (!opened)
            {
                DiagnosticLog.Write("inject: clipboard busy, text not saved");
                return;
            }

            try
            {
                EmptyClipboard();
                var bytes = (text.Length + 1) * sizeof(char);
                var memory = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes);
                if (memory == nint.Zero) return;
                var target = GlobalLock(memory);
                Marshal.Copy(text.ToCharArray(), 0, target, text.Length);
                Marshal.WriteInt16(target, text.Length * sizeof(char), 0);
                GlobalUnlock(memory);
                // On success the clipboard owns the memory; otherwise it is still ours to free.
                if (SetClipboardData(CF_UNICODETEXT, memory) == nint.Zero) GlobalFree(memory);
            }
            finally
            {
                CloseClipboard();
            }
        }
        finally
        {
            if (owner != nint.Zero) DestroyWindow(owner);
        }
    }
}
