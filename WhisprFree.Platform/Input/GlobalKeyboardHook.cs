using System.ComponentModel;
using System.Runtime.InteropServices;
using WhisprFree.Core.Hotkey;
using static WhisprFree.Platform.Interop.Win32;

namespace WhisprFree.Platform.Input;

/// <summary>
/// System-wide Ctrl+Win detection through a low-level keyboard hook (Windows only). The hook runs
/// on a thread of its own that does nothing but pump messages, so key events are seen, and the
/// app's timestamps taken, without waiting on a busy UI thread; Windows drops a hook that answers
/// too slowly. The chord logic itself is the Core's <see cref="ChordRecognizer"/>.
/// </summary>
public sealed class GlobalKeyboardHook : IDisposable
{
    private readonly ChordRecognizer _recognizer;
    // Held in a field for the hook's whole life: the native side keeps only a function pointer,
    // so a collected delegate would crash the next key press.
    private readonly LowLevelKeyboardProc _proc;
    private Thread? _thread;
    private uint _threadId;
    private nint _hook;

    public GlobalKeyboardHook()
    {
        _recognizer = new ChordRecognizer(vk => (GetAsyncKeyState(vk) & 0x8000) != 0);
        _recognizer.ChordPressed += () => ChordPressed?.Invoke();
        _recognizer.ChordReleased += () => ChordReleased?.Invoke();
        _proc = HookProc;
    }

    /// <summary>Raised on the hook thread when Ctrl and Win become held together.</summary>
    public event Action? ChordPressed;

    /// <summary>Raised on the hook thread when the chord stops being held.</summary>
    public event Action? ChordReleased;

    /// <summary>
    /// Starts the hook thread and returns once the hook is set. Throws <see cref="Win32Exception"/>
    /// when Windows refuses the hook.
    /// </summary>
    public void Install()
    {
        if (_thread is not null) return;

        Win32Exception? failure = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
            if (_hook == nint.Zero) failure = new Win32Exception(Marshal.GetLastWin32Error());
            ready.Set();
            if (_hook == nint.Zero) return;

            // GetMessage returns 0 on the WM_QUIT that Dispose posts, ending the pump.
            while (GetMessage(out var msg, nint.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
            UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
        })
        {
            IsBackground = true,
            Name = "WhisprFree keyboard hook",
        };
        thread.Start();
        ready.Wait();
        if (failure is not null) throw failure;
        _thread = thread;
    }

    private nint HookProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var message = (int)wParam;
            var isDown = message is WM_KEYDOWN or WM_SYSKEYDOWN;
            if (isDown || message is WM_KEYUP or WM_SYSKEYUP)
            {
                // vkCode is the first field of KBDLLHOOKSTRUCT.
                var vk = Marshal.ReadInt32(lParam);
                // A non-zero result swallows the key, so the chord's Win press opens no Start menu.
                if (_recognizer.OnKey(vk, isDown)) return 1;
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>Ends the pump, which removes the hook on its own thread, and waits for it.</summary>
    public void Dispose()
    {
        if (_thread is null) return;
        PostThreadMessage(_threadId, WM_QUIT, nint.Zero, nint.Zero);
        _thread.Join();
        _thread = null;
    }
}
