/*
 * Works out a retail order's discount from its line totals, taking the first case that matches in
 * a fixed order: no goods, discounts off, manual mode, outside the category date window, zero
 * percent, no eligible lines, and finally the category discount. Negative line totals count as
 * zero, and money amounts are rounded to whole units. Manual mode caps the entered amount at the
 * shop's maximum percent. Category mode uses the smaller of the category percent and the maximum
 * percent. It applies that rate only to lines whose category key the category settings accept.
 */
using WelmeDex.Core.Discounts;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.Services;

public static class RetailCategoryDiscountCalculator
{
    public static DiscountBreakdown Calculate(
        IEnumerable<RetailCategoryDiscountLine> lines,
        ShopSettings settings,
        RetailCategoryDiscountSettings categorySettings,
        decimal manualDiscountAmount = 0m,
        DateTime? now = null)
    {
        settings ??= new ShopSettings();
        categorySettings ??= new RetailCategoryDiscountSettings();

        // Materialized once because the lines are summed twice, once for the subtotal and once for
        // the eligible subtotal.
        var list = lines.ToArray();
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
            // Example: a subtotal of 200000 with a 10% maximum caps a manual 30000 at 20000, which
            // is reported as 10%.
            var maxAllowedAmount = RoundCurrency(subtotal * ClampPercent(settings.MaxDiscountPercent) / 100m);
            var finalManualDiscount = Math.Clamp(RoundCurrency(manualDiscountAmount), 0m, maxAllowedAmount);
            return new DiscountBreakdown(
                subtotal,
                subtotal,
                finalManualDiscount,
                Math.Max(0m, subtotal - finalManualDiscount),
                RoundPercent(finalManualDiscount * 100m / subtotal),
                false,
                true,
                finalManualDiscount > 0 ? "Áp dụng giảm giá thủ công." : "Không có giảm giá.");
        }

        if (!IsInDateRange(settings, now ?? DateTime.Now))
        {
            return new DiscountBreakdown(subtotal, 0, 0, subtotal, 0, true, true, "Giảm giá theo danh mục chưa trong thời gian hiệu lực.");
        }

        // The effective rate is the lower of the two percents, clamped to 0–100. For 15% against a
        // 10% cap, 150000 of eligible goods gives 15000 off.
        var percent = ClampPercent(Math.Min(settings.CategoryDiscountPercent, settings.MaxDiscountPercent));
        if (percent <= 0m)
        {
            return new DiscountBreakdown(subtotal, 0, 0, subtotal, 0, true, true, "Phần trăm giảm giá đang bằng 0.");
        }

        var eligibleSubtotal = RoundCurrency(list
            .Where(line => categorySettings.AppliesTo(line.CategoryKey))
            .Sum(line => Math.Max(0m, line.LineTotal)));
        if (eligibleSubtotal <= 0m)
        {
            return new DiscountBreakdown(subtotal, 0, 0, subtotal, percent, true, true, "Không có sản phẩm thuộc danh mục được giảm giá.");
        }

        // The discount is computed only from eligible lines but can never exceed the subtotal.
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

    /// <summary>
    /// Compares calendar dates only. Both bounds are inclusive, and a missing bound leaves that
    /// side open.
    /// </summary>
    public static bool IsInDateRange(ShopSettings settings, DateTime now)
    {
        var today = now.Date;
        if (settings.CategoryDiscountStartDate is { } start && today < start.Date)
        {
            return false;
        }

        return settings.CategoryDiscountEndDate is not { } end || today <= end.Date;
    }

    private static decimal ClampPercent(decimal value)
    {
        return Math.Clamp(value, 0m, 100m);
    }

    private static decimal RoundPercent(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    private static decimal RoundCurrency(decimal value)
    {
        // Rounds to whole units with halves going away from zero, so 12.5 becomes 13 and -12.5
        // becomes -13.
        return Math.Round(value, 0, MidpointRounding.AwayFromZero);
    }

    private static string NormalizeNote(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.Length <= 250 ? normalized : normalized[..250];
    }
}

public sealed record RetailCategoryDiscountLine(decimal LineTotal, string CategoryKey);
