/*
 * Immutable result records for conduct reports and game bans; BanReceipt repeats every GameBan
 * field and adds Subject and Outcome.
 */
namespace Bellario.GameSdk;

public sealed record ConductReportReceipt(string ReportId, string State, string Outcome);
public sealed record GameBan(string BanId, int GameId, string ReasonCode, string State, DateTimeOffset IssuedAtUtc, DateTimeOffset? RemovedAtUtc, int Revision);
public sealed record BanReceipt(string BanId, int GameId, string ReasonCode, string State, DateTimeOffset IssuedAtUtc, DateTimeOffset? RemovedAtUtc, int Revision, string Subject, string Outcome);
/// <summary>
/// Ban is nullable, so callers check it before use.
/// </summary>
public sealed record PlayerBan(int GameId, string Subject, bool Banned, GameBan? Ban);
