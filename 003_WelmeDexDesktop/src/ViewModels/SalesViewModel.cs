using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// The café's point of sale: the zones, the tables of the chosen zone with their open orders, and the
/// catalogue the order screens may show. Orders, tickets and payments go through 006's services, as
/// the Mobile API's do.
/// </summary>
public partial class SalesViewModel : ObservableObject
{
    private readonly IZoneRepository _zoneRepo;
    private readonly ITableRepository _tableRepo;
    private readonly IProductRepository _productRepo;
    private readonly IOrderRepository _orderRepo;
    private readonly ICupLabelPrintStateRepository _cupLabelRepo;
    private readonly IKitchenPrintStateRepository _kitchenStateRepo;
    private readonly OrderMutationService _orderMutation;
    private readonly PaymentService _paymentService;
    private readonly PrintServiceFacade _printService;
    private bool _initialized;

    public ObservableCollection<Zone> Zones { get; } = [];
    public ObservableCollection<TableSummary> Tables { get; } = [];
    public ObservableCollection<ProductCategory> Categories { get; } = [];
    public ObservableCollection<Product> Products { get; } = [];

    [ObservableProperty] private Zone? _selectedZone;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>Raised when a sale moved stock (payment, cancelled lines).</summary>
    public event Action? InventoryChanged;

    /// <summary>Raised when orders changed, so invoices and reports reload.</summary>
    public event Action? OrderDataChanged;

    public SalesViewModel(
        IZoneRepository zoneRepo,
        ITableRepository tableRepo,
        IProductRepository productRepo,
        IOrderRepository orderRepo,
        ICupLabelPrintStateRepository cupLabelRepo,
        IKitchenPrintStateRepository kitchenStateRepo,
        OrderMutationService orderMutation,
        PaymentService paymentService,
        PrintServiceFacade printService)
    {
        _zoneRepo = zoneRepo;
        _tableRepo = tableRepo;
        _productRepo = productRepo;
        _orderRepo = orderRepo;
        _cupLabelRepo = cupLabelRepo;
        _kitchenStateRepo = kitchenStateRepo;
        _orderMutation = orderMutation;
        _paymentService = paymentService;
        _printService = printService;
        // Sales is the shell's first screen for most users, so it loads at once.
        EnsureInitialized();
    }

    /// <summary>Loads zones, tables and catalogue once; later visits keep what is shown.</summary>
    public void EnsureInitialized()
    {
        if (_initialized) return;
        RefreshStructure();
        RefreshCatalog();
        _initialized = true;
    }

    /// <summary>Reloads the zones (keeping the chosen one when it still exists) and its tables.</summary>
    public void RefreshStructure()
    {
        try
        {
            var selectedId = SelectedZone?.ExternalId;
            Zones.Clear();
            foreach (var zone in _zoneRepo.GetAll()) Zones.Add(zone);
            var next = Zones.FirstOrDefault(zone => zone.ExternalId == selectedId) ?? Zones.FirstOrDefault();
            if (ReferenceEquals(next, SelectedZone)) RefreshTables();
            else SelectedZone = next;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải sơ đồ bàn: " + ex.Message;
        }
    }

    /// <summary>Reloads the categories and products shown for ordering.</summary>
    public void RefreshCatalog()
    {
        try
        {
            Categories.Clear();
            foreach (var category in _productRepo.GetCategories(orderVisibleOnly: true)) Categories.Add(category);
            Products.Clear();
            foreach (var product in _productRepo.GetByCategory(0, orderVisibleOnly: true)) Products.Add(product);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải thực đơn: " + ex.Message;
        }
    }

    partial void OnSelectedZoneChanged(Zone? value) => RefreshTables();

    private void RefreshTables()
    {
        try
        {
            Tables.Clear();
            if (SelectedZone is null) return;
            foreach (var table in _tableRepo.GetSummariesByZone(SelectedZone.ExternalId)) Tables.Add(table);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải bàn: " + ex.Message;
        }
    }
}
