/*
 * Edits a session's start and optional finish as text, parsed by SessionTime.TryParse, and hands
 * the result to a supplied callback whose true result closes the dialog. Checking Running means no
 * finish time: it disables the finish field and makes Save pass null.
 */
using System.Windows;
using System.Windows.Controls;

namespace PokerSessionTracker;

public partial class TimingWindow : Window
{
    private readonly Func<DateTimeOffset, DateTimeOffset?, bool> save;

    public TimingWindow(Session session, Func<DateTimeOffset, DateTimeOffset?, bool> saveTiming)
    {
        InitializeComponent();
        save = saveTiming;
        StartInput.Text = session.Started.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // A session with no finish time gets the current time prefilled, ready for when Running is
        // unchecked.
        FinishInput.Text = (session.Finished ?? DateTimeOffset.Now).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        Running.IsChecked = session.Finished is null;
    }

    private void RunningChanged(object sender, RoutedEventArgs e)
    {
        // Can fire while the window is still loading, before the finish field exists.
        if (FinishInput is not null) FinishInput.IsEnabled = Running.IsChecked != true;
    }

    private void NowClicked(object sender, RoutedEventArgs e) { Running.IsChecked = false; FinishInput.Text = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); }

    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        if (!SessionTime.TryParse(StartInput.Text, out var started)) { ErrorText.Text = "Enter a valid start date and time."; return; }
        DateTimeOffset? finished = null;
        if (Running.IsChecked != true)
        {
            // The finish must parse and be strictly later than the start; an equal time is
            // rejected.
            if (!SessionTime.TryParse(FinishInput.Text, out var end) || end <= started) { ErrorText.Text = "Finish must be a valid time after the start."; return; }
            finished = end;
        }
        if (save(started, finished)) DialogResult = true;
    }
}
