/*
 * Handles sign-in with an emailed code, keeps the session token on disk encrypted for the current
 * Windows user, and decides whether the assistant may run. A caller first requests a code, then
 * verifies it, then calls RefreshAsync. RefreshAsync reads the account and its subscription,
 * fetches a signed license bound to this installation's random id and checks it against an
 * embedded RSA public key. All requests go through NewRequest and ReadAsync, which turn error
 * replies into HttpRequestException carrying the server's error text. Activity pings go through
 * App.ReportActivityAsync and are sent at most once successfully per session and kind.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace BelneZa.Assistant;
public sealed class AccessService : IAssistantAccessService, IDisposable
{
    internal const string BaseUrl = "https://belneza.com/member-api/";
    private readonly string installationId, publicKey;
    /// <summary>
    /// challenge carries the server's challenge from RequestCodeAsync to VerifyCodeAsync.
    /// analyticsSession records which session the cached ping tasks belong to.
    /// </summary>
    private string? session, challenge, analyticsSession;
    /// <summary>
    /// One cached ping task per kind. A task that finished with true suppresses further pings of
    /// that kind for the same session.
    /// </summary>
    private Task<bool>? launchReport, recognitionReport;
    private sealed record SavedSession(string Session, string Email);
    private DateTimeOffset licenseUntil;
    public string? Email { get; private set; }
    public bool IsSignedIn => !string.IsNullOrWhiteSpace(session);
    public DateTimeOffset SubscriptionUntil { get; private set; }
    /// <summary>Неизвестно только до первого ответа сервера после входа.</summary>
    public bool? HasPaidSubscription { get; private set; }
    /// <summary>
    /// Reads UtcNow on every call, so access lapses by itself once the earlier of the two dates
    /// passes, without another refresh.
    /// </summary>
    public bool HasAccess => licenseUntil > DateTimeOffset.UtcNow && SubscriptionUntil > DateTimeOffset.UtcNow;
    /// <summary>
    /// Every relative path below resolves against BaseUrl. A 10-second timeout surfaces as
    /// TaskCanceledException.
    /// </summary>
    private readonly HttpClient client = new() { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(10) };
    public AccessService()
    {
        Directory.CreateDirectory(Settings.Root);
        var idPath = Path.Combine(Settings.Root, "installation-id.txt");
        installationId = File.Exists(idPath) ? File.ReadAllText(idPath).Trim() : "";
        // A missing or malformed id is replaced with 48 lowercase hex characters from 24 random
        // bytes and saved. This keeps the license bound to the same installation across runs.
        if (!Regex.IsMatch(installationId, "^[a-zA-Z0-9_-]{16,80}$"))
        {
            installationId = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            File.WriteAllText(idPath, installationId);
        }
        // Without the embedded key the constructor throws, so no instance exists that cannot
        // verify licenses.
        using var stream = typeof(AccessService).Assembly.GetManifestResourceStream("BelneZa.Assistant.Assets.license-public.pem")
            ?? throw new InvalidOperationException("Публичный ключ BELNEZA не включён в сборку.");
        using var reader = new StreamReader(stream);
        publicKey = reader.ReadToEnd();
        var account = Path.Combine(Settings.Root, "account.dat");
        // A saved session that is unreadable, corrupted, written by another Windows user or not
        // valid JSON leaves the service signed out instead of failing startup.
        try
        {
            if (File.Exists(account))
            {
                var saved = JsonSerializer.Deserialize<SavedSession>(
                    ProtectedData.Unprotect(File.ReadAllBytes(account), null,
                        DataProtectionScope.CurrentUser));
                session = saved?.Session;
                Email = saved?.Email;
            }
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException) { }
    }
    public async Task RequestCodeAsync(string email)
    {
        var r = await SendAsync("auth/code", new { email = email.Trim() });
        // A second request replaces the stored challenge, so only the latest code can be verified.
        challenge = r.GetProperty("challenge").GetString();
    }
    public async Task VerifyCodeAsync(string code)
    {
        if (challenge is null) throw new InvalidOperationException("Сначала запроси код на почту.");
        // If this call throws, challenge stays set, so the user can retry with another code
        // without requesting a new one.
        var r = await SendAsync("auth/verify", new { challenge, code = code.Trim() });
        session = r.GetProperty("session").GetString();
        challenge = null;
        // The email is taken from the server's reply, not from the typed address. Session and
        // email are then saved encrypted so the next constructor restores the sign-in.
        var user = await GetAsync("me");
        Email = user.GetProperty("email").GetString();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new SavedSession(session!, Email!));
        File.WriteAllBytes(Path.Combine(Settings.Root, "account.dat"),
            ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser));
    }
    public async Task RefreshAsync()
    {
        // Reset before each refresh, so a failure before the account reply leaves the subscription
        // state unknown instead of stale.
        HasPaidSubscription = null;
        if (string.IsNullOrWhiteSpace(session)) throw new InvalidOperationException("Войди в аккаунт BELNEZA.");
        JsonElement user, sub, license;
        string payload, signature;
        DateTimeOffset subscriptionUntil, until;
        try
        {
            user = await GetAsync("me");
            Email = user.GetProperty("email").GetString();
            // The launch ping is sent only after the server has accepted the session.
            ReportActivity(recognition: false);
            sub = user.GetProperty("subscription");
            HasPaidSubscription = sub.GetProperty("active").GetBoolean();
            if (HasPaidSubscription == false)
                throw new InvalidOperationException("Активируй бесплатные 7 дней или продли доступ на belneza.com.");
            // Checks the active flag again and rejects a missing or past expiry, throwing
            // InvalidDataException.
            subscriptionUntil = ReadSubscriptionUntil(sub, DateTimeOffset.UtcNow);
            license = await SendAsync("license", new { installation = installationId }, true);
            payload = license.GetProperty("payload").GetString() ?? "";
            signature = license.GetProperty("signature").GetString() ?? "";
            until = VerifyLicense(payload, signature, installationId, publicKey, DateTimeOffset.UtcNow);
            // Both dates are assigned only after every check has passed. Any failure is caught
            // below, where both are cleared.
            SubscriptionUntil = subscriptionUntil;
            licenseUntil = until;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            ForgetSession();
            throw new InvalidOperationException("Войди в аккаунт BELNEZA ещё раз.", ex);
        }
        catch
        {
            // Истекшую или отклонённую подпись нельзя оставить в памяти из прежнего успешного обновления.
            licenseUntil = default; SubscriptionUntil = default;
            throw;
        }
    }

    public void ReportRecognition() => ReportActivity(recognition: true);

    private void ReportActivity(bool recognition)
    {
        var session = this.session;
        if (session is null) return;
        // A new sign-in changes the session, which clears both cached tasks so the new account
        // pings again.
        if (analyticsSession != session) { analyticsSession = session; launchReport = recognitionReport = null; }
        var pending = recognition ? recognitionReport : launchReport;
        // Успешно принятое сообщение повторно не отправляется, но временный сбой сети не заглушает ping навсегда.
        if (pending is not null && (!pending.IsCompleted || pending.IsCompletedSuccessfully && pending.Result)) return;
        if (recognition) recognitionReport = App.ReportActivityAsync(session, "recognition");
        else launchReport = App.ReportActivityAsync(session, "launch");
    }
    public async Task LogoutAsync()
    {
        // Network failures during logout are ignored, so the local session is cleared even
        // offline.
        try { if (session is not null) await SendAsync("auth/logout", new { }, true); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException) { }
        ForgetSession();
    }
    private void ForgetSession()
    {
        session = null; Email = null;
        licenseUntil = default; SubscriptionUntil = default;
        HasPaidSubscription = null; analyticsSession = null;
        launchReport = recognitionReport = null;
        var account = Path.Combine(Settings.Root, "account.dat");
        if (File.Exists(account)) File.Delete(account);
    }

    /// <summary>Читает срок доступа только из сервисного объекта <c>subscription</c>.</summary>
    public static DateTimeOffset ReadSubscriptionUntil(JsonElement subscription, DateTimeOffset now)
    {
        try
        {
            // expiresAt must be an integer count of milliseconds since the Unix epoch, and active
            // must be true.
            if (!subscription.GetProperty("active").GetBoolean() ||
                !subscription.GetProperty("expiresAt").TryGetInt64(out var expiresAt))
                throw new InvalidDataException("Не удалось подтвердить срок доступа к помощнику.");
            var until = DateTimeOffset.FromUnixTimeMilliseconds(expiresAt);
            if (until <= now) throw new InvalidDataException("Срок доступа к помощнику истёк.");
            return until;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or ArgumentException)
        { throw new InvalidDataException("Сервер вернул некорректный срок доступа к помощнику.", ex); }
    }
    public static DateTimeOffset VerifyLicense(string payload, string signature, string installation, string pem, DateTimeOffset now)
    {
        try
        {
            using var key = RSA.Create();
            key.ImportFromPem(pem);
            // The signature covers the ASCII bytes of the base64url payload text itself, not the
            // decoded JSON. It uses RSA with PKCS#1 v1.5 padding and SHA-256.
            if (!key.VerifyData(Encoding.ASCII.GetBytes(payload), Base64Url(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("Подпись доступа недействительна.");
            using var document = JsonDocument.Parse(Base64Url(payload));
            var root = document.RootElement;
            // The claims must name the expected issuer, feature and this installation, must not be
            // a test license, and must carry a non-blank subject.
            if (root.GetProperty("iss").GetString() != "belneza.com" ||
                root.GetProperty("feature").GetString() != "audio-assistant" ||
                root.GetProperty("installation").GetString() != installation ||
                root.GetProperty("test").GetBoolean() ||
                string.IsNullOrWhiteSpace(root.GetProperty("sub").GetString()))
                throw new InvalidDataException("Разрешение выписано для другой установки или услуги.");
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("iat").GetInt64());
            var until = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64());
            // iat and exp are Unix seconds, with up to two minutes of clock skew allowed for iat.
            // Lifetime is capped at one day: with iat=1000, exp=87400 passes, while exp=87401 is
            // rejected.
            if (issuedAt > now.AddMinutes(2) || until <= now || until > issuedAt.AddDays(1) || until <= issuedAt)
                throw new InvalidDataException("Срок разрешения истёк или некорректен.");
            return until;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or CryptographicException or ArgumentException)
        { throw new InvalidDataException("Некорректное разрешение BELNEZA.", ex); }
    }
    private static byte[] Base64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding. A 22-character input becomes 24 with "==", and a
        // 24-character input stays unchanged.
        return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
    }
    private async Task<JsonElement> GetAsync(string path)
    {
        using var request = NewRequest(HttpMethod.Get, path, true);
        return await ReadAsync(await client.SendAsync(request));
    }
    private async Task<JsonElement> SendAsync(string path, object body, bool authorized = false)
    {
        using var request = NewRequest(HttpMethod.Post, path, authorized);
        request.Content = JsonContent.Create(body);
        return await ReadAsync(await client.SendAsync(request));
    }
    private HttpRequestMessage NewRequest(HttpMethod method, string path, bool authorized)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Add("X-BELNEZA-Client", "desktop");
        // The bearer header is added only when both the flag is set and a session exists. GetAsync
        // always asks for it.
        if (authorized && session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        return request;
    }
    /// <summary>
    /// The body is parsed before the status check so the server's error text can be shown. Clone
    /// keeps the root usable after the document is disposed.
    /// </summary>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        using (response)
        {
            JsonDocument document;
            // An empty body also throws JsonException here and gets the same network message.
            try { document = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync()); }
            // Вместо JSON может прийти HTML-страница; показываем спокойное сетевое сообщение, не сырой парсер.
            catch (JsonException ex) { throw new HttpRequestException("Сервис BELNEZA пока не ответил. Попробуй ещё раз позже.", ex, response.StatusCode); }
            using (document)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var message = document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : null;
                    throw new HttpRequestException(message ?? "Не удалось проверить доступ BELNEZA.", null, response.StatusCode);
                }
                return document.RootElement.Clone();
            }
        }
    }
    public void Dispose() => client.Dispose();
}
