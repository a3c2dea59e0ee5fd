/*
 * Dialog for saving how many AUD one unit of a foreign currency is worth. Picking a code or
 * leaving the box loads its saved rate and entry time. Save checks code and rate before passing
 * them to the caller's delegate, closing only on success. Another button opens a currency
 * converter in the browser.
 */
using System.Windows;
using System.Windows.Controls;

namespace PokerSessionTracker;

public partial class ExchangeRateWindow : Window
{
    private readonly Func<string, decimal, bool> save;
    private readonly Session session;
    /// <summary>
    /// Last code loaded; LoadCurrency skips a repeat so a rate typed for that code is not
    /// overwritten.
    /// </summary>
    private string loadedCode = "";

    public ExchangeRateWindow(Session session, Func<string, decimal, bool> saveRate)
    {
        InitializeComponent();
        save = saveRate; this.session = session;
        CurrencyInput.ItemsSource = session.CurrencyCodes.Where(code => code != "AUD");
        CurrencyInput.Text = session.SelectedCurrency;
        LoadCurrency(session.SelectedCurrency);
        Loaded += (_, _) => { RateInput.Focus(); RateInput.SelectAll(); };
    }
    private void CurrencyChanged(object sender, SelectionChangedEventArgs e)
    {
        // The session null check skips selection events that fire before the constructor assigns
        // it.
        if (session != null && CurrencyInput.SelectedItem is string code) LoadCurrency(code);
    }
    private void CurrencyLostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Normalising lets a typed code such as " usd" match the stored "USD".
        LoadCurrency(CurrencyInput.Text.Trim().ToUpperInvariant());
    }
    private void LoadCurrency(string code)
    {
        if (code == loadedCode) return;
        loadedCode = code;
        var rate = session.GetRate(code);
        // Shows up to six decimals with no trailing zeros, so 0.650000 appears as 0.65; blank when
        // nothing is saved.
        RateInput.Text = rate?.AudPerUnit.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        RateLabel.Text = $"1 {code} = how many AUD?";
        RateInfo.Text = rate == null ? "No conversion rate saved yet." : "Rate entered " + rate.SetAt.ToLocalTime().ToString("dd MMM yyyy HH:mm");
    }
    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        var code = CurrencyInput.Text.Trim().ToUpperInvariant();
        // AUD is refused because every rate is expressed in AUD.
        if (!Currencies.IsValid(code) || code == "AUD")
        {
            ErrorText.Text = "Choose a foreign currency code, such as USD, EUR or GBP.";
            return;
        }
        if (!Money.TryParseRate(RateInput.Text, out decimal rate))
        {
            ErrorText.Text = "Enter a positive rate up to 1,000, with at most six decimal places.";
            RateInput.Focus();
            return;
        }
        if (save(code, rate)) DialogResult = true;
    }
    private void XeClicked(object sender, RoutedEventArgs e)
    {
        var code = CurrencyInput.Text.Trim().ToUpperInvariant();
        if (!Currencies.IsValid(code)) { ErrorText.Text = "Select a currency first."; return; }
        // Only Win32Exception and InvalidOperationException are caught and reported; other
        // failures propagate.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                $"https://www.xe.com/currencyconverter/convert/?Amount=1&From={code}&To=AUD") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ErrorText.Text = "Could not open the browser. Visit xe.com to check the selected currency's AUD rate.";
        }
    }
}
