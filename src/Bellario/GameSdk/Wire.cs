/*
 * Validates and shapes request values before they reach URL paths, query strings and bodies,
 * throwing GameSdkException.Invalid on any out-of-range input. A separate helper class decodes
 * base64 and flattens a JSON object into a string dictionary.
 */
using System.Text.Json;

namespace Bellario.GameSdk;

/// <summary>Checks and shapes the values the clients put on the wire; each refusal is InvalidRequest.</summary>
internal static class Wire
{
    /// <summary>
    /// The code must be 1 to 64 characters, start with a lowercase ASCII letter, and contain only
    /// lowercase letters, digits, '.', '_' and '-'; "invalid_grant" passes, while "Invalid", "" and
    /// null fail.
    /// </summary>
    internal static bool IsErrorCode(string? code) => code is { Length: > 0 and <= 64 } && char.IsAsciiLetterLower(code[0]) &&
        code.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '.' or '_' or '-');

    /// <summary>Codes go into URL paths, so they keep the error code's plain form.</summary>
    internal static string Code(string code) => IsErrorCode(code) ? code : throw GameSdkException.Invalid("Invalid code.");

    internal static string Page(string? cursor, int? pageSize)
    {
        // A null page size matches neither pattern, so it is accepted and simply left out of the
        // query.
        if (pageSize is < 1 or > 100) throw GameSdkException.Invalid("The page size must be 1 to 100.");
        string query = GameFriendsPage.Query(cursor);
        // With an empty cursor query and page size 20 this gives "?pageSize=20"; a non-empty query
        // gets "&pageSize=20" appended instead.
        return pageSize is null ? query : query + (query.Length == 0 ? "?" : "&") + "pageSize=" + pageSize;
    }

    internal static string Id(Guid id) => id != Guid.Empty ? id.ToString("D") : throw GameSdkException.Invalid("A request ID is required.");

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the reason is refused if it is undefined, or if it is
    /// Other with a blank explanation; ReportReason.Spam becomes "spam".
    /// </summary>
    internal static string Reason(ReportReason reason, string? explanation) =>
        !Enum.IsDefined(reason) || reason == ReportReason.Other && string.IsNullOrWhiteSpace(explanation)
            ? throw GameSdkException.Invalid("Invalid report reason.") : reason.ToString().ToLowerInvariant();

    internal static string? Note(string? text, int limit) => text == null ? null : GameService.Value(text, limit);

    /// <summary>
    /// The bounds are ±(2^53 − 1) = ±9,007,199,254,740,991, the widest range in which a double
    /// holds every integer exactly.
    /// </summary>
    internal static long Score(long score) => score >= -((1L << 53) - 1) && score <= (1L << 53) - 1
        ? score : throw GameSdkException.Invalid("The score is outside the supported range.");

    /// <summary>
    /// A report ID is 1 to 64 ASCII letters, digits, '-' or '_'.
    /// </summary>
    internal static string ReportId(string id) => id is { Length: > 0 and <= 64 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
        ? id : throw GameSdkException.Invalid("Invalid report ID.");
}

internal static class GameSdkJson
{
    internal static byte[] B64(string text) => Convert.FromBase64String(text);

    /// <summary>
    /// Strings keep their value, JSON null becomes null, and numbers, booleans, objects and arrays
    /// keep their raw JSON text, so 5 becomes "5"; a repeated property name makes ToDictionary
    /// throw.
    /// </summary>
    internal static Dictionary<string, string?> Object(JsonElement element) =>
        element.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ValueKind switch
        {
            JsonValueKind.String => p.Value.GetString(), JsonValueKind.Null => null, _ => p.Value.GetRawText()
        });
}
