/*
 * Groups two debt ledgers that share one data service, one for "RECEIVABLE" and one for "PAYABLE";
 * Load refreshes receivables first, then payables.
 */
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public sealed class DebtManagementViewModel
{
    public DebtLedgerViewModel Receivables { get; }
    public DebtLedgerViewModel Payables { get; }

    public DebtManagementViewModel(RetailDebtDataService service)
    {
        Receivables = new DebtLedgerViewModel(service, "RECEIVABLE");
        Payables = new DebtLedgerViewModel(service, "PAYABLE");
    }

    public void Load()
    {
        Receivables.Load();
        Payables.Load();
    }
}
