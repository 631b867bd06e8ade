/*
 * Holds one debt document's allocation as editable text and exposes the parsed decimal as Amount.
 * Every text change also announces Amount, so a listener sees the change whichever name it
 * watches.
 */
using WelmeDex.Core.Formatting;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels;

public sealed class DebtAllocationLineViewModel : ObservableObject
{
    private string _amountText = string.Empty;

    public DebtAllocationLineViewModel(RetailDebtDocumentRecord document)
    {
        Document = document;
    }

    public RetailDebtDocumentRecord Document { get; }

    public decimal Amount => MoneyFormatter.Parse(AmountText);

    public string AmountText
    {
        get => _amountText;
        set
        {
            // Null is stored as empty text, and Amount is re-announced only when the text actually
            // changed.
            if (SetProperty(ref _amountText, value is null ? string.Empty : value, nameof(AmountText)))
            {
                OnPropertyChanged(nameof(Amount));
            }
        }
    }

    public void SetAmount(decimal amount)
    {
        // A zero or negative amount leaves the box blank instead of showing a number.
        AmountText = amount <= 0m ? string.Empty : MoneyFormatter.FormatNumber(amount);
    }
}
