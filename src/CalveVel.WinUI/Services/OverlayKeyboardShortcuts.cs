using System.Diagnostics;
using System.Runtime.InteropServices;
using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

/// <summary>
/// Atalhos globais via low-level keyboard hook (WH_KEYBOARD_LL).
/// </summary>
public sealed class OverlayKeyboardShortcuts : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeydown = 0x0100;
    private const int WmKeyup = 0x0101;
    private const int WmSyskeydown = 0x0104;
    private const int WmSyskeyup = 0x0105;
    private const int LlkhfUp = 0x80;

    private readonly UiDispatcher _dispatcher;
    private readonly LowLevelKeyboardProc _proc;
    private nint _hook;
    private bool _disposed;
    private readonly OverlayShortcutRouter _router = new();
    private HotkeySettings _settings = HotkeySettings.CreateDefaults();

    public OverlayKeyboardShortcuts(UiDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _proc = OnLowLevelKeyboard;
    }

    public event Action? ToggleVisibility;
    public event Action? OpenSettings;
    public event Action? QuitApplication;
    public event Action? OpenTyping;
    public event Action? SendMessage;
    public event Action? CaptureScreenshot;
    public event Action? DeleteScreenshot;
    public event Action? ToggleAudio;
    public event Action? ToggleTranscript;
    public event Action? CloseTranscript;
    public Func<bool>? CanSendAudio { get; set; }
    public Func<bool>? IsTranscriptVisible { get; set; }
    public event Action<int, int>? MoveWindow;
    public event Action<int>? ScrollMessages;
    public event Action<TypingKeystroke>? TypingKeystroke;
    public Func<bool>? IsTypingActive { get; set; }
    /// <summary>-1 up, +1 down, 0 none (pure routing).</summary>
    public int ScrollingDirection() => OverlayShortcutRouter.ScrollingDirection(
        _settings, IsKeyDownCombined);

    public (int DeltaX, int DeltaY) MovementDirection() =>
        OverlayShortcutRouter.MovementDirection(_settings, IsKeyDownCombined);

    public void UpdateSettings(HotkeySettings settings)
    {
        _settings = settings ?? HotkeySettings.CreateDefaults();
        var f = _settings.Focus;
        DebugLog.Write("Hook", $"settings focus VK=0x{f.VirtualKey:X2} char={f.CharacterKey ?? "-"} mods Ctrl={_settings.Modifiers.Control} Alt={_settings.Modifiers.Alt} Shift={_settings.Modifiers.Shift}");
    }

    public void Install()
    {
        if (_hook != 0)
        {
            DebugLog.Write("Hook", "Install skipped (already active)");
            return;
        }
        using var process = Process.GetCurrentProcess();
        using var module = process.MainModule ?? throw new InvalidOperationException("Main process module unavailable.");
        _hook = NativeMethods.SetWindowsHookEx(WhKeyboardLl, _proc, NativeMethods.GetModuleHandle(module.ModuleName), 0);
        if (_hook == 0)
        {
            DebugLog.Write("Hook", $"Install FAILED Win32={Marshal.GetLastWin32Error()}");
            return;
        }
        _router.SyncKeysFromState(IsKeyDownCombined);
        DebugLog.Write("Hook", "Install OK");
    }

    public void ResetRouterState()
    {
        _router.Reset();
        _router.SyncKeysFromState(IsKeyDownCombined);
        DebugLog.Write("Hook", "router state reset");
    }

    private nint OnLowLevelKeyboard(int nCode, nint wParam, nint lParam)
    {
        // For layout/UI tests the computer owns the mouse, not hardware keyboard input.
        // Do not let physical key state feed controlled mouse/hook decisions.
        if (TestRuntimeOptions.IsActive && !TestRuntimeOptions.AllowPhysicalKeyboard)
            return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
        if (nCode < 0)
            return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

        bool isDown = wParam is WmKeydown or WmSyskeydown;
        bool isUp = wParam is WmKeyup or WmSyskeyup;
        if (!isDown && !isUp)
            return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

        var kb = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
        int vk = kb.vkCode;
        bool isUpMessage = (kb.flags & LlkhfUp) != 0;
        _router.UpdateKey(vk, isUpMessage);

        if (isUpMessage || !isDown)
            return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);

        if (ProcessKeyDown(vk, kb.scanCode))
            return 1;

        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private bool ProcessKeyDown(int vk, int scanCode)
    {
        // Esc fecha transcription/chat quando visível (antes de typing mode).
        if (vk == (int)VirtualKeyCode.Escape && IsTranscriptVisible?.Invoke() == true)
        {
            _dispatcher.BeginInvoke(() => CloseTranscript?.Invoke());
            return true;
        }

        bool typing = IsTypingActive?.Invoke() == true;
        ShortcutDispatch dispatch = _router.DispatchKeyDown(vk, _settings, typing, IsKeyDownCombined, CanSendAudio?.Invoke() == true);

        switch (dispatch.Kind)
        {
            case ShortcutDispatchKind.Suppress:
                return true;
            case ShortcutDispatchKind.PassThrough:
                return false;
            case ShortcutDispatchKind.ToggleTranscript:
                _dispatcher.BeginInvoke(() => ToggleTranscript?.Invoke());
                return true;
            case ShortcutDispatchKind.ToggleAudio:
                _dispatcher.BeginInvoke(() => ToggleAudio?.Invoke());
                return true;
            case ShortcutDispatchKind.OpenTyping:
                DebugLog.Write("Hook", $"focus vk=0x{vk:X2}");
                _dispatcher.Invoke(() => OpenTyping?.Invoke());
                return true;
            case ShortcutDispatchKind.ToggleVisibility:
                DebugLog.Write("Hook", $"atalho tratado vk=0x{vk:X2} toggle");
                _dispatcher.BeginInvoke(() => ToggleVisibility?.Invoke());
                return true;
            case ShortcutDispatchKind.OpenSettings:
                DebugLog.Write("Hook", $"atalho tratado vk=0x{vk:X2} settings");
                _dispatcher.Invoke(() => OpenSettings?.Invoke());
                return true;
            case ShortcutDispatchKind.QuitApplication:
                DebugLog.Write("Hook", $"atalho tratado vk=0x{vk:X2} quit");
                _dispatcher.Invoke(() => QuitApplication?.Invoke());
                return true;
            case ShortcutDispatchKind.SendMessage:
                DebugLog.Write("Hook", $"atalho tratado vk=0x{vk:X2} send");
                _dispatcher.BeginInvoke(() => SendMessage?.Invoke());
                return true;
            case ShortcutDispatchKind.CaptureScreenshot:
                DebugLog.Write("Hook", $"atalho tratado vk=0x{vk:X2} screenshot");
                _dispatcher.BeginInvoke(() => CaptureScreenshot?.Invoke());
                return true;
            case ShortcutDispatchKind.DeleteScreenshot:
                DebugLog.Write("Hook", $"atalho tratado vk=0x{vk:X2} delete-screenshot");
                _dispatcher.BeginInvoke(() => DeleteScreenshot?.Invoke());
                return true;
            case ShortcutDispatchKind.MoveWindow:
                DebugLog.Write("Hook", $"atalho tratado vk=0x{vk:X2} move {dispatch.MoveDx},{dispatch.MoveDy}");
                _dispatcher.BeginInvoke(() => MoveWindow?.Invoke(dispatch.MoveDx, dispatch.MoveDy));
                return true;
            case ShortcutDispatchKind.ScrollMessages:
                DebugLog.Write("Hook", $"atalho tratado vk=0x{vk:X2} scroll {dispatch.ScrollDelta}");
                _dispatcher.BeginInvoke(() => ScrollMessages?.Invoke(dispatch.ScrollDelta));
                return true;
            default:
                // No modo de digitação, encaminhamos cada tecla que o hook vê.
                if (typing)
                {
                    TypingKeystroke stroke = TypingKeystrokeParser.Parse(vk, scanCode, IsKeyDownCombined);
                    if (stroke.Kind != TypingKeystrokeKind.None)
                    {
                        DebugLog.Write("Typing", $"hook key vk=0x{vk:X2} -> {stroke.Kind} '{stroke.InsertText}'");
                        if (RequiresSynchronousTypingDispatch(stroke.Kind))
                            _dispatcher.Invoke(() => TypingKeystroke?.Invoke(stroke));
                        else
                            _dispatcher.BeginInvoke(() => TypingKeystroke?.Invoke(stroke));
                        return true; // eat it so the native WndProc doesn't also push it
                    }
                }
                return false;
        }
    }

    private static bool RequiresSynchronousTypingDispatch(TypingKeystrokeKind kind) => kind switch
    {
        TypingKeystrokeKind.CompleteSuggestion
            or TypingKeystrokeKind.Backspace
            or TypingKeystrokeKind.Send
            or TypingKeystrokeKind.ExitTyping
            or TypingKeystrokeKind.MoveCaretLeft
            or TypingKeystrokeKind.MoveCaretRight
            or TypingKeystrokeKind.MoveCaretUp
            or TypingKeystrokeKind.MoveCaretDown
            or TypingKeystrokeKind.MoveCaretWordLeft
            or TypingKeystrokeKind.MoveCaretWordRight
            or TypingKeystrokeKind.MoveCaretHome
            or TypingKeystrokeKind.MoveCaretEnd => true,
        _ => false
    };

    private bool IsKeyDownCombined(int vk)
    {
        short state = NativeMethods.GetAsyncKeyState(vk);
        return (state & 0x8000) != 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _router.Reset();
        if (_hook != 0)
        {
            NativeMethods.UnhookWindowsHookEx(_hook);
            _hook = 0;
            DebugLog.Write("Hook", "Unhook OK");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public int vkCode;
        public int scanCode;
        public int flags;
        public int time;
        public nint dwExtraInfo;
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    private static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool UnhookWindowsHookEx(nint hhk);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern nint GetModuleHandle(string lpModuleName);

        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, uint uMapType);
    }
}
