/*
 * Defines SDK error categories and conduct report reasons.
 */
namespace Bellario.GameSdk;

public enum ErrorKind { InvalidRequest, Unauthenticated, Forbidden, NotFound, Conflict, RateLimited, Server, Protocol, Cancelled, Timeout, Transport }

public enum ReportReason { Cheating, Harassment, Spam, Other }
