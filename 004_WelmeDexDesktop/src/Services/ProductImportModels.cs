using System.Collections.ObjectModel;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Services;

/// <summary>The columns an import sheet must hold, found by their header text.</summary>
public enum ProductImportColumn
{
    Name,
    Category,
    Unit,
    ProductType,
    Price,
    ImportPrice,
    Price2,
    Price3,
    Price4
}

public sealed record ProductImportPreview(string FilePath, ObservableCollection<ProductImportRowViewModel> Rows);

public sealed record ProductImportCommitResult(int Imported, int Skipped, int Failed);
