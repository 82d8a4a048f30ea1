namespace BelneZa.Assistant.Tests;

public class UpdateTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.0", true)]
    [InlineData("1.9.0", "1.9.0", false)]
    public void NewerVersionIsComparedNumerically(string latest, string current, bool available)
    {
        var result = AssistantUpdateService.Parse($$"""{"schemaVersion":1,"version":"{{latest}}"}""", current);
        Assert.Equal(new AssistantUpdateResult(latest, available), result);
    }

    [Theory]
    [InlineData("""{"schemaVersion":2,"version":"1.0.0"}""")]
    [InlineData("""{"schemaVersion":1,"version":"1.02.3"}""")]
    [InlineData("""{"schemaVersion":1,"version":"1.2"}""")]
    public void MalformedManifestIsRefused(string json) =>
        Assert.Throws<InvalidDataException>(() => AssistantUpdateService.Parse(json, "1.0.0"));
}
