/*
 * Loads the merchant catalog from Catalog/merchant.json in the application directory and maps
 * user-typed text to a group label. Load returns null when the file is absent and throws when the
 * schema version is not 1 or groups are missing. ResolveGroupName checks aliases, then group label
 * or id, then a unique item name.
 */
using System.IO;
using System.Text.Json;

namespace BelneZa.Assistant.Core;

public sealed record MerchantCatalog(
    int SchemaVersion,
    string Version,
    string SourceHash,
    string Source,
    MerchantGroup[] Groups)
{
    public static string Root => Path.Combine(AppContext.BaseDirectory, "Catalog");

    public string? ResolveGroupName(string value)
    {
        // The input is trimmed first, and the Russian aliases are matched without regard to case.
        var name = value.Trim();
        if (name.Equals("бусы", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("ожерелье", StringComparison.OrdinalIgnoreCase))
            name = "Gem Necklace";
        else if (name.Equals("ЭЭГ", StringComparison.OrdinalIgnoreCase))
            name = "EEG";

        // Labels match without regard to case, but the id is matched as its plain string form, so
        // "07" does not match id 7.
        var group = Groups.FirstOrDefault(group =>
            group.Label.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            group.Id.ToString() == name);
        if (group is not null) return group.Label;

        // As a fallback, the label is returned only when exactly one group holds an item of that
        // name; no match or several matches give null.
        var matches = Groups
            .Where(group => group.Items.Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        return matches.Length == 1 ? matches[0].Label : null;
    }

    public static MerchantCatalog? Load()
    {
        var path = Path.Combine(Root, "merchant.json");
        if (!File.Exists(path)) return null;

        // Property names match without regard to case.
        var catalog = JsonSerializer.Deserialize<MerchantCatalog>(
            File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (catalog is null || catalog.SchemaVersion != 1 || catalog.Groups is null)
            throw new InvalidDataException("Неизвестный формат каталога торговца.");

        return catalog;
    }
}
