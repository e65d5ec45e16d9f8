/*
 * Immutable records describing game access, play sessions, achievement unlocks and redemptions,
 * with optional beta access attached to players and redemptions.
 */
using System;

namespace Bellario.GameSdk;

public sealed record BetaAccess(int GameId, int? ProgramId, string State, DateTimeOffset? ExpiresAtUtc);
public sealed record GamePlayer(int GameId, string Subject, bool Entitled, int[] ContentGameIds, int[] ExpansionGameIds, Membership? Membership, long TotalSeconds, BetaAccess? BetaAccess)
{
    /// <summary>
    /// Banned sits outside the positional parameters, so it is false unless set through an object
    /// initializer or a with expression.
    /// </summary>
    public bool Banned { get; init; }
}
public sealed record PlayReceipt(Guid SessionId, int GameId, long TotalSeconds, bool Active, bool Preview);
public sealed record AchievementAward(int GameId, string Code, DateTimeOffset UnlockedAtUtc);
public sealed record TicketRedemption(string Subject, int GameId, int BuildId, string Purpose, bool Preview, int[] ContentGameIds, int[] ExpansionGameIds, Membership? Membership = null, BetaAccess? BetaAccess = null);
