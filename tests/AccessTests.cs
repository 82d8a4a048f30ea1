namespace BelneZa.Assistant.Tests;

public class AccessTests
{
    [Fact]
    public void ShippedPublicKeyRefusesMadeUpLicence()
    {
        using var stream = typeof(AccessService).Assembly.GetManifestResourceStream("BelneZa.Assistant.Assets.license-public.pem");
        Assert.NotNull(stream);
        var pem = new StreamReader(stream).ReadToEnd();
        var now = DateTimeOffset.UtcNow;
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $$"""{"iss":"belneza.com","feature":"audio-assistant","installation":"0123456789abcdef","test":false,"sub":"user","iat":{{now.ToUnixTimeSeconds()}},"exp":{{now.AddHours(1).ToUnixTimeSeconds()}}}"""));
        var signature = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(256));
        Assert.Throws<InvalidDataException>(() => AccessService.VerifyLicense(payload, signature, "0123456789abcdef", pem, now));
    }
}
