using System.Text.Json;
using BelneZa.Assistant.Core;

namespace BelneZa.Assistant.Tests;

public class AccessTests
{
    [Fact]
    public void ShippedPublicKeyRefusesMadeUpLicence()
    {
        using var stream = typeof(AccessService).Assembly.GetManifestResourceStream("BelneZa.Assistant.Assets.license-public.pem");
        Assert.NotNull(stream);
        var pem = new StreamReader(stream).ReadToEnd();
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", pem);
        var now = DateTimeOffset.UtcNow;
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $$"""{"iss":"belneza.com","feature":"audio-assistant","installation":"0123456789abcdef","test":false,"sub":"user","iat":{{now.ToUnixTimeSeconds()}},"exp":{{now.AddHours(1).ToUnixTimeSeconds()}}}"""));
        var signature = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(256));
        Assert.Throws<InvalidDataException>(() => AccessService.VerifyLicense(payload, signature, "0123456789abcdef", pem, now));
    }
}

public class AccessGateTests
{
    [Theory]
    [InlineData(true, true, true, null, AssistantAccessView.Workspace)]
    [InlineData(false, false, true, null, AssistantAccessView.Checking)]
    [InlineData(false, false, false, null, AssistantAccessView.SignIn)]
    [InlineData(true, false, false, false, AssistantAccessView.Subscription)]
    [InlineData(true, false, false, null, AssistantAccessView.Unavailable)]
    public void ResolveKeepsItsOrder(bool signedIn, bool licensed, bool checking, bool? paid, AssistantAccessView view) =>
        Assert.Equal(view, AssistantAccessPresentation.Resolve(signedIn, licensed, checking, paid));

    [Theory]
    [InlineData(-1, "Срок доступа истёк")]
    [InlineData(98_400, "Осталось: 1 дн. 3 ч.")]
    [InlineData(7_500, "Осталось: 2 ч. 5 мин.")]
    [InlineData(2_700, "Осталось: 45 мин.")]
    [InlineData(45, "Осталось: меньше минуты")]
    public void DescribeSubscriptionTellsWhatIsLeft(int seconds, string ending)
    {
        var now = DateTimeOffset.UtcNow;
        Assert.EndsWith(ending, AssistantAccessPresentation.DescribeSubscription(now.AddSeconds(seconds), now));
    }

    [Theory]
    [InlineData("""{"active":false,"expiresAt":4102444800000}""")]
    [InlineData("""{"active":true}""")]
    [InlineData("""{"active":true,"expiresAt":946684800000}""")]
    public void ReadSubscriptionUntilRefusesNoFutureDate(string json) =>
        Assert.Throws<InvalidDataException>(() => AccessService.ReadSubscriptionUntil(JsonDocument.Parse(json).RootElement, DateTimeOffset.UtcNow));

    [Fact]
    public void ReadSubscriptionUntilReturnsFutureDate() =>
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(4102444800000),
            AccessService.ReadSubscriptionUntil(JsonDocument.Parse("""{"active":true,"expiresAt":4102444800000}""").RootElement, DateTimeOffset.UtcNow));
}
