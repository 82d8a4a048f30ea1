/*
 * Picks which access screen the assistant shows from sign-in, license and subscription state, and
 * formats the remaining access time as Russian status text.
 */
namespace BelneZa.Assistant.Core;

public static class AssistantAccessPresentation
{
    public static AssistantAccessView Resolve(
        bool signedIn,
        bool hasValidLicense,
        bool checking,
        bool? paidSubscription)
    {
        // Order matters: a valid license wins even while a check is running, and a running check
        // hides the sign-in and subscription screens.
        if (signedIn && hasValidLicense) return AssistantAccessView.Workspace;
        if (checking) return AssistantAccessView.Checking;
        if (!signedIn) return AssistantAccessView.SignIn;
        // Only an explicit false offers the subscription screen; null falls through to
        // Unavailable.
        if (paidSubscription == false) return AssistantAccessView.Subscription;
        return AssistantAccessView.Unavailable;
    }

    public static string DescribeSubscription(DateTimeOffset expires, DateTimeOffset now)
    {
        var left = expires - now;
        if (left <= TimeSpan.Zero) return "Срок доступа истёк";
        var leftText = left.Days > 0
            ? $"{left.Days} дн. {left.Hours} ч."
            : left.Hours > 0
                ? $"{left.Hours} ч. {left.Minutes} мин."
                : left.TotalMinutes >= 1 ? $"{left.Minutes} мин." : "меньше минуты";
        return $"Доступ до {expires.LocalDateTime:dd.MM.yyyy HH:mm}\nОсталось: {leftText}";
    }
}
