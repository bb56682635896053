using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

namespace Prilalor.Core
{
    /// <summary>The idempotency keys of a press's calls, and what is known about each call: taken
    /// by prilalor, unanswered, or cut off by a fault. Also remembers which upload a file went up as.</summary>
    internal sealed class PressKeys
    {
        /// <summary>
        /// The same call number always gets the same key, so a repeated send of that call carries
        /// the same idempotency key.
        /// </summary>
        public Guid For(int call)
        {
            lock (_gate)
            {
                if (!_keys.TryGetValue(call, out var key))
                {
                    // A key is made on first use and kept for as long as this object.
                    _keys[call] = key = Guid.NewGuid();
                }

                return key;
            }
        }

        /// <summary>
        /// Records how each send ended, then passes the error on unchanged.
        /// </summary>
        public async Task<T> SendAsync<T>(int call, Func<Task<T>> start, CancellationToken ct)
        {
            try
            {
                var outcome = await start().ConfigureAwait(false);
                lock (_gate)
                {
                    // An answer means prilalor took the call.
                    _taken.Add(call);
                }

                return outcome;
            }
            catch (Exception e) when (Transient.Is(e, ct))
            {
                // Transient: the call may have arrived, so its answer is unknown.
                lock (_gate)
                {
                    // A transient error clears any earlier fault mark, so the call counts as
                    // unknown, not faulted.
                    _unanswered.Add(call);
                    _faulted.Remove(call);
                }

                throw;
            }
            catch (Exception e) when (StartErrors.IsFault(e, ct))
            {
                lock (_gate)
                {
                    _unanswered.Add(call);
                    // A fault is both unanswered and faulted; Faulted reports it until the call is
                    // taken.
                    _faulted.Add(call);
                }

                throw;
            }
            catch (Exception e) when (RenderPress.IsJobFailure(e))
            {
                // prilalor took the request and its job failed: the call counts as taken.
                lock (_gate)
                {
                    _taken.Add(call);
                }

                throw;
            }
        }

        /// <summary>
        /// Unknown outcome and not taken since: the case where pressing again may charge twice.
        /// </summary>
        public bool MayHaveStarted(int call)
        {
            lock (_gate)
            {
                return _unanswered.Contains(call) && !_taken.Contains(call);
            }
        }

        /// <summary>True when this call's send ended in a fault and prilalor has not taken it.</summary>
        public bool Faulted(int call)
        {
            lock (_gate)
            {
                return _faulted.Contains(call) && !_taken.Contains(call);
            }
        }

        /// <summary>True when any of this press's calls was cut off with its answer unknown and has
        /// not been taken since.</summary>
        public bool AnyMayHaveStarted
        {
            get
            {
                lock (_gate)
                {
                    return _unanswered.Any(c => !_taken.Contains(c));
                }
            }
        }

        /// <summary>True when prilalor has taken this call.</summary>
        public bool Taken(int call)
        {
            lock (_gate)
            {
                return _taken.Contains(call);
            }
        }

        /// <summary>True when prilalor has taken any of this press's calls.</summary>
        public bool AnyTaken
        {
            get
            {
                lock (_gate)
                {
                    return _taken.Count > 0;
                }
            }
        }

        /// <summary>The calls prilalor has taken so far.</summary>
        public IReadOnlyCollection<int> TakenSoFar()
        {
            lock (_gate)
            {
                // A copy, so the caller can read it while more calls are taken.
                return _taken.ToList();
            }
        }

        /// <summary>An epoch kept with this press's keys; null when none is known.</summary>
        internal int? Epoch { get; set; }

        /// <summary>Whether every part of this press has been delivered.</summary>
        internal bool Done { get; set; }

        /// <summary>Which upload a file with this hash went up as, or null when it has not.</summary>
        public string? Upload(string hash)
        {
            lock (_gate)
            {
                return _uploads.TryGetValue(hash, out var id) ? id : null;
            }
        }

        /// <summary>
        /// A later upload for the same hash replaces the earlier id.
        /// </summary>
        public void Uploaded(string hash, string uploadId)
        {
            lock (_gate)
            {
                _uploads[hash] = uploadId;
            }
        }

        /// <summary>
        /// Guards every set below, since sends may finish on different threads.
        /// </summary>
        private readonly object _gate = new();
        private readonly Dictionary<int, Guid> _keys = new();
        private readonly HashSet<int> _unanswered = new();
        private readonly HashSet<int> _taken = new();
        private readonly HashSet<int> _faulted = new();
        private readonly Dictionary<string, string> _uploads = new(StringComparer.Ordinal);
    }

    /// <summary>The questions a press asks before it may charge again, in one place.</summary>
    internal static class PressQuestions
    {
        /// <summary>
        /// Asked when an earlier call's answer is unknown.
        /// </summary>
        public const string RenderAgain = "A render from your last press may still be running on prilalor. Render again? This may charge again.";
        /// <summary>
        /// Asked when a press may still be running from before sign-in.
        /// </summary>
        public const string AfterSessionChange = "Before you signed in again, a press of yours may still have been running on prilalor. Look in Result and your prilalor library first. Press again? This may charge again.";

        /// <summary>The same question for a post action, with the action's own name in it.</summary>
        public static string ActAgain(string verb) =>
            $"Your last {verb} of this image may still be running on prilalor, with other settings. {verb} again with these settings? This may charge again.";

        /// <summary>Joins the may-still-be-running question and the plan's own question; null when
        /// there is nothing to ask.</summary>
        public static string? Ask(string? mayRun, PressPlan plan, string planQuestion)
        {
            // Without a may-run question, only the plan's own question is asked, if it needs one.
            if (mayRun is null)
            {
                return plan.NeedsConfirmation ? planQuestion : null;
            }

            // Both questions are joined with a blank line between them, may-run first.
            return plan.NeedsConfirmation ? mayRun + "\n\n" + planQuestion : mayRun;
        }
    }

    /// <summary>A render press: the work a render brief asks for.</summary>
    internal sealed class BriefWork : IPressWork
    {
        public BriefWork(RenderBrief brief)
        {
            Brief = brief;
        }

        public RenderBrief Brief { get; }

        /// <summary>
        /// Built from the same query that PriceAsync prices, so cached prices line up with what is
        /// charged.
        /// </summary>
        public string PriceKey
        {
            get
            {
                var (engine, plan) = RenderPress.PriceQuery(Brief);
                return "render|" + engine + "|" + plan;
            }
        }

        public Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct)
        {
            var (engine, plan) = RenderPress.PriceQuery(Brief);
            return api.PriceAsync(engine, plan, ct);
        }

        /// <summary>A render always captures the view.</summary>
        public bool CapturesView => true;

        /// <summary>The plan for this many sources, with the brief's variations.</summary>
        public PressPlan Plan(int sources, int perRender)
        {
            // The brief's variations set how many renders each source makes.
            return RenderPress.Plan(sources, Brief.Variations, perRender);
        }

        public string? Check(IReadOnlyList<PressSource> sources)
        {
            return RenderPress.Check(sources, Brief);
        }

        public string InputsHash(IEnumerable<string> sourceKeys)
        {
            return RenderPress.InputsHash(Brief, sourceKeys);
        }

        public Task<PressResult> RunAsync(PrilalorApi api, RenderQueue queue, ResultCache cache, IReadOnlyList<PressSource> sources, int perRender, string? folder, Action<PressProgress> progress, Action<PendingWork?> started, CancellationToken ct, PressKeys? keys = null)
        {
            // Arguments left as null or default are not used for a plain render.
            return RenderPress.RunAsync(api, queue, cache, sources, Brief, perRender, folder, progress, started, ct, null, default, null, keys);
        }
    }
}
