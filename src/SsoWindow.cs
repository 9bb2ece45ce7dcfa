/*
 * Runs the CRM pairing dialog. The user types or pastes an eight-digit code, and OnConnect checks
 * its format locally before awaiting CrmSession.PairAsync with the machine name and the previous
 * account. On success it stores the returned account in PairedAccount and closes with DialogResult
 * true. The _pairing token source is the shared busy state: it is non-null only while a request
 * runs, it blocks a second click, and it is cancelled when the window closes. Errors are logged
 * and shown in ErrorText, and an outdated-version error also invokes the caller's callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Softphone;

/// <summary>
/// CRM eşleştirme penceresi. Kullanıcı CRM'deki 8 haneli kodu girer; pencere
/// hesabı alıp kapanır. Server/User/Password bu pencerede görünmez —
/// hesap yalnızca pencerenin sonucuyla (<see cref="PairedAccount"/>) döner.
///
/// İstek sürerken buton kilitlenir, istek arka planda yapılır, başarılı yanıt sonrası pencere kapanır.
/// </summary>
public partial class SsoWindow : Window
{
    /// <summary>
    /// Session that performs the pairing request in OnConnect.
    /// </summary>
    private readonly CrmSession _session;
    /// <summary>
    /// Passed unchanged to PairAsync and may be null.
    /// </summary>
    private readonly Account? _previous;
    /// <summary>
    /// Invoked only when the result carries CrmError.Outdated, after the message is shown.
    /// </summary>
    private readonly Action? _onOutdated;
    /// <summary>
    /// Created just before the request and disposed and cleared in OnConnect's finally block, so a
    /// later click can start a new attempt.
    /// </summary>
    private CancellationTokenSource? _pairing;

    /// <summary>Eşleştirme başarılıysa CRM'den gelen hesap.</summary>
    public Account? PairedAccount { get; private set; }

    /// <param name="onOutdated">
    /// CRM "sürüm geçersiz" dediğinde çağrılır.
    /// </param>
    public SsoWindow(CrmSession session, Account? previous, Action? onOutdated = null)
    {
        InitializeComponent();
        Theme.Apply(this);
        _session = session;
        _previous = previous;
        _onOutdated = onOutdated;
        // Focus waits for Loaded so the code box is focused once the window is on screen.
        Loaded += (_, _) => CodeBox.Focus();
        // Pencere kapanınca bekleyen istek de iptal edilir.
        Closing += (_, _) => _pairing?.Cancel();
    }

    /// <summary>Kod alanı: yalnızca rakam, boşluk ve tire (iki biçimi de kabul).</summary>
    private void OnCodeInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(c => char.IsAsciiDigit(c) || c == ' ' || c == '-');

    /// <summary>Yapıştırmada metnin yalnız rakamları alınır, sekiz hane üstüne geçemez.</summary>
    private void OnCodePaste(object sender, DataObjectPastingEventArgs e)
    {
        // If the clipboard holds no Unicode text, the paste is left to the default handling.
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string raw) return;
        // Keeps digits only and at most eight of them, so "12-34 56 78 9" becomes "12345678".
        string digits = new string(raw.Where(char.IsAsciiDigit).Take(8).ToArray());
        // The default insert is cancelled and the whole box is replaced, not inserted at the
        // caret.
        e.CancelCommand();
        // Exactly eight digits are shown as "1234 5678", while fewer, such as "123", stay
        // unspaced.
        CodeBox.Text = digits.Length == 8 ? digits[..4] + " " + digits[4..] : digits;
        CodeBox.CaretIndex = CodeBox.Text.Length;
    }

    /// <summary>
    /// Any edit, including the text set by a paste, clears the previous error.
    /// </summary>
    private void OnCodeChanged(object sender, TextChangedEventArgs e) => ErrorText.Text = "";

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        // A click while a request is pending does nothing.
        if (_pairing is not null) return;
        // Only the format is checked here; the raw box text, spaces and dashes included, is what
        // PairAsync receives.
        if (CrmEndpoint.NormalizeCode(CodeBox.Text) is null)
        {
            ErrorText.Text = CrmMessages.For(CrmError.CodeFormat, null);
            CodeBox.Focus();
            return;
        }

        // Controls are locked before the token exists, so no second attempt can begin in between.
        SetBusy(true);
        _pairing = new CancellationTokenSource();

        CrmPairResult result;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the code after the await needs
            // because it touches controls and DialogResult.
            result = await _session.PairAsync(
                CodeBox.Text, DeviceName(), _previous, _pairing.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes an empty result with CrmError.None, so neither success nor an
            // error message follows.
            result = new CrmPairResult(null, CrmError.None, null);
        }
        finally
        {
            // Runs whatever the outcome, so _pairing is null again before the result is handled.
            _pairing.Dispose();
            _pairing = null;
        }

        // If the window closed during the await, nothing more touches its controls or
        // DialogResult.
        if (!IsLoaded) return; // cancel ile kapandı; sonucu umursamıyoruz
        SetBusy(false);

        if (result.Account is { } account)
        {
            Log.Write("CRM eşleştirmesi başarılı");
            PairedAccount = account;
            // On a window shown with ShowDialog, setting DialogResult closes it and returns true
            // to the caller.
            DialogResult = true;
            return;
        }

        // A result with no account and CrmError.None, as cancellation produces, shows no message.
        if (result.Error != CrmError.None)
        {
            Log.Write($"CRM eşleştirmesi başarısız: {result.Error}");

            ErrorText.Text = CrmMessages.For(result.Error, result.RetryAfter, result.MinVersion);

            if (result.Error == CrmError.Outdated) _onOutdated?.Invoke();
        }

        // Focus plus select-all lets the user type a new code over the old one at once.
        CodeBox.Focus();
        CodeBox.SelectAll();
    }

    private void SetBusy(bool busy)
    {
        // The cancel button stays enabled, so the window can still be closed, which cancels the
        // pending request.
        CodeBox.IsEnabled = ConnectButton.IsEnabled = !busy;
        BusyPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // A new request clears the old error; on busy=false the message set afterwards by
        // OnConnect stays.
        if (busy) ErrorText.Text = "";
    }

    /// <summary>CRM'e bildirilen cihaz adı.</summary>
    private static string DeviceName() => $"{Environment.MachineName} · Windows";
}
