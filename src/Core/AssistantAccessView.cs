namespace BelneZa.Assistant.Core;

public enum AssistantAccessView
{
    Workspace,
    Checking,
    SignIn,
    Subscription,
    Unavailable
}
