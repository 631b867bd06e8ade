/*
 * Debt ledger screen that turns view model requests into dialogs. Settlement requests open a
 * DebtSettlementDialog, and cancellation requests collect a reason and pass it back to CancelEntry
 * on the current view model.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class DebtLedgerView : UserControl
{
    public DebtLedgerView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is DebtLedgerViewModel oldViewModel)
        {
            oldViewModel.SettlementRequested -= ShowSettlementDialog;
            oldViewModel.CancellationRequested -= ShowCancellationDialog;
        }

        if (e.NewValue is DebtLedgerViewModel newViewModel)
        {
            newViewModel.SettlementRequested += ShowSettlementDialog;
            newViewModel.CancellationRequested += ShowCancellationDialog;
        }
    }

    private void ShowSettlementDialog(DebtSettlementViewModel viewModel)
    {
        var dialog = new DebtSettlementDialog(viewModel) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Reads the view model from DataContext at call time. CancelEntry runs only when the reason
    /// dialog returns true, which happens only after a non-blank reason is confirmed, so closing or
    /// cancelling the dialog leaves the entry untouched.
    /// </summary>
    private void ShowCancellationDialog(WelmeDex.Desktop.Services.RetailDebtEntryRecord entry)
    {
        if (DataContext is not DebtLedgerViewModel viewModel)
            return;

        var dialog = new DebtCancellationReasonDialog(entry.EntryNo) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
            viewModel.CancelEntry(entry, dialog.CancellationReason);
    }
}
