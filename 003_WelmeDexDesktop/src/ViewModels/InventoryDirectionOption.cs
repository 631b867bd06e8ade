/*
 * Lists the direction choices for an inventory document. Two presets share direction 30 and differ
 * only in the opening-stock flag.
 */
using System.Collections.Generic;



namespace WelmeDex.Desktop.ViewModels;



public sealed class InventoryDirectionOption

{

    public static IReadOnlyList<InventoryDirectionOption> Defaults { get; } =

    [

        new() { Name = "Nhập hàng", Direction = 30 },

        new() { Name = "Nhập tồn đầu kỳ", Direction = 30, IsOpeningStock = true },

        new() { Name = "Xuất / điều chỉnh giảm", Direction = 20 }

    ];



    public string Name { get; init; } = string.Empty;

    public int Direction { get; init; }

    public bool IsOpeningStock { get; init; }

    /// <summary>
    /// Only the opening-stock preset gets a prefilled note; the others start empty.
    /// </summary>
    public string DefaultNote => IsOpeningStock ? "Tồn đầu kỳ" : string.Empty;

}
