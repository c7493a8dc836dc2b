using System.Runtime.InteropServices;

namespace RemoteDesktop.Host.Core.Input;

/// <summary>Satu-satunya pemanggil user32 SendInput.</summary>
public sealed class Win32NativeInput : INativeInput
{
    private const uint InputMouse = 0, InputKeyboard = 1;

    public void SendMouse(int dx, int dy, int data, uint flags) =>
        Send(new INPUT { type = InputMouse, u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } } });

    public void SendKey(ushort virtualKey, uint flags) =>
        Send(new INPUT { type = InputKeyboard, u = new InputUnion { ki = new KEYBDINPUT { wVk = virtualKey, dwFlags = flags } } });

    private static void Send(INPUT input) => SendInput(1, [input], Marshal.SizeOf<INPUT>());

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy, mouseData;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);
}
