/*
 * Declares the card and press state enums and the two press interfaces. IPressWork gives a price
 * key and price, plans, checks sources and hashes their keys, then runs the work against the API,
 * render queue and result cache. It reports progress and each piece of started work through the
 * two callbacks.
 */
using Prilalor.Core.Capture;
using Prilalor.Core.Display;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Prilalor.Core.Viewer;

namespace Prilalor.Core;

internal enum CardState { Waiting, Rendering }

internal enum RepeatPress
{
    Fresh,
    SameKeys,
    Ask,
}

internal enum PreviewNext
{
    Nothing,
    Stale,
    Capture,
}

internal enum PressNext
{
    None,
    TryAgain,
    KeepWaiting,
}

internal interface IPressQuestion
{
    string Question(PressPlan plan);
}

internal interface IPressWork
{
    string PriceKey { get; }
    Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct);
    bool CapturesView { get; }
    PressPlan Plan(int sources, int perRender);
    string Check(IReadOnlyList<PressSource> sources);
    string InputsHash(IEnumerable<string> sourceKeys);

    /// <summary>
    /// keys defaults to null, so callers with no keys can leave it out.
    /// </summary>
    Task<PressResult> RunAsync(PrilalorApi api, RenderQueue queue, ResultCache cache,
        IReadOnlyList<PressSource> sources, int perRender, string folder,
        Action<PressProgress> progress, Action<PendingWork> started, CancellationToken ct,
        PressKeys keys = null);
}
