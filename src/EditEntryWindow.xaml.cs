/*
 * Dialog for editing one entry. The constructor fills the fields from the entry, CurrencyChanged
 * picks the conversion rate for the chosen currency, and SaveClicked checks amount, rate and time,
 * then builds an edited copy and passes it to the caller's save delegate, closing only if that
 * returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace PokerSessionTracker;

public partial class EditEntryWindow : Window
{
    private readonly Entry original;
    private readonly Func<Entry, bool> save;
    private readonly Session session;
    /// <summary>
    /// AUD per unit of the chosen currency, set by CurrencyChanged and read by SaveClicked; null
    /// when no rate is known.
    /// </summary>
    private decimal? conversionRate;

    public EditEntryWindow(Entry entry, Session session, Func<Entry, bool> saveEntry)
    {
        InitializeComponent();
        original = entry; save = saveEntry; this.session = session;
        TimeHint.Text = "Local time · yyyy-MM-dd HH:mm:ss";
        TimeInput.Text = entry.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        TypeInput.SelectedValue = entry.Type.ToString();
        // A converted entry shows its foreign figure, otherwise the AUD amount.
        AmountInput.Text = (entry.ForeignAmount ?? entry.Amount).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // Appending the entry's own currency keeps it selectable even if the session list lacks
        // it; Distinct drops the duplicate when it is present.
        EntryCurrency.ItemsSource = session.CurrencyCodes.Append(entry.ForeignCurrency).Distinct();
        EntryCurrency.SelectedItem = entry.ForeignAmount == null ? "AUD" : entry.ForeignCurrency;
        Loaded += (_, _) => { AmountInput.Focus(); AmountInput.SelectAll(); };
    }
    private void CurrencyChanged(object sender, SelectionChangedEventArgs e)
    {
        // The fields are null until the constructor assigns them, so an earlier selection event is
        // ignored.
        if (original == null || session == null || EntryCurrency.SelectedItem is not string code) return;
        var sameConversion = original.ForeignAmount != null && original.ForeignCurrency == code;
        // Keeping the original currency reuses the entry's stored rate, so saving does not reprice
        // it at the session's current rate.
        conversionRate = sameConversion ? original.ForeignRate : session.GetRate(code)?.AudPerUnit;
        ConversionInfo.Text = code == "AUD" ? "Amount is already AUD." : conversionRate == null
            ? $"Set a {code} rate in the main tracker first."
            : $"1 {code} = {conversionRate:0.######} AUD" + (sameConversion ? " · original entry rate" : "");
    }
    private void SaveClicked(object sender, RoutedEventArgs e)
    {
        if (!Money.TryParse(AmountInput.Text, out decimal amount))
        {
            ErrorText.Text = "Enter a positive dollar amount with at most two decimal places.";
            AmountInput.Focus(); AmountInput.SelectAll();
            return;
        }
        var currency = EntryCurrency.SelectedItem as string ?? "AUD";
        bool foreign = currency != "AUD";
        var typedAmount = amount;
        // For a foreign currency, amount is replaced by the AUD result while typedAmount keeps the
        // figure as entered.
        if (foreign && !Money.TryToAud(typedAmount, conversionRate, out amount))
        {
            ErrorText.Text = "A valid rate and an AUD result between $0.01 and $999,999,999.99 are required.";
            return;
        }
        if (!SessionTime.TryParse(TimeInput.Text, out var time))
        {
            ErrorText.Text = "Enter a valid local date and time: yyyy-MM-dd HH:mm:ss.";
            return;
        }
        // If the time text is untouched, the original value is kept, preserving any sub-second
        // part lost in the formatted round trip.
        if (TimeInput.Text == original.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)) time = original.Time;
        // The copy clears the USD fields and sets source currency, typed amount and rate only for
        // foreign entries.
        var edited = original with { Time = time, Amount = amount, Type = Enum.Parse<EntryType>((string)TypeInput.SelectedValue),
            OriginalUsd = null, AppliedAudPerUsd = null,
            SourceCurrency = foreign ? currency : null,
            OriginalAmount = foreign ? typedAmount : null,
            AppliedRate = foreign ? conversionRate : null
        };
        if (save(edited)) DialogResult = true;
    }
}
