/*
 * Positional records hold ranking and submission data: a standings page groups a category, its
 * entries, an optional next cursor and the viewer's own position, and two receipt records report
 * submitted scores and server sequences.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Bellario.GameSdk;

public sealed record RankingCategory(string Code, string Title, string Order, string Unit);

public sealed record RankingEntry(int Rank, string DisplayName, string Handle, long Score, bool IsViewer);

/// <summary>
/// Rank and Score are nullable, so a viewer can have a State with no position or score.
/// </summary>
public sealed record RankingViewer(string State, int? Rank, long? Score);

public sealed record RankingStandings(
    int GameId,
    RankingCategory Category,
    RankingEntry[] Entries,
    string? NextCursor,
    RankingViewer Viewer);

public sealed record ScoreReceipt(int GameId, string Category, long Score, long BestScore, bool Improved, DateTimeOffset SubmittedAtUtc);

public sealed record ServerReceipt(int GameId, int ServerId, long Generation, long Sequence, DateTimeOffset ReceivedAtUtc);
