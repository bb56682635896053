namespace Prilalor.Core.Jobs;

/// <summary>A live event joined back to the request that made it.</summary>
/// <param name="Tag">Whatever the caller attached when it offered the request.</param>
sealed record PairedRequest( string RenderId, PanelRenderRequest Request, object? Tag );

/// <summary>Relates a live event stream back to the settings that started it.</summary>
/// <remarks>The render path is a boundary that carries no identity: the queue yields a
/// bare <c>long</c>. Without this, the event that says a batch is running cannot be
/// addressed to the record the panel is showing.
/// <para>Pairing is deliberately an <b>offer</b>, not an instruction. An offer expires,
/// and each job only pairs with an offer that arrived within moments.</para></remarks>
sealed class RequestPairing
{
   /// <summary>How long an offer stays live after it was made.</summary>
   public static readonly TimeSpan Window = TimeSpan.FromMinutes( 5 );
   /// <summary>Submissions arrive as a burst. An offer claimed within this span of its
   /// first claim covers the whole burst.</summary>
   public static readonly TimeSpan Burst  = TimeSpan.FromSeconds( 5 );

   /// <summary>
   /// One submitted request and when it was offered; FirstClaim is set by the first job that pairs
   /// with it.
   /// </summary>
   sealed class Pending( PanelRenderRequest request, object? tag, DateTimeOffset at )
   {
      public PanelRenderRequest Request { get; } = request;
      public object?            Tag     { get; } = tag;
      public DateTimeOffset     At      { get; } = at;
      public DateTimeOffset?    FirstClaim { get; set; }
   }

   /// <summary>
   /// A job's pairing; RenderId is the last id reported, so the same id is not announced twice.
   /// </summary>
   sealed class Claim( Pending offer )
   {
      public Pending Offer { get; } = offer;
      public string? RenderId { get; set; }
   }

   readonly object _gate = new();
   readonly Dictionary<long, Claim> _jobs = [];
   readonly Func<DateTimeOffset> _clock;
   /// <summary>
   /// At most one offer at a time; a newer Offer or a LastSaved fallback replaces it.
   /// </summary>
   Pending? _offer;

   public RequestPairing( Func<DateTimeOffset>? clock = null )
      => _clock = clock ?? (() => DateTimeOffset.UtcNow);

   /// <summary>Fires when a job's render path becomes known.</summary>
   public event EventHandler<PairedRequest>? Paired;

   /// <summary>What a job pairs with when no live offer matches it: the settings that
   /// rendered most recently, normalized before they become the offer.</summary>
   public Func<PanelRenderRequest?>? LastSaved { get; set; }

   /// <summary>Records what was submitted. Replaces any pending offer - the previous one
   /// already had its chance at a job and lost on the matching rule below.</summary>
   public void Offer( PanelRenderRequest request, object? tag = null )
   {
      // Normalized once here, so Matches compares against the same form every time.
      PanelRenderRequest n = request.Normalized();
      lock ( _gate )
         _offer = new Pending( n, tag, _clock() );
   }

   /// <summary>Consumes one queue event. Only states the render path carries produce a
   /// pairing; everything else is ignored.</summary>
   public void Observe( RenderEvent e )
   {
      PairedRequest pair = null!;
      switch ( e.Kind )
      {
         case RenderEventKind.Queued:
            Queued( e.State.Job, e.State.Details );
            return;
         // A Started event with no render id yet is ignored; the job stays claimed until a later
         // event carries one.
         case RenderEventKind.Started when e.State.RenderId is { } id:
            // Keep is true because the job may still report Finished, possibly with a different
            // id.
            pair = Claimed( e.State.Job, id, keep: true )!;
            break;
         case RenderEventKind.Finished when e.Outcome is { } o:
            // A Finished event removes the job either way, so a later event for it finds nothing.
            pair = Claimed( e.State.Job, o.RenderId, keep: false )!;
            break;
         case RenderEventKind.Failed:
            // A failed job never yields a render id, so its claim is dropped without a pairing.
            lock ( _gate )
               _jobs.Remove( e.State.Job );
            return;
         default:
            return;
      }
      if ( pair != null )
         Paired?.Invoke( this, pair );
   }

   /// <summary>Whether a request produces a job of this kind with this prompt.</summary>
   /// <remarks>The job's mode must match the request's. The prompt may be either the
   /// request's own or its composed brief. Engine is only compared when both sides
   /// name one.</remarks>
   public static bool Matches( PanelRenderRequest request, RenderDetails details )
   {
      // Normalized here too, because the LastSaved fallback may hand over a request that has not
      // been normalized.
      PanelRenderRequest n = request.Normalized();
      (string Group, string Case)? mode = RenderPress.ParseMode( n.Mode );
      if ( mode is null || !string.Equals( mode.Value.Case ?? mode.Value.Group, details.Mode, StringComparison.OrdinalIgnoreCase ) )
         return false;
      string prompt = (details.Prompt ?? "").Trim();
      // Accepts the composed brief's prompt or the raw prompt, trimmed and compared
      // case-sensitively.
      if ( !string.Equals( (PanelRender.Brief( n, null, out _ )?.Prompt ?? n.Prompt).Trim(), prompt, StringComparison.Ordinal )
         && !string.Equals(n.Prompt.Trim(), prompt, StringComparison.Ordinal) )
         return false;
      return details.Engine == null || n.Engine == null
         || string.Equals( details.Engine, n.Engine, StringComparison.OrdinalIgnoreCase );
   }

   // ---- internals (under _gate) ----

   void Queued( long job, RenderDetails details )
   {
      lock ( _gate )
      {
         DateTimeOffset now = _clock();
         Pending? offer = _offer;
         // An offer outside its window, or past its burst, is passed over just like a mismatch.
         if ( offer == null || !Live( offer, now ) || !Matches( offer.Request, details ) )
         {
            PanelRenderRequest? saved = LastSaved?.Invoke();
            if ( saved == null || !Matches( saved, details ) )
               return;
            // The fallback becomes the current offer with no tag, so later jobs in the same burst
            // pair with it too.
            _offer = offer = new Pending( saved.Normalized(), null, now );
         }
         // The first job of the burst starts the burst span; every job in it pairs.
         offer.FirstClaim ??= now;
         _jobs[job] = new Claim( offer );
      }
   }

   bool Live( Pending offer, DateTimeOffset now )
      => now - offer.At <= Window && (offer.FirstClaim is not { } first || now - first <= Burst);

   PairedRequest? Claimed( long job, string renderId, bool keep )
   {
      lock ( _gate )
      {
         if ( !_jobs.TryGetValue( job, out Claim? claim ) )
            return null;
         if ( !keep )
            _jobs.Remove( job );
         // The same id reported again, e.g. Started then Finished, raises no second event.
         if ( claim.RenderId == renderId )
            return null;
         claim.RenderId = renderId;
         return new PairedRequest( renderId, claim.Offer.Request, claim.Offer.Tag );
      }
   }
}
