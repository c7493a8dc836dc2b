using Microsoft.Win32;

namespace RemoteDesktop.Host.App;

/// <summary>Menjalankan host saat Windows dimulai, lewat kunci Run milik pengguna (atau kunci lain yang disebut).</summary>
internal sealed class Autostart(string? runKeyPath = null)
{
    private const string ValueName = "RemoteDesktopHost";
    private readonly string _keyPath = runKeyPath ?? @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
        return key?.GetValue(ValueName) is string;
    }

    public void Enable(string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
        key.SetValue(ValueName, $"\"{exePath}\"");
    }

    public void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
