namespace Prilalor.Core;

using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Prilalor.Core.Mcp;

/// <summary>
/// Failures that say nothing about the call: a dropped connection or a request that timed out.
/// The call may or may not have arrived, so a read is simply asked again.
/// </summary>
internal static class Transient
{
    /// <summary>Tries after the first, with the pause before each.</summary>
    static readonly TimeSpan[] Pauses = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)];

    /// <summary>A dropped or timed-out exchange; a cancel the caller asked for is not one.</summary>
    public static bool Is(Exception e, CancellationToken ct)
        => !ct.IsCancellationRequested && e is HttpRequestException or IOException or TaskCanceledException;

    /// <summary>prilalor asked to slow down.</summary>
    public static bool IsRateLimit(Exception e) => e is PrilalorException { Code: "RATE_LIMITED" };

    /// <summary>Sends again after a transient failure; the idempotency key keeps a repeat from charging twice.</summary>
    public static Task<T> RetryAsync<T>(Func<Task<T>> send, CancellationToken ct) => ReadAsync(send, ct);

    /// <summary>Reads again after a transient failure, a few times, then lets the failure through.</summary>
    public static async Task<T> ReadAsync<T>(Func<Task<T>> read, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await read().ConfigureAwait(false);
            }
            catch (Exception e) when (attempt < Pauses.Length && Is(e, ct))
            {
                await Task.Delay(Pauses[attempt], ct).ConfigureAwait(false);
            }
        }
    }
}

/// <summary>Answers that tell of a fault on prilalor's side while a start was being handled.</summary>
internal static class StartErrors
{
    /// <summary>prilalor answered with a fault, so the start may or may not have been taken.</summary>
    public static bool IsFault(Exception e, CancellationToken ct)
        => !ct.IsCancellationRequested && e is PrilalorException { Code: "UNAVAILABLE" or "BAD_RESPONSE" };
}
