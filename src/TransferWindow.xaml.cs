/*
 * Runs the call-transfer dialog. The caller passes extensions and two contact callbacks, and the
 * dialog keeps a sorted extension list and a name-sorted contact list. Every search edit, chip
 * change and pad press goes through ApplyFilter, which rebuilds the visible rows, chip counts,
 * empty text and save button. The _ready flag silences handlers that fire while controls are built
 * or changed from code. Finish resolves the selection or typed text to one number and sets Number,
 * Mode and IsManual before setting DialogResult, so the owner reads them after the dialog returns
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Softphone;

/// <summary>
/// Transfer: a live-filtered directory over the PBX extensions plus the signed-in
/// user's contacts, with a manual-number pad for anything unlisted.
/// </summary>
public partial class TransferWindow : Window
{
    private enum Filter { All, Extensions, Contacts, Manual }

    /// <summary>
    /// Sorted once in the constructor, by digit count and then by raw Number text compared
    /// ordinally: 201, 12, 105 become 12, 105, 201.
    /// </summary>
    private readonly List<TransferTarget> _extensions;
    private List<TransferTarget> _contacts = [];
    /// <summary>
    /// Called on every LoadContacts, so a contact saved through _addContact shows up after the
    /// reload; _addContact returns null when nothing was saved.
    /// </summary>
    private readonly Func<IReadOnlyList<Contact>> _getContacts;
    private readonly Func<string, Contact?> _addContact;
    /// <summary>
    /// Defaults to All, which matches AllChip being checked in the XAML, so no initial assignment
    /// is needed.
    /// </summary>
    private Filter _filter;
    private bool _ready;  // suppresses events while the window is being built

    /// <summary>
    /// Number, Mode and IsManual are set only in Finish, just before DialogResult, so they mean
    /// something only after the dialog returns true.
    /// </summary>
    public string Number { get; private set; } = "";
    public TransferMode Mode { get; private set; }
    public bool IsManual { get; private set; }

    public TransferWindow(
        IReadOnlyList<TransferTarget> extensions,
        Func<IReadOnlyList<Contact>> getContacts,
        Func<string, Contact?> addContact)
    {
        InitializeComponent();
        Theme.Apply(this);
        _getContacts = getContacts;
        _addContact = addContact;

        // Reorder by shortness first, digits within each length.
        _extensions = extensions
            .OrderBy(x => Digits(x.Number).Length)
            .ThenBy(x => x.Number, StringComparer.Ordinal)
            .ToList();

        // Contacts load while _ready is still false, and the single ApplyFilter after it fills the
        // list, chips and empty text.
        LoadContacts();
        _ready = true;
        ApplyFilter();

        // Start in the search box, ready to type.
        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>
    /// Drops contacts whose number is blank or whitespace and marks each one online, so its row
    /// never shows an offline status; sorts by name ignoring case in the current culture.
    /// </summary>
    private void LoadContacts()
    {
        _contacts = _getContacts()
            .Where(c => c.Number.Trim().Length > 0)
            .Select(c => new TransferTarget(c.Name, c.Number, TransferKind.Contact, true))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Keeps only digit characters, for example "0 (212) 555-12" gives "021255512"; char.IsDigit
    /// also accepts non-ASCII decimal digits.
    /// </summary>
    private static string Digits(string text) => new(text.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Extensions come first, so when an extension and a contact share a number, FirstOrDefault in
    /// Finish picks the extension.
    /// </summary>
    private IEnumerable<TransferTarget> AllTargets => _extensions.Concat(_contacts);

    /// <summary>
    /// An empty query matches everything; otherwise the name must contain the whole query, or the
    /// target's digits must contain the query's digits, so "555" matches "0212 555 1234".
    /// </summary>
    private static bool MatchesSearch(TransferTarget target, string query, string digits)
    {
        return query.Length == 0
            || target.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || (digits.Length > 0 && Digits(target.Number).Contains(digits));
    }

    /// <summary>
    /// Compares whole digit strings, not containment: "0212 555" equals "0212555", but "555" does
    /// not; text with no digits never matches by this rule.
    /// </summary>
    private static bool SameNumber(TransferTarget target, string text)
    {
        var digits = Digits(text);
        return PhoneNumber.Same(target.Number, text)
            || (digits.Length > 0 && Digits(target.Number) == digits);
    }

    /// <summary>Re-filter the visible lists from the search text and chip selection.</summary>
    private void ApplyFilter()
    {
        // Makes the call during construction, and the ones OnSaveContact triggers while it changes
        // the chip and text, do nothing.
        if (!_ready) return;
        var query = SearchBox.Text.Trim();
        var digits = Digits(query);

        // Both lists are filtered whatever tab is shown, because every chip label carries its own
        // match count.
        var exts = _extensions.Where(x => MatchesSearch(x, query, digits)).ToList();
        var contacts = _contacts.Where(x => MatchesSearch(x, query, digits)).ToList();

        AllChip.Content = $"{Loc.T("Tümü")} {exts.Count + contacts.Count}";
        ExtensionChip.Content = $"{Loc.T("Dahililer")} {exts.Count}";
        ContactChip.Content = $"{Loc.T("Kişiler")} {contacts.Count}";
        ManualChip.Content = Loc.T("Manuel");

        // The manual tab lists no rows, and All lists extensions before contacts.
        var shown = _filter switch
        {
            Filter.Extensions => exts,
            Filter.Contacts => contacts,
            Filter.Manual => (IEnumerable<TransferTarget>)[],
            _ => exts.Concat(contacts),
        };
        var rows = shown.Select(t => new Row(t)).ToList();
        TargetList.ItemsSource = rows;

        // In the manual tab the list gives way to the pad.
        var manual = _filter == Filter.Manual;
        ListPanel.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
        PadPanel.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;

        // Uses the unfiltered lists, so a tab with no entries at all gets a different message from
        // one whose entries just don't match; EmptyText sits inside ListPanel and stays hidden in
        // the manual tab.
        var none = _filter switch
        {
            Filter.Extensions => _extensions.Count == 0,
            Filter.Contacts => _contacts.Count == 0,
            _ => _extensions.Count + _contacts.Count == 0,
        };
        EmptyText.Text = Loc.T(none ? "Aktarılacak kişi yok" : "Eşleşen kayıt yok");
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Offer to save the number being typed — any dialed number, not only a
        // company extension. digits >= 3, so name lookups can't trigger it.
        var saveable = digits.Length >= 3 && !AllTargets.Any(t => SameNumber(t, query));
        // Typing 5551234 shows the button with that text unless some target's digits equal
        // 5551234; a name-only query has no digits and never shows it.
        SaveContactButton.Visibility = saveable ? Visibility.Visible : Visibility.Collapsed;
        SaveContactNumber.Text = saveable ? query : "";
    }

    private void OnFilterChecked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // AllChip, or any other sender, maps to All.
        _filter = sender == ExtensionChip ? Filter.Extensions
            : sender == ContactChip ? Filter.Contacts
            : sender == ManualChip ? Filter.Manual
            : Filter.All;
        ErrorText.Text = "";
        ApplyFilter();
        // Focus is moved only once the window is loaded.
        if (IsLoaded) FocusSearchEnd();
    }

    private void FocusSearchEnd()
    {
        SearchBox.Focus();
        SearchBox.CaretIndex = SearchBox.Text.Length;
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        ErrorText.Text = "";
        ApplyFilter();
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // Only outside the manual tab, where the list is visible.
        if (e.Key == Key.Down && _filter != Filter.Manual && TargetList.Items.Count > 0)
        {
            // With no selection (-1) the first row is selected; an existing selection is kept.
            TargetList.SelectedIndex = Math.Max(TargetList.SelectedIndex, 0);
            // The null check skips focusing when no item container exists yet for that index.
            TargetList.ScrollIntoView(TargetList.SelectedItem);
            (TargetList.ItemContainerGenerator.ContainerFromIndex(TargetList.SelectedIndex) as UIElement)?.Focus();
            e.Handled = true;
        }
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        // Up on the first row, or with nothing selected, moves focus back to the search box with
        // the caret at the end.
        if (e.Key == Key.Up && TargetList.SelectedIndex <= 0)
        {
            FocusSearchEnd();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && TargetList.SelectedItem is Row)
        {
            Finish(TransferMode.Direct);
            e.Handled = true;
        }
    }

    private void OnListSelected(object sender, SelectionChangedEventArgs e) => ErrorText.Text = "";

    private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The click must land on an element whose DataContext is a Row, so a double-click
        // elsewhere in the list does not transfer.
        if (TargetList.SelectedItem is Row
            && e.OriginalSource is FrameworkElement { DataContext: Row })
            Finish(TransferMode.Direct);
    }

    // Calculator-style keys: insert at the search box caret. The box keeps focus,
    // so the keyboard and the pad stay one input.
    private void OnPadKey(object sender, RoutedEventArgs e)
    {
        // Each pad button's Content is its glyph string: a digit, * or #.
        var glyph = (string)((Button)sender).Content;
        var at = SearchBox.SelectionStart;
        // The glyph replaces any selection: with "1234", the caret at 2 and no selection, pressing
        // 5 gives "12534" with the caret at 3.
        // Setting Text raises OnSearchChanged, which refilters the list.
        SearchBox.Text = SearchBox.Text.Remove(at, SearchBox.SelectionLength).Insert(at, glyph);
        SearchBox.Focus();
        SearchBox.CaretIndex = at + glyph.Length;
    }

    private void OnPadBackspace(object sender, RoutedEventArgs e)
    {
        var text = SearchBox.Text;
        if (SearchBox.SelectionLength > 0)
        {
            var at = SearchBox.SelectionStart;
            SearchBox.Text = text.Remove(at, SearchBox.SelectionLength);
            SearchBox.CaretIndex = at;
        }
        else if (text.Length > 0)
        {
            // Without keyboard focus the last character goes: "1234" becomes "123".
            var at = SearchBox.IsKeyboardFocused ? SearchBox.CaretIndex : text.Length;
            if (at > 0)
            {
                SearchBox.Text = text.Remove(at - 1, 1);
                SearchBox.CaretIndex = at - 1;
            }
        }
        SearchBox.Focus();
    }

    private void OnSaveContact(object sender, RoutedEventArgs e)
    {
        var number = SearchBox.Text.Trim();
        var saved = _addContact(number);
        if (saved is null)
        {
            FocusSearchEnd();  // nothing was saved
            return;
        }

        // Reload and switch to the Kişiler tab, so the saved contact is what the
        // operator sees.
        LoadContacts();
        // With _ready false, the Checked and TextChanged handlers raised by the next two lines
        // return early, so _filter is set by hand and ApplyFilter runs once.
        _ready = false;
        ContactChip.IsChecked = true;
        // Uses the number as the store returned it, which filters the list down to the new
        // contact.
        SearchBox.Text = saved.Number;
        _ready = true;
        _filter = Filter.Contacts;
        ErrorText.Text = "";
        ApplyFilter();

        // The new card, selected and scrolled into view — confirmation enough on
        // its own.
        var row = TargetList.Items.OfType<Row>()
                      .FirstOrDefault(r => SameNumber(r.Target, saved.Number) && r.Target.Name == saved.Name)
                  ?? TargetList.Items.OfType<Row>().FirstOrDefault(r => SameNumber(r.Target, saved.Number));
        // The lookup prefers a row matching both number and name and falls back to number alone.
        if (row is not null)
        {
            TargetList.SelectedItem = row;
            TargetList.ScrollIntoView(row);
        }

        FocusSearchEnd();
    }

    private void OnDirect(object sender, RoutedEventArgs e) => Finish(TransferMode.Direct);

    private void OnConsult(object sender, RoutedEventArgs e) => Finish(TransferMode.Consult);

    private void Finish(TransferMode mode)
    {
        // Resolution order: the selected row, then empty text as an error, then text with no
        // digits as a name, then a known number, then a typed number.
        var text = SearchBox.Text.Trim();

        string number;
        var manual = false;
        // The selected card is the clearest signal — unless the manual pad is up,
        // where a leftover selection is no longer shown.
        if (_filter != Filter.Manual && TargetList.SelectedItem is Row row)
        {
            // In the manual tab the selection is ignored.
            number = row.Number;
        }
        else if (text.Length == 0)
        {
            ErrorText.Text = Loc.T("Bir kişi seçin veya numara yazın.");
            return;
        }
        else if (!text.Any(char.IsDigit))
        {
            // A name, maybe typed without selecting it — a unique match wins.
            var matches = _filter == Filter.Manual
                ? AllTargets.Where(t => MatchesSearch(t, text, "")).ToList()
                : TargetList.Items.OfType<Row>().Select(r => r.Target).ToList();
            // In the manual tab the text is matched by name against all targets; elsewhere the
            // already filtered rows of the current tab are used. One match wins, more asks for a
            // pick, none shows the empty-input message.
            if (matches.Count == 1)
                number = matches[0].Number;
            else
            {
                ErrorText.Text = Loc.T(matches.Count > 1 ? "Listeden bir kişi seçin." : "Bir kişi seçin veya numara yazın.");
                return;
            }
        }
        else if (AllTargets.FirstOrDefault(t => SameNumber(t, text)) is { } known)
        {
            // A known number resolves to the target's stored form, and IsManual stays false.
            number = known.Number;
        }
        else
        {
            // A number typed, not picked from the directory.
            number = new string(text.Where(c => char.IsDigit(c) || c is '#' or '*' or '+').ToArray());
            // Keeps digits, #, * and +: "+90 (212) 555 12 34" gives "+902125551234".
            manual = true;
        }

        Mode = mode;
        Number = number;
        IsManual = manual;
        // Setting DialogResult closes a window shown with ShowDialog, so the three properties must
        // be set before it.
        DialogResult = true;
    }

    private sealed class Row
    {
        public Row(TransferTarget target)
        {
            Target = target;
            KindText = Loc.T(target.Kind == TransferKind.Extension ? "Dahili" : "Kişi");
            // Contacts are always built online, so only an extension row can show the offline
            // status.
            Status = target.Online ? "" : Loc.T("çevrimdışı");
        }

        public TransferTarget Target { get; }
        /// <summary>
        /// A target without a name shows its number in the name line.
        /// </summary>
        public string Name => Target.Name.Length > 0 ? Target.Name : Target.Number;
        public string Number => Target.Number;
        public string KindText { get; }
        public string Status { get; }

        public Visibility StatusVisibility => Status.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
