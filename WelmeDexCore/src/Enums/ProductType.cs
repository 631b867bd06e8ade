namespace WelmeDex.Core.Enums;

/// <summary>
/// The fallback type of an order line whose product has no type; every other fallback in the code
/// uses 1 as well.
/// </summary>
public enum ProductType
{
    Goods = 1,
}
