/*
 * The main window of a poker session tracker. It loads one session from a JSON store, shows its
 * totals, entry history and timing, and turns each user action into an edited copy of the session.
 * Commit is the common path for changes: it saves the copy, makes it the current session, then
 * calls Refresh to redraw the controls. A history archive in a "sessions" folder beside the store
 * receives the current session before it is ended, replaced by a new buy-in or swapped for a
 * reopened one. A one-second timer keeps the hourly figures live and passes the session to the
 * mini profit window while that window is open.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PokerSessionTracker;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once at startup and saved on every Commit.
    /// </summary>
    private readonly SessionStore store;
    private readonly SessionArchive archive;
    /// <summary>
    /// The session on screen. Handlers change a Copy of it, so this object stays as the last
    /// successfully saved state.
    /// </summary>
    private Session session = new();
    /// <summary>
    /// Stays false until loading succeeds, and is set false for a moment when the name box is set
    /// from code, so that change handlers do not save programmatic updates.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set around the checkbox assignment in Refresh so BountyOptionChanged does not save the value
    /// it is only displaying.
    /// </summary>
    private bool updatingBountyOption;
    private bool updatingMainFadeOption;
    /// <summary>
    /// Null while no mini window is open; the window's Closed handler clears it.
    /// </summary>
    private MiniProfitWindow? miniWindow;
    private readonly DispatcherTimer hourlyTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set in OnClosed so the mini window's Closed handler does not restore a tracker that is
    /// shutting down.
    /// </summary>
    private bool closing;
    /// <summary>
    /// The normal or maximised state to return to when the tracker is restored from the mini
    /// window.
    /// </summary>
    private WindowState expandedState = WindowState.Normal;

    public MainWindow() : this(null)
    {
    }

    /// <summary>
    /// A null storagePath falls back to session.json under LocalApplicationData.
    /// </summary>
    internal MainWindow(string? storagePath)
    {
        InitializeComponent();
        // Clamps the designed size so the window fits the usable screen area.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        string path = storagePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PokerSessionTracker", "session.json");
        store = new SessionStore(path);
        // GetFullPath gives a relative storage path a real folder, and history sits in a
        // "sessions" subfolder next to the store file.
        archive = new SessionArchive(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "sessions"));
        try
        {
            session = store.Load();
            // Saving straight after loading means a store that cannot be written is reported here,
            // before the user makes any changes.
            store.Save(session);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            MessageBox.Show("The saved session could not be opened safely. No existing session data has been changed.\n\n" + path + "\n\n" + e.Message,
                "Unable to open session", MessageBoxButton.OK, MessageBoxImage.Error);
            // Closes once loaded. Because ready stays false and the timer never starts, none of
            // the handlers can save anything first.
            Loaded += (_, _) => Close();
            return;
        }
        SessionName.Text = session.Name;
        ready = true;
        hourlyTimer.Tick += (_, _) => RefreshTiming();
        hourlyTimer.Start();
        Refresh();
        Loaded += (_, _) => BuyInInput.Focus();
    }

    /// <summary>
    /// Saves before assigning, so after a failed save the screen and the field still match what is
    /// on disk. Callers that flipped a control themselves call Refresh on false to flip it back.
    /// </summary>
    private bool Commit(Session next, string message)
    {
        try { store.Save(next); session = next; Refresh(); Status.Text = message + " · saved locally"; return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("The change could not be saved and has not been applied.\n\n" + e.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void Refresh()
    {
        BuyIns.Text = Money.Format(session.BuyIns); CashOuts.Text = Money.Format(session.CashOuts);
        Bounties.Text = Money.Format(session.Bounties);
        Profit.Text = Money.Profit(session.Profit);
        updatingBountyOption = true; BountyOption.IsChecked = session.TrackBounties; updatingBountyOption = false;
        // Bounty mode adds a third entry column and shrinks the inputs and totals so all three
        // fit.
        EntryPanels.Columns = session.TrackBounties ? 3 : 2;
        BountyPanel.Visibility = BountySummary.Visibility = session.TrackBounties ? Visibility.Visible : Visibility.Collapsed;
        BuyInInput.FontSize = CashOutInput.FontSize = session.TrackBounties ? 24 : 32;
        BuyInInput.Height = CashOutInput.Height = session.TrackBounties ? 45 : 52;
        BuyInInput.Padding = CashOutInput.Padding = session.TrackBounties ? new Thickness(10, 7, 10, 7) : new Thickness(10, 3, 10, 3);
        BuyIns.FontSize = CashOuts.FontSize = session.TrackBounties ? 34 : 42;
        // If bounty entry is hidden but bounties were already recorded, the hint says profit still
        // includes them, for example "Profit includes $50.00 in saved bounties".
        EntryHint.Text = !session.TrackBounties && session.Bounties > 0
            ? "Profit includes " + Money.Format(session.Bounties) + " in saved bounties"
            : "Totals in AUD · choose a currency for each entry";
        // ProfitColour is a colour string that BrushConverter turns into a brush.
        Profit.Foreground = (Brush)new BrushConverter().ConvertFromString(session.ProfitColour)!;
        SessionDate.Text = session.Entries.Count == 0
            ? "Ready for first buy-in"
            : session.Started.ToLocalTime().ToString("dd MMM yyyy · HH:mm", System.Globalization.CultureInfo.GetCultureInfo("en-AU"));
        // History is shown sorted by time, because edits can put list order and time order out of
        // step.
        History.ItemsSource = session.Entries.OrderBy(e => e.Time).ToList();
        EntryCount.Text = $"{session.Entries.Count} entries · oldest first";
        Undo.IsEnabled = session.Entries.Count > 0; EndSession.IsEnabled = session.Entries.Count > 0 && !session.IsEnded;
        EndSession.Content = session.IsEnded ? "Session ended" : "End session";
        updatingMainFadeOption = true;
        MainFadeOption.IsChecked = session.FadeMainWindow;
        updatingMainFadeOption = false;
        UpdateMainOpacity();
        EmptyHistory.Visibility = session.Entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Rebinding the list can lose the selection, so each box keeps its previous currency, or
        // AUD if it had none.
        foreach (ComboBox box in new[] { BuyInCurrency, BountyCurrency, CashOutCurrency })
        {
            string selected = box.SelectedItem as string ?? "AUD";
            box.ItemsSource = session.CurrencyCodes;
            box.SelectedItem = selected;
        }
        SelectedRate.Text = session.GetRate(session.SelectedCurrency) is { } rate
            ? $"1 {session.SelectedCurrency} = {rate.AudPerUnit:0.######} AUD"
            : "Set foreign exchange rates with Currency rates";
        RefreshTiming();
    }

    private void MainHoverChanged(object sender, MouseEventArgs e)
    {
        if (ready) UpdateMainOpacity();
    }

    internal void UpdateMainOpacity()
    {
        // Fades to 35% only when the option is on and the pointer is outside the window.
        Opacity = session.FadeMainWindow && !IsMouseOver ? 0.35 : 1;
    }

    // Custom title bar: drag, double-click to maximise, minimise, close
    private void TitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // A double click toggles maximise; a single left press starts a window drag.
            if (e.ClickCount == 2) ToggleMaximize();
            else DragMove();
        }
    }
    private void MinimizeClicked(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeClicked(object sender, RoutedEventArgs e) => ToggleMaximize();
    private void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseWindowClicked(object sender, RoutedEventArgs e) => Close();
    private void MainFadeChanged(object sender, RoutedEventArgs e)
    {
        if (!ready || updatingMainFadeOption) return;
        Session next = session.Copy();
        next.FadeMainWindow = MainFadeOption.IsChecked == true;
        // If the save fails, Refresh puts the checkbox back to the saved value.
        if (!Commit(next, "Main window fade saved")) Refresh();
    }

    private void MiniClicked(object sender, RoutedEventArgs e)
    {
        // Creates and wires the mini window only once. Later clicks just activate it before the
        // tracker minimises.
        if (miniWindow is null)
        {
            miniWindow = new MiniProfitWindow();
            miniWindow.SaveOdds = SaveCoinOdds;
            // Returns the Commit result so the mini window can tell whether the fade setting was
            // saved.
            miniWindow.SaveFade = enabled => { Session next = session.Copy(); next.FadeWidget = enabled; return Commit(next, "Widget opacity saved"); };
            miniWindow.RestoreRequested += (_, _) => RestoreTracker();
            miniWindow.Closed += (_, _) =>
            {
                miniWindow = null;
                // Closing the mini window while the tracker is minimised brings the tracker back,
                // unless the app is shutting down.
                if (!closing && WindowState == WindowState.Minimized) RestoreTracker();
            };
            miniWindow.UpdateSession(session);
            miniWindow.Show();
        }
        else
        {
            miniWindow.Activate();
        }
        // Keep the last usable mode so the mini window's restore button returns correctly.
        if (WindowState != WindowState.Minimized) expandedState = WindowState;
        WindowState = WindowState.Minimized;
    }

    private void BountyOptionChanged(object sender, RoutedEventArgs e)
    {
        if (!ready || updatingBountyOption) return;
        Session next = session.Copy();
        next.TrackBounties = BountyOption.IsChecked == true;
        if (!Commit(next, next.TrackBounties ? "Bounty entry enabled" : "Bounty entry hidden")) Refresh();
    }

    private void RestoreTracker()
    {
        WindowState = expandedState;
        Activate();
    }
    /// <summary>
    /// Sets closing before closing the mini window so its Closed handler skips RestoreTracker.
    /// </summary>
    protected override void OnClosed(EventArgs e) { closing = true; hourlyTimer.Stop(); miniWindow?.Close(); base.OnClosed(e); }
    private void NameChanged(object sender, TextChangedEventArgs e)
    {
        if (!ready) return;
        Session next = session.Copy();
        next.Name = SessionName.Text;
        // Every keystroke is saved. On failure the text is restored with ready off so the revert
        // does not trigger another save.
        if (!Commit(next, "Session name updated")) { ready = false; SessionName.Text = session.Name; ready = true; }
    }
    /// <summary>
    /// The button's Tag holds an EntryType name, which selects the input box and currency list to
    /// read.
    /// </summary>
    private void AddClicked(object sender, RoutedEventArgs e) => Add(Enum.Parse<EntryType>((string)((Button)sender).Tag));
    private void AmountKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Add(Enum.Parse<EntryType>((string)((TextBox)sender).Tag));
    }
    /// <summary>
    /// Validates the amount, converts foreign currency to AUD, builds the entry on a copy of the
    /// session, and commits it. An ended session plus a buy-in starts the next session instead.
    /// </summary>
    private void Add(EntryType type)
    {
        TextBox box = type switch { EntryType.BuyIn => BuyInInput, EntryType.Bounty => BountyInput, _ => CashOutInput };
        // A fresh session must start with a buy-in. Cash-outs and bounties are refused until one
        // exists.
        if (session.Entries.Count == 0 && !session.IsEnded && type != EntryType.BuyIn)
        {
            Status.Text = "Add your first buy-in to start the session."; BuyInInput.Focus(); return;
        }
        if (!Money.TryParse(box.Text, out decimal value))
        {
            Status.Text = "Enter a positive amount up to $999,999,999.99, with at most two decimal places.";
            box.Focus(); box.SelectAll(); return;
        }
        ComboBox currency = type switch { EntryType.BuyIn => BuyInCurrency, EntryType.Bounty => BountyCurrency, _ => CashOutCurrency };
        string code = currency.SelectedItem as string ?? "AUD";
        bool foreign = code != "AUD";
        decimal? rate = session.GetRate(code)?.AudPerUnit;
        decimal enteredValue = value;
        // Only non-AUD entries are converted. A missing rate and an out-of-range result get
        // different messages, and the box keeps its text for correction.
        if (foreign && !Money.TryToAud(enteredValue, rate, out value))
        {
            Status.Text = rate is null
                ? "Set a " + code + " → AUD rate using Currency rates before adding this entry."
                : "Converted AUD amount must be between $0.01 and $999,999,999.99.";
            box.Focus(); return;
        }

        // A buy-in on an ended session begins a new session from CreateNext instead of reopening
        // the old one.
        bool startingNext = session.IsEnded && type == EntryType.BuyIn;
        Session next = startingNext ? session.CreateNext() : session.Copy();
        Entry entry = new(Guid.NewGuid(), type, value, DateTimeOffset.Now, SourceCurrency: foreign ? code : null,
            OriginalAmount: foreign ? enteredValue : null, AppliedRate: foreign ? rate : null);
        // With automatic timing, the first entry sets the start time and any new entry clears the
        // finish time. Manual timing and ended sessions keep their times.
        if (!next.ManualTiming && !next.IsEnded)
        {
            if (next.Entries.Count == 0) next.Started = entry.Time;
            next.Finished = null;
        }
        next.Entries.Add(entry);
        // Archives the current session before the new one replaces it. If archiving fails, nothing
        // is committed and the inputs keep their values.
        if (startingNext && !SaveToHistory(false)) return;
        string message = startingNext ? "New session started with buy-in · previous session saved to history" : entry.Label + " " + entry.AmountText + " added";
        if (Commit(next, message))
        {
            // A new session also resets the currency choices to AUD, while an ordinary add clears
            // only the box that was used.
            if (startingNext) ResetInputs();
            else box.Clear();
            History.ScrollIntoView(entry);
        }
        box.Focus();
    }
    private void EditClicked(object sender, RoutedEventArgs e)
    {
        // The Edit button's Tag carries the entry Id.
        Entry selected = session.Entries.First(item => item.Id == (Guid)((Button)sender).Tag);
        new EditEntryWindow(selected, session, SaveEditedEntry) { Owner = this, Resources = Resources }.ShowDialog();
    }
    private void RateClicked(object sender, RoutedEventArgs e)
    {
        new ExchangeRateWindow(session, SaveRate) { Owner = this, Resources = Resources }.ShowDialog();
    }
    private bool SaveRate(string currency, decimal rate)
    {
        // Accepts only a valid non-AUD currency with a rate above 0 and up to 1000 AUD per unit.
        // The saved currency also becomes the selected one.
        if (!Currencies.IsValid(currency) || currency == "AUD" || rate <= 0 || rate > 1000) return false;
        Session next = session.Copy();
        next.Rates[currency] = new CurrencyRate(rate, DateTimeOffset.Now);
        next.SelectedCurrency = currency;
        return Commit(next, currency + " conversion rate saved");
    }

    private bool SaveCoinOdds(int percent)
    {
        // Only 0 to 100 is accepted; anything else returns false without saving.
        if (percent < 0 || percent > 100) return false;
        Session next = session.Copy();
        next.ShovePercent = percent;
        return Commit(next, "Coin probabilities saved");
    }
    private bool SaveEditedEntry(Entry entry)
    {
        Session next = session.Copy();
        int index = next.Entries.FindIndex(item => item.Id == entry.Id);
        if (index < 0) return false;
        // Under automatic timing, an entry whose time matched the start or finish carries that
        // bound with it. For example, moving the first buy-in from 20:00 to 19:30 moves Started to
        // 19:30.
        if (!next.ManualTiming && !next.IsEnded && next.Entries[index].Time == next.Started) next.Started = entry.Time;
        if (!next.ManualTiming && !next.IsEnded && next.Entries[index].Time == next.Finished) next.Finished = entry.Time;
        next.Entries[index] = entry;
        // A finish that no longer falls after the start is dropped. A null Finished compares false
        // and stays null.
        if (next.Finished <= next.Started) next.Finished = null;
        return Commit(next, "Entry updated");
    }
    private void DeleteClicked(object sender, RoutedEventArgs e)
    {
        Session next = session.Copy();
        next.RemoveEntry((Guid)((Button)sender).Tag);
        Commit(next, "Entry deleted");
    }
    private void UndoClicked(object sender, RoutedEventArgs e)
    {
        if (session.Entries.Count == 0) return;
        Session next = session.Copy();
        // Removes the last entry in list order, which is the one Add appended most recently rather
        // than necessarily the latest by time.
        next.RemoveEntry(next.Entries[^1].Id);
        Commit(next, "Last entry removed");
    }
    private void EndClicked(object sender, RoutedEventArgs e) => EndCurrentSession();
    private bool EndCurrentSession()
    {
        Session next = session.Copy();
        // When EndAt refuses, the status explains why: already ended, no entries, or a start time
        // to check.
        if (!next.EndAt(DateTimeOffset.Now))
        {
            Status.Text = session.IsEnded ? "Session already ended · the next buy-in starts a new session" :
                session.Entries.Count == 0 ? "Add a buy-in before ending the session." : "Check the start time in Session timing before ending the session.";
            return false;
        }
        // The ended copy is archived first. If that fails, the session stays open.
        if (!SaveSessionToHistory(next)) return false;
        return Commit(next, "Session ended · saved to history · next buy-in starts a new session");
    }
    private bool SaveToHistory(bool includeEmpty = true)
    {
        // With includeEmpty false, a session with no entries and a blank name is skipped but
        // reported as success, so callers carry on.
        if (!includeEmpty && session.Entries.Count == 0 && string.IsNullOrWhiteSpace(session.Name)) return true;
        return SaveSessionToHistory(session);
    }
    private bool SaveSessionToHistory(Session saved)
    {
        try { archive.Save(saved); Status.Text = "Session saved to history"; return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Could not save session history. Your current session remains open.\n\n" + e.Message, "Save failed", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
    /// <summary>
    /// The Save button archives even an empty session.
    /// </summary>
    private void SaveClicked(object sender, RoutedEventArgs e) => SaveToHistory();
    private void SessionsClicked(object sender, RoutedEventArgs e)
    {
        // The current session is archived before the list loads, so the list includes it.
        if (!SaveToHistory(false)) return;
        try { new SessionsWindow(archive.LoadAll(), OpenSavedSession) { Owner = this, Resources = Resources }.ShowDialog(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(ex.Message, "Could not open history", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private bool OpenSavedSession(Session saved)
    {
        // Reopening the session already on screen does nothing and reports success.
        if (saved.Id == session.Id) return true;
        // The current session is archived before a copy of the saved one replaces it. A failure at
        // either step leaves the current session in place.
        if (!SaveToHistory(false) || !Commit(saved.Copy(), "Saved session reopened · changes will be saved")) return false;
        ResetInputs();
        return true;
    }
    private void ResetInputs()
    {
        ready = false;
        SessionName.Text = session.Name;
        ready = true;
        BuyInCurrency.SelectedItem = BountyCurrency.SelectedItem = CashOutCurrency.SelectedItem = "AUD";
        BuyInInput.Clear();
        BountyInput.Clear();
        CashOutInput.Clear();
        BuyInInput.Focus();
    }
    private void RefreshTiming()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // Shows profit per hour and elapsed hours. For example, $120.00 profit over 1.5 hours
        // shows as "$120.00/hr · 1.50 hrs" using Money.Profit's format; when HourlyAt returns null
        // it shows "— /hr".
        Hourly.Text = session.Entries.Count == 0
            ? "Starts with first buy-in"
            : (session.IsEnded ? "Ended · " : "") + (session.HourlyAt(now) is { } hourly
                ? $"{Money.Profit(hourly)}/hr · {session.DurationAt(now).TotalHours:0.00} hrs"
                : "— /hr");
        miniWindow?.UpdateSession(session);
    }
    private void TimingClicked(object sender, RoutedEventArgs e)
    {
        new TimingWindow(session, (start, finish) =>
        {
            Session next = session.Copy();
            next.Started = start;
            next.Finished = finish;
            // Times chosen in the dialog switch the session to manual timing, and having a finish
            // time is what marks it ended.
            next.ManualTiming = true;
            next.IsEnded = finish is not null;
            return Commit(next, "Session timing saved");
        }) { Owner = this, Resources = Resources }.ShowDialog();
    }
    private void ExportClicked(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new()
        {
            Title = "Export session summary",
            Filter = "CSV files (*.csv)|*.csv",
            DefaultExt = ".csv",
            FileName = $"Poker-session-{session.Started:yyyy-MM-dd-HHmm}.csv",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // UTF8Encoding(true) writes a byte order mark at the start of the CSV.
            File.WriteAllText(dialog.FileName, SummaryCsv.Create(session), new UTF8Encoding(true));
            Status.Text = "Summary exported · " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Could not export the summary.\n\n" + ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
