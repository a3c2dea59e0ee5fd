/*
 * Shows saved sessions filtered by an optional date range and a recent-count limit, with a
 * summary, the transactions of the selected row and a profit chart drawn by hand on a canvas.
 * ApplyFilter rebuilds the shared filtered list, newest first, and then calls DrawChart, which
 * reads that list. The initialized flag keeps the change handlers from filtering before
 * construction ends or while the date pickers are cleared together. Opening goes through the
 * supplied callback, and the dialog closes with a true result only when that callback returns
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PokerSessionTracker;

public partial class SessionsWindow : Window
{
    private readonly List<Session> sessions;
    /// <summary>
    /// Called with the chosen session; its result decides whether the dialog closes.
    /// </summary>
    private readonly Func<Session, bool> open;
    private List<Session> filtered = [];
    /// <summary>
    /// Stays false until the constructor has set the fields, so handlers fired during
    /// InitializeComponent do nothing.
    /// </summary>
    private bool initialized;

    public SessionsWindow(List<Session> saved, Func<Session, bool> openSession)
    {
        InitializeComponent();
        sessions = saved;
        open = openSession;
        // Clamps the window so it fits inside the screen's work area.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        initialized = true;
        ApplyFilter();
    }

    private void FilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (initialized) ApplyFilter();
    }

    private void AllDatesClicked(object sender, RoutedEventArgs e)
    {
        // Dropped while both pickers are cleared so FilterChanged does not filter after each one;
        // the filter then runs once below.
        initialized = false;
        ToDate.SelectedDate = FromDate.SelectedDate = null;
        initialized = true;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Only an inverted range with both dates set counts as invalid; it shows a message and an
        // empty list instead of filtering.
        var invalid = FromDate.SelectedDate is DateTime f && ToDate.SelectedDate is DateTime t && f > t;
        FilterError.Text = invalid ? "From date must be before To date." : "";
        filtered = invalid ? [] : SessionStats.Filter(sessions, FromDate.SelectedDate, ToDate.SelectedDate);
        // RecentLimit index 1 keeps 10 sessions, index 2 keeps 25, and any other index keeps all;
        // with 40 matches and index 1, the 10 latest by Started remain.
        filtered = filtered.OrderByDescending(s => s.Started).Take(RecentLimit.SelectedIndex == 1 ? 10 : RecentLimit.SelectedIndex == 2 ? 25 : int.MaxValue).ToList();
        SessionList.ItemsSource = filtered;
        // Selecting the first row fills the transaction panel at once.
        if (filtered.Count > 0) SessionList.SelectedIndex = 0;
        Summary.Text = $"{filtered.Count} sessions · {SessionStats.Daily(filtered).Count} days · total profit / loss";
        var total = filtered.Sum(s => s.Profit);
        TotalProfit.Text = Money.Profit(total);
        // Green for profit, coral for loss, white for exactly zero.
        TotalProfit.Foreground = total > 0 ? Brushes.SpringGreen : total < 0 ? Brushes.LightCoral : Brushes.White;
        HistoryNote.Text = sessions.Count == 0 ? "No saved sessions yet. Add entries, then choose Save session."
            : "Reopen a session to edit it. Your current session is saved before switching.";
        DrawChart();
    }

    private void SessionSelected(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change during InitializeComponent before the detail controls exist.
        if (TransactionList is null) return;
        var selected = SessionList.SelectedItem as Session;
        // A null selection sets ItemsSource to null, which empties the transaction list.
        TransactionList.ItemsSource = selected?.Entries.OrderBy(x => x.Time).ToList();
        DetailTitle.Text = selected is null ? "Select a session to see its transactions" : $"{selected.DisplayName} · {selected.Entries.Count} transactions";
        OpenButton.IsEnabled = selected is not null;
    }

    private void OpenClicked(object sender, RoutedEventArgs e)
    {
        if (SessionList.SelectedItem is Session selected && open(selected))
        {
            DialogResult = true;
        }
    }

    private void SessionDoubleClicked(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks inside a data row open a session; clicks on headers or empty space
        // find no DataGridRow.
        if (e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(SessionList, source) is DataGridRow) OpenClicked(sender, e);
    }

    private void ViewChanged(object sender, SelectionChangedEventArgs e)
    {
        // Queues the redraw on the dispatcher so it runs after the current selection change has
        // been handled.
        if (initialized) Dispatcher.BeginInvoke(DrawChart);
    }

    private void GraphModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (initialized) DrawChart();
    }

    private void ChartSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (initialized) DrawChart();
    }

    private void DrawChart()
    {
        // The chart can be asked to draw before the canvas is created.
        if (Chart is null) return;
        Chart.Children.Clear();
        // Mode index 0 gives daily bars, 1 a cumulative line, 2 per-session bars and 3 per-session
        // hourly bars.
        var perSession = GraphMode.SelectedIndex >= 2;
        var hourly = GraphMode.SelectedIndex == 3;
        GraphTitle.Text = hourly ? "HOURLY PROFIT / LOSS · AUD / HR" : "PROFIT / LOSS · AUD";
        // Hourly mode keeps only sessions with a finish time and a non-null hourly rate; sorting
        // by start lays the bars out in time order.
        var ordered = filtered.Where(s => !hourly || s.Finished is DateTimeOffset finished && s.HourlyAt(finished) is not null).OrderBy(s => s.Started).ToList();
        // Per-session modes wrap each session as a one-session DailyResult with zero cumulative;
        // the other modes group the filtered list by day.
        var days = perSession
            ? ordered.Select(s => new DailyResult(s.Started.Date, hourly ? s.HourlyAt(s.Finished!.Value)!.Value : s.Profit, 0m, 1)).ToList()
            : SessionStats.Daily(filtered);
        double width = Chart.ActualWidth, height = Chart.ActualHeight;
        // Nothing is drawn on a canvas this small, such as before layout when its size is zero;
        // ChartSizeChanged redraws once it grows.
        if (width < 180 || height < 100) return;
        if (days.Count == 0)
        {
            Label("No matching sessions (hourly requires a finish time)", 20, height / 2, Brushes.LightSlateGray);
            return;
        }
        bool cumulativeView = GraphMode.SelectedIndex == 1;
        double[] values = days.Select(d => (double)(cumulativeView ? d.Cumulative : d.Profit)).ToArray();
        // The range always includes zero: values 50 and 200 give 0 to 200, then 10% padding widens
        // it to −20 to 220.
        double low = Math.Min(0, values.Min()), high = Math.Max(0, values.Max());
        // An all-zero range would divide by zero in Y, so it is widened to −1 to 1.
        if (low == high) { low = -1; high = 1; }
        double padding = (high - low) * 0.10; low -= padding; high += padding;
        // The wide left margin holds the axis money labels, which are drawn from x 0.
        const double left = 105, top = 18, right = 24, bottom = 42;
        double plotWidth = width - left - right, plotHeight = height - top - bottom;
        double Y(double value) => top + (high - value) / (high - low) * plotHeight;
        // Each point sits centred in an equal slot: 4 days on a 400-wide plot put the first at
        // left + 50.
        double X(int i) => left + plotWidth * (i + 0.5) / days.Count;

        // Five gridlines at quarter steps of the padded range, each with its value label.
        for (int i = 0; i <= 4; i++)
        {
            double value = low + (high - low) * i / 4, y = Y(value);
            Line(left, y, width - right, y, new SolidColorBrush(Color.FromRgb(30, 43, 55)));
            Label(Money.Profit((decimal)Math.Round(value, 2)), 0, y - 8, Brushes.LightSlateGray);
        }
        Line(left, Y(0), width - right, Y(0), Brushes.SlateGray);

        if (cumulativeView)
        {
            var line = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(105, 184, 255)), StrokeThickness = 2 };
            // The line starts at zero on the left edge so the first point shows its rise or fall
            // from zero.
            line.Points.Add(new Point(left, Y(0)));
            for (int i = 0; i < days.Count; i++) line.Points.Add(new Point(X(i), Y(values[i])));
            Chart.Children.Add(line);
        }
        // Limits date labels to about six: 20 days give a step of 4, labelling points 0, 4, 8, 12
        // and 16.
        int labelStep = Math.Max(1, (int)Math.Ceiling(days.Count / 6.0));
        for (int i = 0; i < days.Count; i++)
        {
            double x = X(i), y = Y(values[i]);
            // Bars use 70% of their slot, between 1 and 48 wide, and stay at least 2 high so zero
            // values remain visible.
            Shape point = cumulativeView ? new Ellipse { Width = 9, Height = 9 } : new Rectangle { Width = Math.Min(48, Math.Max(1, plotWidth / days.Count * 0.7)), Height = Math.Max(2, Math.Abs(y - Y(0))) };
            if (point is Ellipse) { Canvas.SetLeft(point, x - 4.5); Canvas.SetTop(point, y - 4.5); }
            else { Canvas.SetLeft(point, x - ((Rectangle)point).Width / 2); Canvas.SetTop(point, Math.Min(y, Y(0))); }
            point.Fill = values[i] > 0 ? Brushes.MediumSpringGreen : values[i] < 0 ? Brushes.LightCoral : Brushes.LightSkyBlue;
            // Per-session bars show the session's name and date; daily bars and the cumulative
            // line show the day's totals.
            point.ToolTip = perSession && !cumulativeView
                ? $"{ordered[i].DisplayName} · {ordered[i].DateText}\n{Money.Profit(days[i].Profit)} AUD{(hourly ? "/hr" : "")}"
                : $"{days[i].Date:dd MMM yyyy} · {days[i].Sessions} sessions\nDaily: {Money.Profit(days[i].Profit)} AUD\nCumulative: {Money.Profit(days[i].Cumulative)} AUD";
            Chart.Children.Add(point);
            // Labels are clamped so they stay within the chart horizontally, and are formatted
            // with en-AU month names.
            if (i % labelStep == 0) Label(days[i].Date.ToString("dd MMM yy", System.Globalization.CultureInfo.GetCultureInfo("en-AU")), Math.Clamp(x - 28, left, Math.Max(left, width - 80)), top + plotHeight + 10, Brushes.LightSlateGray);
        }
    }

    private void Line(double x1, double y1, double x2, double y2, Brush colour)
    {
        Chart.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = colour, StrokeThickness = 1 });
    }

    private void Label(string text, double x, double y, Brush colour)
    {
        var label = new TextBlock { Text = text, Foreground = colour, FontSize = 11 };
        Canvas.SetLeft(label, x); Canvas.SetTop(label, y); Chart.Children.Add(label);
    }
}
