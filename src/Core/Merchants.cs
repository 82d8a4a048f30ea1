namespace BelneZa.Assistant.Core;

/// <summary>
/// Trader catalogue entry. <see cref="ContactPrice"/> is optional and left empty when not known.
/// </summary>
public sealed record MerchantItem(int Id, string Name, int Rarity, int[] Size, string Image, long? ContactPrice = null);

public sealed record MerchantGroup(int Id, string Label, string Url, MerchantItem[] Items);
