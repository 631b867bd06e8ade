using System.Collections.ObjectModel;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Services;

/// <summary>The columns an import sheet must hold, found by their header text.</summary>
public enum ProductImportColumn
{
    Name,
    Category,
    Unit
}

public sealed record ProductImportPreview(string FilePath, ObservableCollection<ProductImportRowViewModel> Rows);

public sealed record ProductImportCommitResult(int Imported, int Skipped, int Failed);
