/*
 * Builds a window where a user registers for a licence key, activates it, re-checks it with the
 * licence server, or releases it from this computer. Each action button is made by Btn, which
 * disables the button while its async Licence call runs. Afterwards ShowStatus repaints the
 * persistent licence-state box and Say shows that call's one-off result message. Activate,
 * CheckNow and MoveAway then raise Changed so a host can refresh its lock state; Register does
 * not. The form is prefilled from UserPrefs and the stored agreement acceptance, and a successful
 * registration writes name and organisation back to UserPrefs where they were blank.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ThermReport.Core.Licensing;
using ThermReport.Core.Project;

namespace ThermReport.App;

/// <summary>Sign up and activate LANVITOR Junction. Registration is free; a key is mailed to the
/// address given, and activating it here ties the program to this computer.</summary>
public sealed class LicenceWindow : Window
{
    /// <summary>
    /// The status box always shows the current licence state, while the message box below it shows
    /// only the last action's result and stays hidden until there is text.
    /// </summary>
    private readonly TextBlock _status;
    private readonly Border _statusBox;
    private readonly TextBlock _message;
    private readonly Border _messageBox;
    /// <summary>
    /// These inputs are read directly by Register and Activate when their buttons are clicked.
    /// </summary>
    private readonly TextBox _name, _email, _org, _key;
    private readonly CheckBox _news, _roam, _agree;

    /// <summary>Fired when a key has been registered/activated/checked, so the host can swap its lock state.</summary>
    public event Action? Changed;

    public LicenceWindow()
    {
        // These local helpers take precedence over the static H and Note of the same names inside
        // this constructor; they build section headings and small grey notes.
        TextBlock H(string t) => new() { Text = t, FontWeight = FontWeight.SemiBold, FontSize = 15,
                                         Margin = new Thickness(0, 10, 0, 0) };
        TextBlock Note(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap,
                                            Foreground = new SolidColorBrush(Color.Parse("#6B7078")), FontSize = 12 };

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        _statusBox = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10), Child = _status };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
        _messageBox = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8), IsVisible = false,
                                   Child = _message };

        _name = new TextBox { Watermark = "Your name" };
        _email = new TextBox { Watermark = "Email (your key is sent here)" };
        _org = new TextBox { Watermark = "Organisation (optional)" };
        _news = new CheckBox { Content = new TextBlock { Text = "Email me occasional news and updates from Contoso Thermal. I can unsubscribe at any time.", TextWrapping = TextWrapping.Wrap }, IsChecked = false };
        _roam = new CheckBox { Content = new TextBlock { Text = "Roaming: use it on any computer, 2 at a time, while online (instead of one computer that also works offline)", TextWrapping = TextWrapping.Wrap } };
        _key = new TextBox { Watermark = "LANVITOR-XXXX-XXXX-XXXX-XXXX" };
        _agree = new CheckBox { Content = new TextBlock { Text = "I have read and agree to the LANVITOR Junction licence agreement (PRIRIREN Software Licence Agreement 1.0 with Schedule 1.0 (14/11/2026))", TextWrapping = TextWrapping.Wrap }, IsChecked = false };

        Title = "LANVITOR Junction — licence";
        Width = 620; Height = 700;

        // The agreement box starts ticked only when an acceptance has already been recorded, so a
        // returning user need not tick it again.
        var prefs = UserPrefs.Load();
        _name.Text = prefs.Author;
        _agree.IsChecked = Licence.AgreementAccepted;
        _org.Text = prefs.Organisation;

        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock { Text = "LANVITOR Junction is free. Register once: your licence key is emailed to you.", TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(_statusBox);
        stack.Children.Add(_messageBox);

        // The full agreement, reachable from where it's accepted.
        var read = new Button { Content = new TextBlock { Text = "Read the licence agreement" } };
        read.Click += (_, _) =>
        {
            // UseShellExecute lets the operating system open the local file or web page with its
            // default handler; when AgreementFile returns null, the web address in the string is
            // opened instead.
            try { Process.Start(new ProcessStartInfo(Licence.AgreementFile() ?? "https://vendor.example/software/lanvitor-junction/licence") { UseShellExecute = true }); }
            catch { Say("Couldn't open it here: it's at https://vendor.example/software/lanvitor-junction/licence", error: true); }
        };

        stack.Children.Add(H("1. Register (free)"));
        stack.Children.Add(_name);
        stack.Children.Add(_email);
        stack.Children.Add(_org);
        stack.Children.Add(_roam);
        stack.Children.Add(_news);
        stack.Children.Add(Note("The mailing list is separate from your licence and unticked unless you tick it."));
        stack.Children.Add(read);
        stack.Children.Add(_agree);
        // Btn expects a Func<Task>, so each lambda simply returns the task of the async handler.
        stack.Children.Add(Btn("Register — email me my key", () => Register(), primary: true));
        stack.Children.Add(H("2. Activate the key"));
        stack.Children.Add(_key);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(Btn("Activate", () => Activate(), primary: true));
        row.Children.Add(Btn("Check now", () => CheckNow()));
        row.Children.Add(Btn("Move to another computer", () => MoveAway()));
        stack.Children.Add(row);
        stack.Children.Add(Note("This computer: " + Licence.MachineName + ". The licence server knows it only by a code made from its hardware id, never the id itself."));
        // Help lives with the programme, not just on the website.
        var help = new Button { Content = new TextBlock { Text = "Help and support page" } };
        help.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://support.example/support/lanvitor-junction") { UseShellExecute = true }); }
            catch { }
        };
        stack.Children.Add(help);

        Content = new ScrollViewer { Content = stack };
        // Showing the stored state on open also fills the key box when a key is already on file.
        ShowStatus(Licence.Status());
    }

    private void ShowStatus(LicenceStatus s)
    {
        // A status that is not OK and holds key K reads as its description followed by "(key K)";
        // an OK status gets a tick and never shows the key.
        _status.Text = (s.Ok ? "✓ " : "") + s.Describe() + (s.Key is null || s.Ok ? "" : $"  (key {s.Key})");
        // Three shades are used: one for OK, one for Revoked or Moved, and one for every other
        // state.
        _statusBox.Background = new SolidColorBrush(Color.Parse(s.Ok ? "#E6F4EA" : s.State is LicenceState.Revoked or LicenceState.Moved ? "#FDE7E7" : "#FFF4E0"));
        // An on-file key is shown so the user doesn't need to retype it.
        if (s.Key is not null && string.IsNullOrEmpty(_key.Text)) _key.Text = s.Key;
    }

    private void Say(string text, bool error = false)
    {
        _message.Text = text;
        _messageBox.Background = new SolidColorBrush(Color.Parse(error ? "#B3261E" : "#12324A"));
        // An empty or whitespace-only message hides the box rather than showing an empty coloured
        // bar.
        _messageBox.IsVisible = !string.IsNullOrWhiteSpace(text);
    }

    private async Task Register()
    {
        // Null name and email become empty strings, while the organisation is passed as it is; a
        // checkbox counts only when explicitly true, so an unset box means false.
        var (ok, msg) = await Licence.Register(_name.Text ?? "", _email.Text ?? "", _org.Text,
                                               _news.IsChecked == true, _roam.IsChecked == true,
                                               _agree.IsChecked == true);
        Say(msg, error: !ok);
        // Remembering who you are saves typing it into every report.
        if (ok)
        {
            var prefs = UserPrefs.Load();
            // Only blank preferences are filled, so an author or organisation saved earlier is
            // kept.
            if (string.IsNullOrWhiteSpace(prefs.Author)) prefs.Author = _name.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(prefs.Organisation)) prefs.Organisation = _org.Text?.Trim() ?? "";
            prefs.Save();
            // Focus moves to the key box, which is the next step once the emailed key arrives.
            _key.Focus();
        }
    }

    private async Task Activate()
    {
        // Both checks run before any server call, so no request is sent without a key and an
        // accepted agreement.
        if (string.IsNullOrWhiteSpace(_key.Text)) { Say("Paste the key from your email first.", error: true); return; }
        // This passes when acceptance was recorded earlier or the box is ticked now.
        if (!Licence.AgreementAccepted && _agree.IsChecked != true)
        { Say("Tick that you've read and agree to the licence agreement first (Read the licence agreement shows it).", error: true); return; }
        var (s, msg) = await Licence.Activate(_key.Text);
        // Acceptance is recorded only after a successful activation with the box ticked, so a
        // failed attempt leaves nothing stored.
        if (s.Ok && _agree.IsChecked == true) Licence.RecordAcceptance();
        ShowStatus(s);
        Say(msg, error: !s.Ok);
        // Changed fires after every attempt, successful or not, because the state may have changed
        // either way.
        Changed?.Invoke();
    }

    private async Task CheckNow()
    {
        var (s, msg) = await Licence.Check();
        ShowStatus(s);
        // When the server returns no message, a default is shown: a confirmation if the status is
        // OK, otherwise the status description.
        Say(msg ?? (s.Ok ? "Checked with the licence server: all good." : s.Describe()), error: !s.Ok);
        Changed?.Invoke();
    }

    private async Task MoveAway()
    {
        // Release returns only a flag and a message, so the new state is read back from
        // Licence.Status().
        var (ok, msg) = await Licence.Release(forget: true);
        ShowStatus(Licence.Status());
        Say(msg, error: !ok);
        Changed?.Invoke();
    }

    internal static Button Btn(string text, Func<Task> click, bool primary = false)
    {
        var b = new Button { Content = new TextBlock { Text = text } };
        if (primary) { b.Background = new SolidColorBrush(Color.Parse("#12324A")); b.Foreground = Brushes.White; }
        // Disabling the button stops a second click while the action is awaited; the finally block
        // re-enables it even if the action throws.
        b.Click += async (_, _) => { b.IsEnabled = false; try { await click(); } finally { b.IsEnabled = true; } };
        return b;
    }
    /// <summary>
    /// These repeat the constructor's local styling helpers with internal access, so other code in
    /// the assembly can use them.
    /// </summary>
    internal static TextBlock H(string t) => new() { Text = t, FontWeight = FontWeight.SemiBold, FontSize = 15, Margin = new Thickness(0, 10, 0, 0) };
    internal static TextBlock Note(string t) => new() { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#6B7078")), FontSize = 12 };
}
