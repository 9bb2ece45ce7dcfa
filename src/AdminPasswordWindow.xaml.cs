/*
 * Asks for the admin code before the PBX API and SMS settings open. Every wrong entry goes through
 * AdminLockout.RegisterFailure, and while the stored lock end lies ahead of the clock no entry is
 * checked at all. The program holds no admin code, so no entry opens the settings.
 */
using System.Windows;

namespace Softphone;

public partial class AdminPasswordWindow : Window
{
    private AdminPasswordWindow()
    {
        InitializeComponent();
        Theme.Apply(this);
        Title = Loc.T("Yönetici parolası");
        PromptText.Text = Loc.T("Bu ayarları açmak için yönetici parolasını girin.");
        OkButton.Content = Loc.T("Tamam");
        CancelButton.Content = Loc.T("İptal");
        ShowLock(AdminLockout.Load());
        Loaded += (_, _) => PasswordInput.Focus();
    }

    /// <summary>True only when the admin code was entered; false on cancel.</summary>
    public static bool Ask(Window owner) =>
        new AdminPasswordWindow { Owner = owner }.ShowDialog() == true;

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (ShowLock(AdminLockout.Load())) return;
        var state = AdminLockout.RegisterFailure(DateTime.UtcNow);
        PasswordInput.Clear();
        if (!ShowLock(state)) ErrorText.Text = Loc.T("Parola yanlış.");
    }

    /// <summary>Shows the seconds left and returns true while the lock is in force.</summary>
    private bool ShowLock(AdminLockout.State state)
    {
        var left = state.LockedUntilUtc - DateTime.UtcNow;
        if (left <= TimeSpan.Zero) return false;
        ErrorText.Text = Loc.F("Çok fazla yanlış deneme. {0} sn sonra yeniden deneyin.", (int)Math.Ceiling(left.TotalSeconds));
        return true;
    }
}
