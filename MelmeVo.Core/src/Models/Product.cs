/*
 * Init-only product data: a name and texts, a decimal price and original price with a currency
 * string, a UseDay count, enabled and promotion flags with their own day count, and an optional
 * payment URL.
 */
namespace MelmeVo.Core.Models;

public sealed class Product
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Tips { get; init; }
    public string? Description { get; init; }
    public decimal Price { get; init; }
    public string Currency { get; init; } = string.Empty;
    public decimal OriginalPrice { get; init; }
    public int UseDay { get; init; }
    public bool Enabled { get; init; }
    public bool IsPromotion { get; init; }
    public string? PromotionTitle { get; init; }
    public int PromotionUseDay { get; init; }
    public string? PayUrl { get; init; }
}
