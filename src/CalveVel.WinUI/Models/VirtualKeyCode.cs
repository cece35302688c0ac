namespace CalveVel.WinUI.Models;

/// <summary>Win32 virtual-key codes used by the overlay shortcuts and typing mode.</summary>
public enum VirtualKeyCode
{
    Backspace = 0x08,
    Tab = 0x09,
    Enter = 0x0D,
    Shift = 0x10,
    Control = 0x11,
    Menu = 0x12,
    CapsLock = 0x14,
    Escape = 0x1B,
    End = 0x23,
    Home = 0x24,
    Left = 0x25,
    Up = 0x26,
    Right = 0x27,
    Down = 0x28,
    A = 0x41,
    B = 0x42,
    D = 0x44,
    I = 0x49,
    Q = 0x51,
    S = 0x53,
    T = 0x54,
    LeftShift = 0xA0,
    RightShift = 0xA1,
    LeftControl = 0xA2,
    RightControl = 0xA3,
    LeftMenu = 0xA4,
    RightMenu = 0xA5,
    Semicolon = 0xBA,
    Comma = 0xBC,
    Period = 0xBE,
    Backtick = 0xC0,
    BracketLeft = 0xDB,
    BracketRight = 0xDD
}
