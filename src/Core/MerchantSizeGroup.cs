/*
 * Describes a set of items that share one footprint and labels it, for example "6 слотов · 2×3",
 * with the Russian slot word chosen by the count.
 */
namespace BelneZa.Assistant.Core;

public sealed record MerchantSizeGroup(int Width, int Height, MerchantItem[] Items)
{
    public int SlotCount => Width * Height;

    public string Label => $"{SlotCount} {SlotWord(SlotCount)} · {Width}×{Height}";

    private static string SlotWord(int count) => count switch
    {
        1 => "ячейка",
        2 or 3 or 4 => "слота",
        _ => "слотов"
    };
}
