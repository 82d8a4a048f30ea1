/*
 * Checks a published manifest for a newer assistant version. CheckAsync fetches the manifest with
 * a timestamp query and no-cache headers, throws on a non-success status, and hands the body to
 * Parse. Parse validates the schema and version format and compares the result numerically with
 * the assembly's three-part version.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelneZa.Assistant;

/// <summary>Результат проверки манифеста обновлений.</summary>
public sealed record AssistantUpdateResult(string LatestVersion, bool UpdateAvailable);

/// <summary>Читает и проверяет версионный манифест обновлений.</summary>
public sealed class AssistantUpdateService : IDisposable
{
    public const string ManifestUrl = "https://belneza.com/downloads/assistant-latest.json";
    public const string DownloadPage = "https://belneza.com/arena-breakout-infinite/assistant";

    private readonly HttpClient http;

    /// <summary>
    /// Throws if the assembly has no version. ToString(3) keeps only major.minor.build.
    /// </summary>
    public static string CurrentVersion
        => typeof(App).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// An injected client is disposed by this service as well, so the caller hands over ownership.
    /// </summary>
    public AssistantUpdateService(HttpClient? http = null)
        => this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    public async Task<AssistantUpdateResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            ManifestUrl + "?check=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return Parse(await response.Content.ReadAsStringAsync(cancellationToken), CurrentVersion);
    }

    /// <summary>Принимает только манифест schemaVersion 1.</summary>
    public static AssistantUpdateResult Parse(string json, string currentVersion)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Anything other than an object with an integer schemaVersion of 1 and a string version is
        // rejected.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("schemaVersion", out var schema) ||
            schema.ValueKind != JsonValueKind.Number ||
            !schema.TryGetInt32(out var schemaVersion) || schemaVersion != 1 ||
            !root.TryGetProperty("version", out var versionProperty) ||
            versionProperty.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Некорректные данные обновления.");

        var latest = versionProperty.GetString()!;
        // Requires exactly three parts of up to five digits with no leading zeros: "1.2.3" passes,
        // while "01.2.3", "1.2" or a trailing newline fails. Version then compares parts
        // numerically, so 1.10.0 counts as newer than 1.9.0.
        if (!Regex.IsMatch(latest, @"\A(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})\z",
                RegexOptions.CultureInvariant) ||
            !Version.TryParse(latest, out var latestVersion) ||
            !Version.TryParse(currentVersion, out var installedVersion))
            throw new InvalidDataException("Некорректный номер версии.");

        // An equal or older published version reports no update.
        return new AssistantUpdateResult(latest, latestVersion > installedVersion);
    }

    public void Dispose() => http.Dispose();
}
