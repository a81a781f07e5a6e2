/*
 * Declares the native surface shared by the hook, injector, clipboard and foreground-window code:
 * named constants, structs that mirror native layouts, and user32/kernel32 imports. The structs
 * are marshalled by field position, so their field order and widths must match the native
 * definitions exactly. The calls are used in fixed sequences elsewhere: a hook set with
 * SetWindowsHookEx needs a GetMessage/TranslateMessage/DispatchMessage pump on the same thread,
 * which a posted WM_QUIT ends; the clipboard goes OpenClipboard, EmptyClipboard, GlobalAlloc,
 * GlobalLock, GlobalUnlock, SetClipboardData, then CloseClipboard.
 */
using System.Runtime.InteropServices;

namespace WhisprFree.Platform.Interop;

/// <summary>
/// The Win32 calls the platform layer makes (keyboard hook, input injection, clipboard, foreground
/// window), declared once. They only resolve on Windows; on other systems the classes that use
/// them build but are never called.
/// </summary>
internal static class Win32
{
    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    /// <summary>
    /// Typed uint to match PostThreadMessage's message parameter.
    /// </summary>
    public const uint WM_QUIT = 0x0012;

    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    /// <summary>
    /// With this flag SendInput reads wScan as a UTF-16 unit and ignores wVk, which is why the
    /// injector passes a zero virtual key for characters.
    /// </summary>
    public const uint KEYEVENTF_UNICODE = 0x0004;
    public const ushort VK_RETURN = 0x0D;

    public const uint CF_UNICODETEXT = 13;
    public const uint GMEM_MOVEABLE = 0x0002;
    /// <summary>
    /// Passed as the parent to CreateWindowEx, it makes a message-only window that is never shown,
    /// used as the clipboard owner.
    /// </summary>
    public static readonly nint HWND_MESSAGE = -3;

    /// <summary>
    /// A non-zero return without calling CallNextHookEx swallows the key for every other hook and
    /// app.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// ptX and ptY stand in for the native POINT, whose two ints have the same layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    /// <summary>
    /// type tells SendInput which union member to read; Marshal.SizeOf of this struct is passed as
    /// cbSize and must equal the native size or SendInput rejects the whole batch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    /// <summary>The mouse member is declared only so INPUT has the size SendInput expects.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        /// <summary>
        /// Both members sit at offset 0, so the union takes the larger one's size.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// cbSize must be set to this struct's marshalled size before GetGUIThreadInfo, or the call
    /// fails; the four caret ints stand in for a RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GUITHREADINFO
    {
        public int cbSize;
        public int flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public int caretLeft;
        public int caretTop;
        public int caretRight;
        public int caretBottom;
    }

    /// <summary>
    /// Returns zero on failure; SetLastError lets Marshal.GetLastWin32Error give the reason.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Returns -1 on error and 0 on WM_QUIT, so a pump testing for greater than zero stops on both.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern nint DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostThreadMessage(uint idThread, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    public static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO pgui);

    /// <summary>
    /// Returns how many events were inserted; fewer than nInputs means input was blocked.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(uint dwExStyle, string lpClassName, string? lpWindowName, uint dwStyle,
        int x, int y, int nWidth, int nHeight, nint hWndParent, nint hMenu, nint hInstance, nint lpParam);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll")]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// On success the system owns hMem and the caller must not free it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetClipboardData(uint uFormat, nint hMem);

    /// <summary>
    /// GMEM_MOVEABLE yields a handle, not an address; GlobalLock gives the writable pointer.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll")]
    public static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalFree(nint hMem);
}
