using System.Windows;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace RemoteDesktop.Host.App;

/// <summary>
/// Program host: jendela utama dan ikon tray. Menutup atau meminimalkan jendela hanya
/// menyembunyikannya; program berakhir lewat menu tray "Keluar".
/// </summary>
public partial class App : Application
{
    private MainWindow? _window;
    private Forms.NotifyIcon? _tray;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        _window = new MainWindow();
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Buka", null, (_, _) => ShowWindow());
        menu.Items.Add("Pengaturan…", null, (_, _) => _window.OpenSettings());
        menu.Items.Add("Keluar", null, (_, _) => Quit());
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Host Remote Desktop",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => ShowWindow();
        _window.Show();
    }

    internal void SetTrayStatus(string headline)
    {
        if (_tray is not null)
            _tray.Text = headline;
    }

    private void ShowWindow()
    {
        _window!.Show();
        _window.Activate();
    }

    private void Quit()
    {
        _window!.ShutdownRuntime();
        _tray!.Visible = false;
        _tray.Dispose();
        Shutdown();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _window?.ReportUnhandled(e.Exception);
        e.Handled = true;
    }
}
