using BelneZa.Assistant.Core;

namespace BelneZa.Assistant.Tests;

public class RecognitionSelectionTests
{
    private static MatchResult Result(string group, bool needsConfirmation = false) =>
        new(group, 0.1, true, Groups: [group], NeedsConfirmation: needsConfirmation);

    private static TimeSpan At(double seconds) => TimeSpan.FromSeconds(seconds);

    [Fact]
    public void CooldownsRefuseQuickChangesAndRepeats()
    {
        var selection = new RecognitionSelection();
        Assert.True(selection.TryAccept(Result("EEG"), At(0)));
        Assert.False(selection.TryAccept(Result("Gem Necklace"), At(0.1)));
        Assert.False(selection.TryAccept(Result("EEG"), At(2)));
        Assert.True(selection.TryAccept(Result("Gem Necklace"), At(2.1)));
        Assert.True(selection.TryAccept(Result("Gem Necklace"), At(5.2)));
    }

    [Fact]
    public void UnsureResultPassesOnlyWhenConfirmedWithinASecond()
    {
        var selection = new RecognitionSelection();
        Assert.False(selection.TryAccept(Result("EEG", true), At(0)));
        Assert.False(selection.TryAccept(Result("EEG", true), At(1.5)));
        Assert.True(selection.TryAccept(Result("EEG", true), At(2)));
    }
}

public class MerchantCatalogTests
{
    private static readonly MerchantItem Shared = new(103, "Shared", 1, [1, 1], "Images/shared.png");

    private static readonly MerchantCatalog Catalog = new(1, "1", "", "",
    [
        new(1, "Gem Necklace", "", [new(101, "Gem Necklace", 5, [1, 1], "Images/gem.png"), Shared]),
        new(2, "EEG", "", [new(201, "Monitor Cable", 2, [1, 2], "Images/cable.png"), new(202, "Amplifier", 5, [1, 1], "Images/amp.png"), Shared])
    ]);

    [Theory]
    [InlineData("eeg", "EEG")]
    [InlineData("1", "Gem Necklace")]
    [InlineData(" ЭЭГ ", "EEG")]
    [InlineData("monitor cable", "EEG")]
    [InlineData("Shared", null)]
    public void ResolveGroupNameFindsOneGroup(string name, string? label) =>
        Assert.Equal(label, Catalog.ResolveGroupName(name));

    [Fact]
    public void SizeGroupsOrderBySlotsThenRarityThenName()
    {
        var sizes = MerchantSizeGroups.Create(Catalog.Groups);
        Assert.Equal([("2 слота · 1×2", "Monitor Cable"), ("1 ячейка · 1×1", "Amplifier, Gem Necklace, Shared")],
            sizes.Select(size => (size.Label, string.Join(", ", size.Items.Select(item => item.Name)))));
        Assert.Equal("6 слотов · 2×3", new MerchantSizeGroup(2, 3, []).Label);
    }
}
