/*
 * Drives a form editor: a list of forms beside the selected form's title, description and
 * questions. On load the window fetches the profile, then the list. Selecting a form fetches it
 * into _current and copies its fields into _fields as FieldVM rows. Save, Publish and Duplicate
 * turn those rows back into FieldDto objects through CollectFields. Refresh then reselects the
 * form by id, which fires OnSelect and reloads the editor from the server.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Media;
using static FenvoTor.ApiClient;

namespace FenvoTor;

public partial class MainWindow : Window
{
    private readonly ApiClient _api = new();
    private readonly ObservableCollection<FieldVM> _fields = new();
    private FormDoc? _current;
    private MeInfo? _me;

    public MainWindow()
    {
        InitializeComponent();
        FieldsList.ItemsSource = _fields;
        Loaded += async (_, _) =>
        {
            await LoadMe();
            await Refresh();
        };
    }

    private async Task LoadMe()
    {
        var m = await _api.MeAsync();
        var name = m?.name ?? m?.email ?? "You";
        var parts = name.Split(new[] { ' ', '.', '_', '@' }, StringSplitOptions.RemoveEmptyEntries);
        ProfileBtn.Content = ((parts.ElementAtOrDefault(0)?.Substring(0, 1) ?? "U") + (parts.ElementAtOrDefault(1)?.Substring(0, 1) ?? "")).ToUpper();
        _me = m;
    }

    // ── list + selection ─────────────────────────────────────────

    private async Task Refresh(string? selectId = null)
    {
        try
        {
            var forms = await _api.ListAsync();
            // Replacing ItemsSource drops the selection; setting SelectedItem afterwards fires
            // OnSelect, so the editor reloads. An id not in the list leaves nothing selected.
            FormList.ItemsSource = forms;
            if (selectId != null) FormList.SelectedItem = forms.FirstOrDefault(f => f.id == selectId);
        }
        catch (Exception ex) { MessageBox.Show("Couldn't load forms: " + ex.Message); }
    }

    private async void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, as during Refresh, returns here and leaves the editor showing the
        // last form.
        if (FormList.SelectedItem is not FormMeta meta) return;
        try { _current = await _api.GetAsync(meta.id); }
        catch (Exception ex) { MessageBox.Show("Couldn't open the form: " + ex.Message); return; }
        EmptyHint.Visibility = Visibility.Collapsed;
        EditorScroll.Visibility = Visibility.Visible;
        TitleBox.Text = _current.title;
        DescBox.Text = _current.description;
        // Rows are replaced wholesale, so unsaved edits to the previously shown form are dropped.
        _fields.Clear();
        foreach (var f in _current.fields) _fields.Add(FieldVM.From(f));
        RenderStatus();
    }

    private void RenderStatus()
    {
        var pub = _current?.published == true;
        StatusText.Text = pub ? "Live" : "Draft";
        StatusChip.Background = pub ? new SolidColorBrush(Color.FromRgb(231, 247, 238)) : new SolidColorBrush(Color.FromRgb(240, 238, 247));
        StatusText.Foreground = pub ? new SolidColorBrush(Color.FromRgb(18, 138, 75)) : new SolidColorBrush(Color.FromRgb(124, 124, 138));
        PublishBtn.Content = pub ? "Unpublish" : "Publish";
        if (pub && _current != null)
        {
            SharePanel.Visibility = Visibility.Visible;
            // The share link carries the form's token rather than its id.
            ShareBox.Text = App.ApiBase + "/forms/fill.html?t=" + _current.token;
        }
        else SharePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Options are kept only for choice, checkbox and dropdown: lines "Red", " Blue " and "" become
    /// Red and Blue, and Trim also removes the \r of Windows line endings. Other types send an
    /// empty list even if OptionsText still holds text.
    /// </summary>
    private List<FieldDto> CollectFields() => _fields.Select(f => new FieldDto(
        f.Id, f.Type, f.Label, f.Required,
        FieldVM.HasOptions(f.Type) ? f.OptionsText.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList() : new())).ToList();

    // ── actions ──────────────────────────────────────────────────

    private async void OnNew(object sender, RoutedEventArgs e)
    {
        try
        {
            var doc = await _api.CreateAsync("Untitled form");
            await Refresh(doc.id);
        }
        catch (Exception ex) { MessageBox.Show("Couldn't create the form: " + ex.Message); }
    }

    /// <summary>
    /// The id is the first 7 of the 32 hex digits of a new GUID; the row exists only locally until
    /// the next save.
    /// </summary>
    private void OnAddField(object sender, RoutedEventArgs e)
        => _fields.Add(new FieldVM { Id = Guid.NewGuid().ToString("N")[..7], Type = "short_text", Label = "", OptionsText = "" });

    private void OnRemoveField(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext identifies the row; any other sender does nothing.
        if ((sender as FrameworkElement)?.DataContext is FieldVM f) _fields.Remove(f);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        SavedHint.Text = "Saving…";
        // _current is replaced with the document the server returns, so later actions work from
        // the saved state.
        try { _current = await _api.SaveAsync(_current.id, TitleBox.Text, DescBox.Text, CollectFields()); }
        catch (Exception ex) { SavedHint.Text = ""; MessageBox.Show("Couldn't save: " + ex.Message); return; }
        SavedHint.Text = "Saved";
        await Refresh(_current.id);
    }

    private async void OnPublish(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Publishing toggles the flag and saves the current editor contents in the same call.
        try { _current = await _api.SaveAsync(_current.id, TitleBox.Text, DescBox.Text, CollectFields(), !_current.published); }
        catch (Exception ex) { MessageBox.Show("Couldn't save: " + ex.Message); return; }
        RenderStatus();
        await Refresh(_current.id);
    }

    private async void OnDuplicate(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        SavedHint.Text = "Duplicating…";
        var title = _current.title + " (copy)";
        FormDoc doc;
        try
        {
            doc = await _api.CreateAsync(title);
            // The copy takes the editor's fields, including unsaved edits, rather than the stored
            // form's, and is saved as a draft.
            doc = await _api.SaveAsync(doc.id, title, _current.description, CollectFields(), false);
        }
        catch (Exception ex) { SavedHint.Text = ""; MessageBox.Show("Couldn't duplicate: " + ex.Message); return; }
        SavedHint.Text = "Duplicated";
        await Refresh(doc.id);
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        if (MessageBox.Show("Delete this form and its responses?", "FenvoTor", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try { await _api.DeleteAsync(_current.id); }
        catch (Exception ex) { MessageBox.Show("Couldn't delete the form: " + ex.Message); return; }
        // With _current null the other actions return early, and Refresh without an id leaves the
        // list unselected.
        _current = null;
        EditorScroll.Visibility = Visibility.Collapsed;
        EmptyHint.Visibility = Visibility.Visible;
        await Refresh();
    }

    private void OnPreview(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Drafts are refused here, matching RenderStatus, which shows the link only for a
        // published form.
        if (!_current.published) { MessageBox.Show("Publish the form first to preview the live link."); return; }
        Open(App.ApiBase + "/forms/fill.html?t=" + _current.token);
    }

    private void OnCopyLink(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are ignored, and the hint is then left unchanged.
        try { Clipboard.SetText(ShareBox.Text); SavedHint.Text = "Link copied"; } catch { }
    }

    // ── responses drill-down ─────────────────────────────────────

    private async void OnResponses(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        ResponsesWindow win;
        try
        {
            var (count, rows) = await _api.ResponsesAsync(_current.id);
            // Only loading and construction sit inside the try; the dialog is shown outside it as
            // a modal owned by this window.
            win = new ResponsesWindow(_current, count, rows) { Owner = this };
        }
        catch (Exception ex) { MessageBox.Show("Couldn't load responses: " + ex.Message); return; }
        win.ShowDialog();
    }

    // ── profile dropdown ─────────────────────────────────────────

    private void OnProfile(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        var info = new MenuItem { Header = $"{_me?.name ?? "You"}\n{_me?.email ?? ""}\n{_me?.plan ?? ""}", IsEnabled = false };
        menu.Items.Add(info);
        menu.Items.Add(new Separator());
        var account = new MenuItem { Header = "Profile settings" };
        account.Click += (_, _) => Open("https://accounts.example/");
        var updates = new MenuItem { Header = "Check for updates" };
        updates.Click += async (_, _) =>
        {
            var m = await _api.CheckUpdateAsync();
            // Any version string different from ClientVersion counts as an update, even an older
            // one; a null result reports being up to date.
            if (m != null && m.version != App.ClientVersion)
                MessageBox.Show($"Update available: v{m.version}\n\n{m.notes}\n\nDownload from forms.example/downloads.", "FenvoTor");
            else
                MessageBox.Show($"You're on the latest version (v{App.ClientVersion}).", "FenvoTor");
        };
        var signout = new MenuItem { Header = "Sign out" };
        signout.Click += (_, _) =>
        {
            App.ClearToken();
            // Sign-out clears the stored token, then starts a fresh copy of this executable, which
            // finds no token and shows the sign-in dialog, before ending this instance.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
            Application.Current.Shutdown();
        };
        menu.Items.Add(account);
        menu.Items.Add(updates);
        menu.Items.Add(new Separator());
        menu.Items.Add(signout);
        menu.PlacementTarget = ProfileBtn;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Launches the URL with the shell's default handler; launch failures are ignored.
    /// </summary>
    private static void Open(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
}

/// <summary>One editable question row bound to the editor.</summary>
public class FieldVM : System.ComponentModel.INotifyPropertyChanged
{
    private string _type = "short_text";
    private string _optionsText = "";
    /// <summary>
    /// Id, Label and Required raise no change notifications, so values set from code after binding
    /// won't refresh the view.
    /// </summary>
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Required { get; set; }
    /// <summary>
    /// Setting Type also raises OptionsVisible, which depends on it, so the options editor shows or
    /// hides as the type changes.
    /// </summary>
    public string Type { get => _type; set { _type = value; Raise("Type"); Raise("OptionsVisible"); } }
    public string OptionsText { get => _optionsText; set { _optionsText = value; Raise("OptionsText"); } }

    public List<TypeOpt> Types { get; } = new()
    {
        new("short_text", "Short answer"), new("long_text", "Paragraph"), new("choice", "Multiple choice"),
        new("checkbox", "Checkboxes"), new("dropdown", "Dropdown"), new("number", "Number"),
        new("email", "Email"), new("date", "Date"), new("rating", "Rating"),
    };

    public Visibility OptionsVisible => HasOptions(_type) ? Visibility.Visible : Visibility.Collapsed;
    public static bool HasOptions(string t) => t is "choice" or "checkbox" or "dropdown";

    /// <summary>
    /// Options are joined with newlines, the inverse of the split in CollectFields.
    /// </summary>
    public static FieldVM From(FieldDto f) => new()
    {
        Id = f.id, Label = f.label, Required = f.required, Type = f.type, OptionsText = string.Join("\n", f.options),
    };

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string p) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
}

public record TypeOpt(string Value, string Label);
