/*
 * Runs a compact session widget that shows profit, totals and hourly rate from a Session, plus a
 * weighted shove/fold coin. Option changes go to the host through the SaveOdds and SaveFade
 * callbacks, and a false return reverts the control. Code-driven updates set the changing flags so
 * the change handlers do not echo them back. The flip animation awaits delays on a token that
 * closing the window cancels.
 */
using System;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Security.Cryptography;

namespace PokerSessionTracker;

public partial class MiniProfitWindow : Window
{
    /// <summary>
    /// Set while code writes FadeOption or the odds boxes, so FadeChanged and OddsChanged ignore
    /// the events this causes.
    /// </summary>
    private bool changingFade;
    private bool changingOdds;
    /// <summary>
    /// Cancelled in OnClosed so a running flip stops its delays instead of touching a closed
    /// window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Last shove percentage applied, starting at 50; UpdateSession compares against it to skip
    /// unchanged odds, and OddsChanged restores it when saving fails.
    /// </summary>
    private int savedPercent = 50;
    public event EventHandler? RestoreRequested;
    internal bool IsFlipping { get; private set; }
    /// <summary>
    /// Host callbacks that persist a setting; returning false rejects the change, while a null
    /// callback accepts it.
    /// </summary>
    public Func<int, bool>? SaveOdds { get; set; }
    public Func<bool, bool>? SaveFade { get; set; }

    public MiniProfitWindow()
    {
        InitializeComponent();
    }

    public void UpdateSession(Session session)
    {
        UpdateProfit(session.Profit);
        changingFade = true;
        FadeOption.IsChecked = session.FadeWidget;
        changingFade = false;
        UpdateOpacity();
        MiniBuyIns.Text = Money.Format(session.BuyIns);
        MiniCashOuts.Text = Money.Format(session.CashOuts);
        MiniRate.Text = session.HourlyAt(DateTimeOffset.Now) is { } hourly ? Money.Profit(hourly) + "/hr" : "— /hr";
        if (savedPercent != session.ShovePercent) SetOdds(session.ShovePercent);
    }

    private void HoverChanged(object sender, MouseEventArgs e) => UpdateOpacity();

    internal void UpdateOpacity()
    {
        // Fades to 35% only when the option is on and the pointer is outside; the null check
        // covers calls before the checkbox exists.
        Opacity = FadeOption?.IsChecked == true && !IsMouseOver ? 0.35 : 1;
    }

    private void FadeChanged(object sender, RoutedEventArgs e)
    {
        if (changingFade) return;
        var desired = FadeOption.IsChecked == true;
        if (SaveFade?.Invoke(desired) == false)
        {
            // A rejected save flips the checkbox back under the guard flag, so this handler does
            // not run again.
            changingFade = true;
            FadeOption.IsChecked = !desired;
            changingFade = false;
        }
        UpdateOpacity();
    }

    private void ExpandClicked(object sender, RoutedEventArgs e)
    {
        var expanded = DetailsPanel.Visibility != Visibility.Visible;
        DetailsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        ResizePanels();
        ExpandButton.Content = expanded ? "⌄" : "⌃";
        ExpandButton.ToolTip = expanded ? "Collapse totals" : "Expand totals above";
        System.Windows.Automation.AutomationProperties.SetName(ExpandButton, expanded ? "Collapse session totals" : "Expand session totals");
    }

    public void UpdateProfit(decimal amount)
    {
        ProfitAmount.Text = Money.Profit(amount);
        ProfitAmount.Foreground = new SolidColorBrush(amount > 0 ? Color.FromRgb(83, 239, 173) : amount < 0 ? Color.FromRgb(255, 99, 124) : Color.FromRgb(241, 245, 252));
    }

    private void ResizePanels()
    {
        // Keeps the bottom edge fixed so the window grows upward: 66, plus 104 for totals and 276
        // for the coin, giving 446 with both open; the top is clamped to the virtual screen's top.
        var bottom = Top + Height;
        Height = 66 + (DetailsPanel.Visibility == Visibility.Visible ? 104 : 0) + (CoinPanel.Visibility == Visibility.Visible ? 276 : 0);
        Top = Math.Max(SystemParameters.VirtualScreenTop, bottom - Height);
    }

    private void CoinClicked(object sender, RoutedEventArgs e)
    {
        var opened = CoinPanel.Visibility != Visibility.Visible;
        CoinPanel.Visibility = opened ? Visibility.Visible : Visibility.Collapsed;
        CoinToggle.ToolTip = opened ? "Close coin" : "Open shove / fold coin";
        System.Windows.Automation.AutomationProperties.SetName(CoinToggle, opened ? "Close coin" : "Open shove or fold coin");
        ResizePanels();
    }
    private async void FlipClicked(object sender, RoutedEventArgs e) => await FlipCoinAsync();

    private void SetOdds(int percent)
    {
        changingOdds = true;
        savedPercent = percent;
        ShoveInput.Text = percent.ToString();
        FoldInput.Text = (100 - percent).ToString();
        if (!IsFlipping) CoinStatus.Text = $"{percent}% / {100 - percent}%";
        changingOdds = false;
    }

    private void OddsChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Returns early for its own writes and while any named control is still unassigned.
        if (changingOdds || ShoveInput is null || FoldInput is null || OddsHint is null) return;
        var box = (System.Windows.Controls.TextBox)sender;
        if (!int.TryParse(box.Text, out var value) || value is < 0 or > 100)
        {
            OddsHint.Text = "Enter a whole percentage from 0 to 100.";
            return;
        }
        // Either box is converted to the shove share, so entering 30 in the fold box means 70%
        // shove.
        var percent = box == ShoveInput ? value : 100 - value;
        var previous = savedPercent;
        // Applied before saving so both boxes agree at once; if the host rejects it, the previous
        // odds are written back.
        SetOdds(percent);
        if (SaveOdds?.Invoke(percent) == false)
        {
            SetOdds(previous);
            return;
        }
        OddsHint.Text = "Each flip uses these odds independently.";
        CoinStatus.Text = $"{percent}% / {100 - percent}%";
    }

    internal async Task FlipCoinAsync()
    {
        if (IsFlipping || lifetime.IsCancellationRequested) return;
        // Both boxes must parse and sum to 100; an invalid edit in one box leaves the pair out of
        // step, and this check catches it.
        if (!int.TryParse(ShoveInput.Text, out var percent) || !int.TryParse(FoldInput.Text, out var fold) || percent is < 0 or > 100 || fold != 100 - percent)
        {
            OddsHint.Text = "Enter valid percentages totalling 100 before flipping.";
            return;
        }
        IsFlipping = true;
        FlipButton.IsEnabled = CoinFaceButton.IsEnabled = ShoveInput.IsEnabled = FoldInput.IsEnabled = false;
        CoinStatus.Text = "Flipping…";
        // The outcome is drawn before the animation: a roll of 0–99 below percent is a shove, so
        // 70 gives shove for rolls 0–69.
        var shove = WeightedCoin.IsShove(RandomNumberGenerator.GetInt32(100), percent);
        try
        {
            for (var flip = 0; flip < 6; flip++)
            {
                // Each half-turn slows by 12 ms: 65, 77, 89, 101, 113 and 125 ms, about 1.14 s
                // across both halves.
                var duration = 65 + flip * 12;
                CoinScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0.06, TimeSpan.FromMilliseconds(duration)));
                await Task.Delay(duration, lifetime.Token);
                // Faces alternate shove and fold on the early flips, and only the sixth flip shows
                // the drawn result.
                SetCoinFace(flip == 5 ? shove : flip % 2 == 0);
                CoinScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.06, 1, TimeSpan.FromMilliseconds(duration)));
                await Task.Delay(duration, lifetime.Token);
            }
            CoinStatus.Text = shove ? "Result: SHOVE" : "Result: FOLD";
        }
        catch (OperationCanceledException) { }
        finally
        {
            CoinScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CoinScale.ScaleX = 1;
            IsFlipping = false;
            FlipButton.IsEnabled = CoinFaceButton.IsEnabled = ShoveInput.IsEnabled = FoldInput.IsEnabled = true;
        }
    }

    private void SetCoinFace(bool shove)
    {
        CoinWord.Text = shove ? "SHOVE" : "FOLD";
        CoinSurface.Fill = new RadialGradientBrush(shove ? Color.FromRgb(255, 236, 175) : Color.FromRgb(187, 223, 255), shove ? Color.FromRgb(154, 105, 28) : Color.FromRgb(65, 120, 173)) { GradientOrigin = new Point(.3, .2) };
    }

    protected override void OnClosed(EventArgs e)
    {
        lifetime.Cancel();
        base.OnClosed(e);
    }

    private void DragBar(object sender, MouseButtonEventArgs e)
    {
        // A double-click asks the host to restore instead of starting a drag.
        if (e.ClickCount == 2) RestoreRequested?.Invoke(this, EventArgs.Empty);
        else if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    private void RestoreClicked(object sender, RoutedEventArgs e) => RestoreRequested?.Invoke(this, EventArgs.Empty);
    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
