/*
 * Sends background analytics pings: one anonymous launch report at startup and session-bound
 * activity reports requested by AccessService, all tagged with one random id per process. Activity
 * reports wait for the launch report to finish, so the launch is sent first. ReportAsync returns a
 * bool that tells the caller whether a retry makes sense.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Windows;
namespace BelneZa.Assistant;

public partial class App : Application
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. The value stays fixed for the whole
    /// process.
    /// </summary>
    private static readonly string LaunchId = Guid.NewGuid().ToString("N");
    private static readonly HttpClient Analytics = new() { BaseAddress = new Uri("https://belneza.com/member-api/"), Timeout = TimeSpan.FromSeconds(5) };
    private static Task initialReport = Task.CompletedTask;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        initialReport = ReportAsync("assistant/launch", new { launchId = LaunchId });
    }

    internal static async Task<bool> ReportActivityAsync(string session, string kind)
    {
        // initialReport is a completed task until OnStartup runs. ReportAsync catches its network
        // and cancellation exceptions, so awaiting it here does not throw for those.
        await initialReport.ConfigureAwait(false);
        return await ReportAsync("assistant/activity", new { launchId = LaunchId, kind }, session).ConfigureAwait(false);
    }

    private static async Task<bool> ReportAsync(string path, object payload, string? session = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Headers.Add("X-BELNEZA-Client", "desktop");
        if (session is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        request.Content = JsonContent.Create(payload);
        try
        {
            // ResponseHeadersRead is enough because only the status code is used and the body is
            // never read.
            using var response = await Analytics.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // Фоновый ping не имеет канала ручной проверки: временный 5xx, 408 и 429 повторяются при следующем состоянии UI.
            int status = (int)response.StatusCode;
            // True means "do not retry". For example, 200 or 401 returns true, while 408, 429 or
            // 503 returns false.
            return response.IsSuccessStatusCode || (status >= 400 && status < 500 && status != 408 && status != 429);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { return false; }
    }
}
