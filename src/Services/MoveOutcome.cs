namespace SELVILOR.App.Services;

/// <summary>One licence the server found for the e-mail of a move, offered for the customer to pick.</summary>
public sealed record MoveLicenseChoice(string? SupportId, string? Plan, DateTimeOffset? ExpiresAtUtc);

/// <summary>
/// What a move ended with: Ok with Moved false means the licence already belonged to this device.
/// On failure ErrorKey is a caption key, and Licenses lists the candidates when the server asked
/// the customer to choose one.
/// </summary>
public sealed record MoveOutcome(
    bool Ok,
    string? ErrorKey,
    string? SupportId,
    IReadOnlyList<MoveLicenseChoice> Licenses,
    bool Moved);
