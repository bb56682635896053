using System;
using System.Threading;

namespace Prilalor.Core;

/// Whether this account may start a video run, remembered from the last answer: a started run
/// allows it, a refusal locks it, and [Forget] returns to unknown.
internal static class VideoAccess
{
    private const int Unknown = 0;
    private const int Allowed = 1;
    private const int Denied = 2;

    /// <summary>
    /// One of Unknown, Allowed or Denied. Volatile reads and writes let nodes on other threads see
    /// the latest answer.
    /// </summary>
    private static int _state;

    /// How long a locked state keeps the same [LockKey] before it is asked again.
    public static readonly TimeSpan Recheck = TimeSpan.FromMinutes(2);

    /// The sentence shown when video runs are locked.
    public const string LockedText = "prilalor Animate is for accounts on a plan or with purchased credits: see prilalor.ai/pricing. Nothing is spent until then.";

    public static bool Locked => Volatile.Read(ref _state) == Denied;

    /// <summary>
    /// The last answer wins: a later refusal locks an allowed account again, and a later start
    /// unlocks it.
    /// </summary>
    public static void Record(bool paid) => Volatile.Write(ref _state, paid ? Allowed : Denied);

    public static void Forget() => Volatile.Write(ref _state, Unknown);

    /// While locked, a key that changes once every [Recheck], so a node that computed its state
    /// while locked recomputes and can unlock itself; empty otherwise.
    public static string LockKey =>
        Locked ? "|locked@" + DateTime.UtcNow.Ticks / Recheck.Ticks : "";
}
