namespace BelneZa.Assistant;

/// <summary>The account, subscription and licence state that MainWindow gates the workspace on.</summary>
public interface IAssistantAccessService : IDisposable
{
    string? Email { get; }
    bool IsSignedIn { get; }
    bool HasAccess { get; }
    bool? HasPaidSubscription { get; }
    DateTimeOffset SubscriptionUntil { get; }
    Task RequestCodeAsync(string email);
    Task VerifyCodeAsync(string code);
    Task RefreshAsync();
    Task LogoutAsync();
    void ReportRecognition();
}
