namespace BelneZa.Assistant.Core;

/// <summary>
/// Переносит уверенный результат в интерфейс, не пропуская короткий звук подряд
/// и исключая промежуточную сцену мерцания между разными звуками.
/// </summary>
public sealed class RecognitionSelection
{
    public static readonly TimeSpan Cooldown = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan SameSoundCooldown = TimeSpan.FromSeconds(3);
    public MatchResult? Current { get; private set; }
    private TimeSpan nextChange, nextSameSound;
    private MatchResult? tentative;
    private TimeSpan tentativeAt;
    private TimeSpan? lastSoundAt;

    /// <summary>
    /// Returns true only when the result becomes Current. Every rejection leaves Current and both
    /// cooldowns unchanged.
    /// </summary>
    public bool TryAccept(MatchResult result, TimeSpan now, TimeSpan? soundAt = null)
    {
        // A result with no group also drops any result still waiting for confirmation.
        if (result.Group is null)
        {
            tentative = null;
            return false;
        }
        // Многоголосная запись часто содержит две сильные реализации одного удара.
        // Вторая, пришедшая в пределах 80 мс, не считается новым звуком.
        if (soundAt is { } sound && lastSoundAt is { } previous &&
            sound <= previous + TimeSpan.FromMilliseconds(80) &&
            (result.NeedsConfirmation || SameGroups(Current, result)))
            return false;
        if (result.NeedsConfirmation)
        {
            // It passes only if the previous result had the same groups and came within 1 s. It is
            // stored either way, so the next result can confirm it.
            bool matched = SameGroups(tentative, result) && now - tentativeAt <= TimeSpan.FromSeconds(1);
            tentative = result;
            tentativeAt = now;
            if (!matched)
                return false;
        }
        else
        {
            tentative = null;
        }
        // && binds tighter than ||. Any change waits 250 ms, and a repeat of the current groups
        // waits 3 s.
        if (now < nextChange || SameGroups(Current, result) && now < nextSameSound)
            return false;
        Current = result;
        // A null soundAt turns off the 80 ms echo check for the next call.
        lastSoundAt = soundAt;
        nextChange = now + Cooldown;
        nextSameSound = now + SameSoundCooldown;
        return true;
    }

    /// <summary>
    /// Non-empty Groups lists are compared in order. Otherwise only Group is compared.
    /// </summary>
    private static bool SameGroups(MatchResult? left, MatchResult right) =>
        left?.Groups is { Count: > 0 } && right.Groups is { Count: > 0 }
            ? left.Groups.SequenceEqual(right.Groups) : left?.Group == right.Group;
}
