/*
 * Backs a preview screen for a product import: it wraps rows already parsed from a file, keeps a
 * summary of their states and imports every row that is still importable. Each
 * ProductImportRowViewModel holds one sheet row's raw and parsed values plus status flags. Its
 * Mark methods set the flags, the status text and the message together, so CanImport follows from
 * them. Import passes Rows to ProductImportService.ImportRows, then rebuilds the summary and
 * re-raises CanImport and the command's state. Imported and CloseRequested let the hosting view
 * react to these steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class ProductImportPreviewViewModel : ObservableObject
{
    private readonly ProductImportService _service;

    public ProductImportPreviewViewModel(ProductImportPreview preview, ProductImportService service)
    {
        _service = service;
        FilePath = preview.FilePath;
        // Shares the preview's collection instance rather than copying it. RefreshSummary then
        // runs so Summary is filled before the view first binds.
        Rows = preview.Rows;
        RefreshSummary();
    }

    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public ObservableCollection<ProductImportRowViewModel> Rows { get; }
    public bool HasResultMessage => !string.IsNullOrWhiteSpace(ResultMessage);
    /// <summary>
    /// Computed on each read and raises no change notice of its own, so code that changes row flags
    /// must raise it and re-query ImportCommand, as Import does.
    /// </summary>
    public bool CanImport => Rows.Any(item => item.CanImport);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResultMessage))]
    private string _resultMessage = string.Empty;

    [ObservableProperty]
    private string _summary = string.Empty;

    public event Action? Imported;
    public event Action? CloseRequested;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private void Import()
    {
        // The service gets the same row objects the grid shows. Its counts feed only the result
        // message, while Summary is recounted from the rows' flags.
        var result = _service.ImportRows(Rows);
        ResultMessage = $"Đã import {result.Imported} sản phẩm, bỏ qua {result.Skipped}, lỗi {result.Failed}.";
        RefreshSummary();
        // Row flags may have changed during the import, so both this property and the command's
        // CanExecute are re-evaluated; without this the command state would not follow the rows.
        OnPropertyChanged(nameof(CanImport));
        ImportCommand.NotifyCanExecuteChanged();
        // Raised last, after the message and summary are updated, so handlers see the final state.
        Imported?.Invoke();
    }

    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke();
    }

    private void RefreshSummary()
    {
        // Skipped rows have IsDuplicate set, so they fall under the duplicate/skip count, and
        // invalid rows have IsFailed set, so they count as errors. For example, 10 rows with 7
        // ready, 2 skipped and 1 invalid give ready 7, duplicate 2, failed 1, imported 0.
        var ready = Rows.Count(item => item.CanImport);
        var duplicate = Rows.Count(item => item.IsDuplicate);
        var failed = Rows.Count(item => item.IsFailed);
        var imported = Rows.Count(item => item.IsImported);
        Summary = $"Tổng {Rows.Count} dòng. Sẵn sàng import: {ready}. Trùng/bỏ qua: {duplicate}. Lỗi: {failed}. Đã import: {imported}.";
    }
}

public partial class ProductImportRowViewModel : ObservableObject
{
    public int RowNumber { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    // The café sheet's product type and prices, as read and as parsed.
    public string ProductTypeText { get; init; } = string.Empty;
    public string RawPrice { get; init; } = string.Empty;
    public string RawImportPrice { get; init; } = string.Empty;
    public string RawPrice2 { get; init; } = string.Empty;
    public string RawPrice3 { get; init; } = string.Empty;
    public string RawPrice4 { get; init; } = string.Empty;
    public int ProductType { get; set; }
    public string ProductTypeName { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal ImportPrice { get; set; }
    public decimal Price2 { get; set; }
    public decimal Price3 { get; set; }
    public decimal Price4 { get; set; }
    public bool WillCreateCategory { get; set; }
    public bool WillCreateUnit { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanImport))]
    private bool _isValid;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanImport))]
    private bool _isDuplicate;

    [ObservableProperty]
    private bool _isImported;

    [ObservableProperty]
    private bool _isFailed;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>
    /// MarkReady clears the duplicate and failed flags but leaves IsImported set, so an already
    /// imported row stays blocked.
    /// </summary>
    public bool CanImport => IsValid && !IsDuplicate && !IsImported && !IsFailed;

    public void MarkReady()
    {
        IsValid = true;
        IsDuplicate = false;
        IsFailed = false;
        Status = "Sẵn sàng";
        var extras = new List<string>();
        if (WillCreateCategory) extras.Add("Sẽ tạo nhóm mới");
        if (WillCreateUnit) extras.Add("Sẽ tạo đơn vị mới");
        // With both creation flags set, the message joins the two notes with "; ". With neither
        // flag set, it is "Hợp lệ".
        Message = extras.Count == 0 ? "Hợp lệ" : string.Join("; ", extras);
    }

    public void MarkInvalid(string message)
    {
        IsValid = false;
        IsDuplicate = false;
        IsFailed = true;
        Status = "Lỗi";
        Message = message;
    }

    public void MarkDuplicate(string message)
    {
        IsValid = false;
        IsDuplicate = true;
        IsFailed = false;
        Status = "Trùng";
        Message = message;
    }

    public void MarkSkipped(string message)
    {
        IsValid = false;
        // Skipped rows reuse the duplicate flag, so they are kept out of the import and counted
        // with duplicates; only Status tells them apart.
        IsDuplicate = true;
        IsFailed = false;
        Status = "Bỏ qua";
        Message = message;
    }

    public void MarkImported()
    {
        IsImported = true;
        IsValid = false;
        IsDuplicate = false;
        IsFailed = false;
        Status = "Đã import";
        Message = "Đã thêm vào danh mục sản phẩm";
    }

    public void MarkFailed(string message)
    {
        // Unlike MarkInvalid, it leaves IsDuplicate as it was.
        IsValid = false;
        IsFailed = true;
        Status = "Lỗi";
        Message = message;
    }
}
