/*
 * Works out an order's discount through a fixed order of checks: empty order, discounts off,
 * manual mode, category date window, zero percent, no eligible lines, then the category amount.
 * Money rounds to whole units and percents to two decimals, both away from zero. Negative line
 * totals count as zero throughout. Each early exit still returns a full breakdown with a status
 * text.
 */
using WelmeDex.Core.Models;

namespace WelmeDex.Core.Discounts;

public sealed record DiscountableLine(decimal LineTotal, int ProductType);

/// <summary>
/// IsDiscountAllowed echoes the setting. DiscountNote is filled only when a category discount
/// produces an amount above zero.
/// </summary>
public sealed record DiscountBreakdown(
    decimal Subtotal,
    decimal EligibleSubtotal,
    decimal DiscountAmount,
    decimal Total,
    decimal DiscountPercent,
    bool IsAutomaticCategoryDiscount,
    bool IsDiscountAllowed,
    string Status,
    string DiscountNote = "");

/// <summary>
/// An order's discount, in two modes: a manual amount capped by the shop's max percent, or the category
/// percent on the product types the shop picked (food, drink, other), inside its date window.
/// </summary>
public static class DiscountCalculator
{
    public static DiscountBreakdown Calculate(
        IEnumerable<DiscountableLine> lines,
        ShopSettings? settings,
        decimal manualDiscountAmount = 0m,
        DateTime? now = null)
    {
        // A null settings object falls back to a default ShopSettings, so callers may pass none.
        settings ??= new ShopSettings();
        var list = lines.ToArray();
        // Negative lines count as zero, so a correction line cannot shrink the base of a discount.
        var subtotal = RoundCurrency(list.Sum(line => Math.Max(0m, line.LineTotal)));
        if (subtotal <= 0m)
        {
            return new DiscountBreakdown(0, 0, 0, 0, 0, false, settings.AllowDiscount, "Đơn không có tiền hàng.");
        }

        if (!settings.AllowDiscount)
        {
            return new DiscountBreakdown(subtotal, 0, 0, subtotal, 0, false, false, "Chưa bật giảm giá.");
        }

        if (!settings.CategoryDiscountEnabled)
        {
            // Example of the manual cap: a subtotal of 250000 at a max of 10 percent allows 25000.
            // A typed 30000 becomes 25000, and a negative amount becomes 0.
            var maxAllowedAmount = RoundCurrency(subtotal * ClampPercent(settings.MaxDiscountPercent) / 100m);
            var manual = Math.Clamp(RoundCurrency(manualDiscountAmount), 0m, maxAllowedAmount);
            // The reported percent is derived back from the amount, so 25000 off 250000 gives
            // 10.00.
            return new DiscountBreakdown(
                subtotal,
                subtotal,
                manual,
                Math.Max(0m, subtotal - manual),
                RoundPercent(manual * 100m / subtotal),
                false,
                true,
                manual > 0 ? "Áp dụng giảm giá thủ công." : "Không có giảm giá.");
        }

        if (!IsInDateRange(settings, now ?? DateTime.Now))
        {
            return new DiscountBreakdown(subtotal, 0, 0, subtotal, 0, true, true, "Giảm giá theo danh mục chưa trong thời gian hiệu lực.");
        }

        // The category percent can never exceed the shop's max percent; a category of 15 with a
        // max of 10 gives 10.
        var percent = ClampPercent(Math.Min(settings.CategoryDiscountPercent, settings.MaxDiscountPercent));
        if (percent <= 0m)
        {
            return new DiscountBreakdown(subtotal, 0, 0, subtotal, 0, true, true, "Phần trăm giảm giá đang bằng 0.");
        }

        var eligibleSubtotal = RoundCurrency(list
            .Where(line => AppliesTo(settings, line.ProductType))
            .Sum(line => Math.Max(0m, line.LineTotal)));
        if (eligibleSubtotal <= 0m)
        {
            return new DiscountBreakdown(subtotal, 0, 0, subtotal, percent, true, true, "Không có sản phẩm thuộc danh mục được giảm giá.");
        }

        // Example: an eligible 120000 at 10 percent gives 12000 off. Taking the smaller value with
        // the subtotal keeps the amount from passing the whole order.
        var amount = Math.Min(subtotal, RoundCurrency(eligibleSubtotal * percent / 100m));
        var note = amount > 0 ? NormalizeNote(settings.CategoryDiscountNote) : string.Empty;
        return new DiscountBreakdown(
            subtotal,
            eligibleSubtotal,
            amount,
            Math.Max(0m, subtotal - amount),
            percent,
            true,
            true,
            "Áp dụng giảm giá theo danh mục sản phẩm.",
            note);
    }

    /// <summary>Both bounds are whole days and inclusive; a missing bound leaves that side open.</summary>
    public static bool IsInDateRange(ShopSettings settings, DateTime now)
    {
        var today = now.Date;
        if (settings.CategoryDiscountStartDate is { } start && today < start.Date)
        {
            return false;
        }

        // Only the date parts are compared, so any time on the end day still counts.
        return settings.CategoryDiscountEndDate is not { } end || today <= end.Date;
    }

    /// <summary>
    /// Normalized types other than food and drink all fall under the Other flag.
    /// </summary>
    private static bool AppliesTo(ShopSettings settings, int productType) => ProductTypes.Normalize(productType) switch
    {
        ProductTypes.Food => settings.CategoryDiscountFood,
        ProductTypes.Drink => settings.CategoryDiscountDrink,
        _ => settings.CategoryDiscountOther,
    };

    private static decimal ClampPercent(decimal value) => Math.Clamp(value, 0m, 100m);

    private static decimal RoundPercent(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static decimal RoundCurrency(decimal value) => Math.Round(value, 0, MidpointRounding.AwayFromZero);

    private static string NormalizeNote(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        // Notes over 250 characters are cut, not rejected.
        return normalized.Length <= 250 ? normalized : normalized[..250];
    }
}
