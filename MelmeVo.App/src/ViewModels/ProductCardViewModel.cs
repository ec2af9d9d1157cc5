/*
 * Builds a price card's display values from a Product. FromProduct splits the price into integer
 * and decimal parts, derives a discount percentage and a price per day, and adds localized
 * prefixes and suffixes. IsSelected is the only mutable state, and SelectionTag follows it for
 * binding.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using MelmeVo.App.Localization;
using MelmeVo.Core.Models;

namespace MelmeVo.App.ViewModels;

public partial class ProductCardViewModel : ObservableObject
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string PayUrl { get; init; }
    public string Currency { get; init; } = "¥";
    public string PriceInteger { get; init; } = "0";
    public string PriceDecimal { get; init; } = ".00";
    public string FormattedOriginalPrice { get; init; } = string.Empty;
    public string DiscountPercentage { get; init; } = string.Empty;
    public string PricePerDay { get; init; } = string.Empty;
    public string Tips { get; init; }
    public bool Enabled { get; init; }
    public bool IsPromotion { get; init; }
    public string PromotionTitle { get; init; }
    /// <summary>
    /// True only for a promotion that actually carries a non-blank title.
    /// </summary>
    public bool HasPromotionTitle => IsPromotion && !string.IsNullOrWhiteSpace(PromotionTitle);
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SelectionTag))] private bool _isSelected;
    /// <summary>
    /// Raised together with IsSelected through NotifyPropertyChangedFor, so bindings see the tag
    /// change.
    /// </summary>
    public string SelectionTag => IsSelected ? "Selected" : string.Empty;

    public static ProductCardViewModel FromProduct(Product p)
    {
        var cur = p.Currency;
        // The percentage's fraction is dropped rather than rounded, and a zero or negative
        // original price gives "0%" instead of dividing by zero.
        var discount = p.OriginalPrice > 0 ? $"{decimal.Truncate((p.OriginalPrice - p.Price) / p.OriginalPrice * 100)}%" : "0%";
        var perDaySuffix = Loc.S("product_per_day_suffix");
        // Base days and promotion days are added as long, so a large day count cannot overflow
        // int. For example, 30 plus 3 gives 33 days, and a price of 99 shows "3.00" between the
        // currency and the per-day suffix.
        var totalDays = (long)p.UseDay + p.PromotionUseDay;
        // When the total is zero or negative, the card shows "0.00" per day instead of dividing.
        var perDay = totalDays > 0
            ? cur + (p.Price / totalDays).ToString("F2", CultureInfo.InvariantCulture) + perDaySuffix
            : cur + "0.00" + perDaySuffix;
        return new ProductCardViewModel
        {
            Id = p.Id, Name = p.Name, Currency = cur,
            PriceInteger = p.Price.ToString("F2", CultureInfo.InvariantCulture).Split('.')[0],
            PriceDecimal = "." + p.Price.ToString("F2", CultureInfo.InvariantCulture).Split('.')[1],
            FormattedOriginalPrice = Loc.S("product_original_price_prefix") + cur + p.OriginalPrice.ToString("F2", CultureInfo.InvariantCulture),
            DiscountPercentage = discount,
            PricePerDay = perDay,
            PayUrl = p.PayUrl, Tips = p.Tips, Enabled = p.Enabled,
            IsPromotion = p.IsPromotion,
            PromotionTitle = p.PromotionTitle
        };
    }
}
