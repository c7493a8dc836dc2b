/*
 * Edits and saves the host configuration through a WPF dialog. The constructor fills the fields
 * from an existing config, or on first run from defaults read beside the executable. The save
 * handler checks the fields, password and admin key together and shows every error at once. It
 * then builds an updated record with `with` expressions, writes it to the default path, exposes it
 * through Result and closes. Result stays null unless a save completes, and an autostart failure
 * is reported without blocking the save.
 */
using System; using System.Linq; using System.Windows; using System.Windows.Interop; using Microsoft.Win32; using RemoteDesktop.Host.Core; using RemoteDesktop.Host.Core.Session;
namespace RemoteDesktop.Host.App;
public partial class SettingsWindow : Window
{
    /// <summary>
    /// A null _existing means first run: the old-password field is hidden, a new password is
    /// required, and a default config is created on save.
    /// </summary>
    private readonly HostConfig? _existing; private readonly bool _sessionActive;
    private readonly Autostart _autostart = new Autostart(null);
    public HostConfig? Result { get; private set; }
    public SettingsWindow(HostConfig? existing, bool sessionActive, bool recoveringUnreadableConfig)
    { InitializeComponent(); SourceInitialized += (_, _) => DarkTitleBar.TryApply(new WindowInteropHelper(this).Handle); _existing = existing; _sessionActive = sessionActive; var defaults = existing is null ? FirstRunDefaults.Load(AppContext.BaseDirectory) : new FirstRunDefaults(null, null, false);
        // The autostart box shows the actual autostart state rather than a stored setting.
        RelayBox.Text = existing?.RelayUrl ?? defaults.RelayUrl ?? "wss://contoh.id/ws/host"; FfmpegBox.Text = existing?.FfmpegPath ?? defaults.FfmpegPath ?? ""; FpsBox.Text=(existing?.Fps??30).ToString(); BitrateBox.Text=(existing?.BitrateKbps??6000).ToString(); AutostartBox.IsChecked=_autostart.IsEnabled(); LocalEnabledBox.IsChecked=existing?.LocalEnabled ?? defaults.LocalEnabled;
        // The sync runs after LocalEnabledBox is set so that the port and discoverable boxes start
        // in the matching enabled state.
        LocalPortBox.Text = (existing?.LocalPort ?? 7788).ToString(); DiscoverableBox.IsChecked = existing?.Discoverable ?? false; SyncLocalPortEnabled();
        if(existing is null) { OldPasswordLabel.Visibility=Visibility.Collapsed; OldPasswordBox.Visibility=Visibility.Collapsed; }
        // The revoke option appears only when an admin key verifier is stored.
        if(!string.IsNullOrEmpty(existing?.AdminVerifierBase64)) RevokeAdminKeyBox.Visibility=Visibility.Visible;
        if(recoveringUnreadableConfig) RecoveryNotice.Visibility=Visibility.Visible;
    }
    private void OnBrowseClicked(object s, RoutedEventArgs e){var d=new OpenFileDialog{Filter="ffmpeg.exe|ffmpeg.exe|Semua berkas|*.*"};if(d.ShowDialog()==true)FfmpegBox.Text=d.FileName;}
    private void OnCancelClicked(object s, RoutedEventArgs e) => Close();
    private void OnLocalEnabledChanged(object sender, RoutedEventArgs e) => SyncLocalPortEnabled();
    private void SyncLocalPortEnabled()
    {
        var enabled = LocalEnabledBox.IsChecked == true;
        LocalPortBox.IsEnabled = enabled;
        DiscoverableBox.IsEnabled = enabled;
    }
    private void OnSaveClicked(object s, RoutedEventArgs e)
    {
        // Advanced fields are sanitised together: either all are valid or nothing is saved, and every problem appears in one message.
        var errors=SettingsValidation.Validate(RelayBox.Text,FfmpegBox.Text,FpsBox.Text,BitrateBox.Text,LocalEnabledBox.IsChecked==true,LocalPortBox.Text).ToList();
        if(errors.Count>0)AdvancedExpander.IsExpanded=true;
        // On first run setPassword is always true, so a new password must be entered.
        var setPassword = NewPasswordBox.Password.Length>0 || ConfirmPasswordBox.Password.Length>0 || _existing is null;
        var changeAdminKey = AdminKeyBox.Password.Length>0 || ConfirmAdminKeyBox.Password.Length>0 || RevokeAdminKeyBox.IsChecked==true;
        // Trivially true on first run; otherwise the old password is checked against the stored
        // salt and verifier, and it is required for both password and admin-key changes.
        var oldPasswordOk=_existing is null || PasswordChange.Verify(OldPasswordBox.Password,_existing.SaltBase64,_existing.VerifierBase64);
        if((setPassword||changeAdminKey) && !oldPasswordOk)errors.Add("Password lama salah");
        PasswordCredential? updatedCredential=null;
        if(setPassword)
        {
            if(NewPasswordBox.Password.Length==0)errors.Add("Password baru belum diisi");
            else if(NewPasswordBox.Password!=ConfirmPasswordBox.Password)errors.Add("Password baru dan ulangannya tidak sama");
            else if(oldPasswordOk)updatedCredential=_existing is null?PasswordChange.DeriveWithNewSalt(NewPasswordBox.Password):PasswordChange.DeriveWithSalt(NewPasswordBox.Password,_existing.SaltBase64);
        }
        // The admin key is checked against the password that will be in effect after saving: the
        // new one if set, otherwise the old one.
        var effectivePassword=setPassword?NewPasswordBox.Password:OldPasswordBox.Password;
        errors.AddRange(SettingsValidation.ValidateAdminKey(AdminKeyBox.Password,ConfirmAdminKeyBox.Password,effectivePassword));
        if(errors.Count>0){ErrorText.Text=string.Join("\n",errors);return;}
        // Answering No leaves the dialog open with nothing saved.
        if(_sessionActive && MessageBox.Show("Ada viewer yang sedang terhubung. Menyimpan akan memutus sesinya. Lanjutkan?","Sesi aktif",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        string? autostartProblem = null;
        // On failure the checkbox is reset to the real state and the message waits until the
        // config is saved.
        try { if(AutostartBox.IsChecked==true)_autostart.Enable(Environment.ProcessPath!); else _autostart.Disable(); }
        catch(Exception exception) { AutostartBox.IsChecked=_autostart.IsEnabled(); autostartProblem="Tidak bisa mengubah autostart: "+exception.Message; }
        var config=_existing ?? HostConfig.CreateDefault(RelayBox.Text,NewPasswordBox.Password,FfmpegBox.Text);
        // CachedEncoder survives only if the ffmpeg path is unchanged. An unparsable port falls
        // back to the previous port or 7788, and Discoverable is false whenever local access is
        // off.
        var updated=config with { RelayUrl=RelayBox.Text,FfmpegPath=FfmpegBox.Text,Fps=int.Parse(FpsBox.Text),BitrateKbps=int.Parse(BitrateBox.Text),CachedEncoder=_existing?.FfmpegPath==FfmpegBox.Text?_existing?.CachedEncoder:null,LocalEnabled=LocalEnabledBox.IsChecked==true,LocalPort=int.TryParse(LocalPortBox.Text,out var port)?port:_existing?.LocalPort??7788,Discoverable=LocalEnabledBox.IsChecked==true&&DiscoverableBox.IsChecked==true };
        if(updatedCredential is not null)updated=updated with{SaltBase64=updatedCredential.SaltBase64,VerifierBase64=updatedCredential.VerifierBase64};
        if(RevokeAdminKeyBox.IsChecked==true)updated=updated with{AdminVerifierBase64=null};
        else if(AdminKeyBox.Password.Length>0)updated=updated with{AdminVerifierBase64=Convert.ToBase64String(Authenticator.DeriveVerifier(AdminKeyBox.Password,Convert.FromBase64String(updated.SaltBase64)))};
        // Result is set only after Save returns.
        updated.Save(HostConfig.DefaultPath);Result=updated;
        if(autostartProblem!=null)MessageBox.Show(autostartProblem+"\n\nPengaturan lainnya tetap tersimpan.","Autostart",MessageBoxButton.OK,MessageBoxImage.Warning);
        Close();
    }
}
