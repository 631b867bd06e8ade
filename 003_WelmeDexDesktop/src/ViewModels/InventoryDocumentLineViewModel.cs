/*
 * Wraps an InventoryDocumentLine for editing. Each setter writes straight into the wrapped line
 * and then raises change notifications for the property and for every display string derived from
 * it. Numeric setters clamp negatives to zero, and stock mode is normalized by InventoryStockModes
 * instead. A setter returns early when the value is unchanged, so repeated input raises no
 * notifications. The text properties parse through MoneyFormatter and then go through the numeric
 * setters, so typed input is clamped and notified the same way.
 */
using System;

using WelmeDex.Core.Formatting;

using WelmeDex.Core.Models.Inventory;



namespace WelmeDex.Desktop.ViewModels;



public class InventoryDocumentLineViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject

{

    public InventoryDocumentLineViewModel(InventoryDocumentLine line)
    {
        // The line is a class instance held by reference, so edits made here change the caller's
        // object.
        Line = line;
    }

    

    public InventoryDocumentLine Line { get; }



    public string ProductExternalId => Line.ProductExternalId;

    public string ProductName => Line.ProductName;

    public string UnitName => Line.UnitName;



    public decimal Quantity

    {

        get => Line.Quantity;

        set

        {

            // A negative entry such as -3 is stored as 0.
            var nextValue = Math.Max(0m, value);

            // This comparison runs after clamping, so entering -3 when the quantity is already 0
            // changes nothing and raises nothing.
            if (Line.Quantity == nextValue)

            {

                return;

            }



            Line.Quantity = nextValue;

            OnPropertyChanged();

            OnPropertyChanged(nameof(QuantityDisplay));

            OnPropertyChanged(nameof(QuantityText));

            // LineTotal is read from Line rather than stored here, so it and its display text must
            // be re-raised whenever quantity or unit price changes.
            OnPropertyChanged(nameof(LineTotal));

            OnPropertyChanged(nameof(LineTotalDisplay));

        }

    }

    public string QuantityText

    {

        get => MoneyFormatter.FormatQuantity(Quantity);

        // Parsed text goes through the Quantity setter, so clamping and notifications apply to
        // typed input too.
        set => Quantity = MoneyFormatter.ParseQuantity(value);

    }



    public decimal UnitPrice

    {

        get => Line.UnitPrice;

        set

        {

            var nextValue = Math.Max(0m, value);

            if (Line.UnitPrice == nextValue)

            {

                return;

            }



            Line.UnitPrice = nextValue;

            OnPropertyChanged();

            OnPropertyChanged(nameof(UnitPriceDisplay));

            OnPropertyChanged(nameof(LineTotal));

            OnPropertyChanged(nameof(LineTotalDisplay));

        }

    }

    public decimal SalePrice

    {

        get => Line.SalePrice;

        set

        {

            var nextValue = Math.Max(0m, value);

            if (Line.SalePrice == nextValue)

            {

                return;

            }



            Line.SalePrice = nextValue;

            OnPropertyChanged();

            // Unlike unit price, a sale price change re-raises only its own display and not the
            // line total.
            OnPropertyChanged(nameof(SalePriceDisplay));

        }

    }

    public decimal LineTotal => Line.LineTotal;

    public decimal CurrentStock

    {

        get => Line.CurrentStock;

        set

        {

            var nextValue = Math.Max(0m, value);

            if (Line.CurrentStock == nextValue)

            {

                return;

            }



            Line.CurrentStock = nextValue;

            OnPropertyChanged();

            OnPropertyChanged(nameof(CurrentStockDisplay));

        }

    }



    public int StockMode

    {

        get => Line.StockMode;

        set

        {

            // Normalization replaces the zero clamp used by the other setters; InventoryStockModes
            // decides how out-of-range values are mapped.
            var nextValue = InventoryStockModes.Normalize(value);

            if (Line.StockMode == nextValue)

            {

                return;

            }



            Line.StockMode = nextValue;

            OnPropertyChanged();

            // StockModeName reads Line.StockMode, so it is raised only after the new mode has been
            // stored.
            OnPropertyChanged(nameof(StockModeName));

        }

    }



    public string StockModeName => InventoryStockModes.GetName(Line.StockMode);

    public decimal MinStock

    {

        get => Line.MinStock;

        set

        {

            var nextValue = Math.Max(0m, value);

            if (Line.MinStock == nextValue)

            {

                return;

            }



            Line.MinStock = nextValue;

            OnPropertyChanged();

            OnPropertyChanged(nameof(MinStockDisplay));

            OnPropertyChanged(nameof(MinStockText));

        }

    }

    public string MinStockText

    {

        get => MoneyFormatter.FormatQuantity(MinStock);

        // As with QuantityText, the text is parsed and then clamped and notified by the MinStock
        // setter.
        set => MinStock = MoneyFormatter.ParseQuantity(value);

    }

    public string QuantityDisplay => MoneyFormatter.FormatQuantity(Quantity);

    public string UnitPriceDisplay => MoneyFormatter.FormatCurrency(UnitPrice);

    public string SalePriceDisplay => MoneyFormatter.FormatCurrency(SalePrice);

    public string LineTotalDisplay => MoneyFormatter.FormatCurrency(LineTotal);

    public string CurrentStockDisplay => MoneyFormatter.FormatQuantity(CurrentStock);

    public string MinStockDisplay => MoneyFormatter.FormatQuantity(MinStock);

    /// <summary>
    /// Note is read-only here and never raises a change notification.
    /// </summary>
    public string Note => Line.Note;

}
