namespace Prilalor.Core.Jobs;

/// <summary>Caps how many renders run at once. Generation fans out (4 thumbs + video),
/// and C# async spawns freely—this is the bound.
/// Two kinds: a normal render needs ONE slot, so up to <paramref name="slots"/> run at
/// once; a workspace job arrives with <c>exclusive: true</c> and waits for the whole
/// queue to drain before it starts.
/// Exclusive must wait on <b>every</b> slot—not just its own—and only one exclusive claim
/// gathers slots at a time, or acquiring k slots one by one can intertwine with a sibling's
/// grab and leave N holding N-1 forever.</summary>
sealed class RenderQueue( int slots = 2 )
{
   readonly int _size    = slots;
   readonly SemaphoreSlim _slots = new(slots, slots);
   readonly SemaphoreSlim _whole = new(1, 1);
   int _waiting;      // renders currently waiting for a slot
   public int Running => _size - _slots.CurrentCount;
   public int Waiting => Volatile.Read(ref _waiting);

   /// <param name="exclusive">Wait for every slot: nothing else in the queue may be
   ///   running or start while this work is in flight.</param>
   /// <param name="queued">Raised once, the first moment this work has to wait.</param>
   /// <param name="waitCancel">Cancels the wait even when the render itself is not
   ///   cancelled, so a cap-queued render must not block forever.</param>
   public async Task<T> RunAsync<T>(
      Func<CancellationToken, Task<T>> work,
      Action? queued, CancellationToken ct,
      bool exclusive = false, CancellationToken waitCancel = default )
   {
      // Either token ends the wait; only ct is handed to the work itself, so waitCancel never
      // cancels a render that already started.
      using var waitBoth = CancellationTokenSource.CreateLinkedTokenSource( ct, waitCancel );
      CancellationToken wait = waitBoth.Token;
      // With 2 slots an exclusive job needs both; a normal job needs one.
      int need = exclusive ? _size : 1;
      int held = 0;
      bool whole = false, waiting = false;
      // Counts this call in Waiting at most once, however many slot waits it goes through, and
      // raises queued only on the first.
      void Waiting()
      {
         if ( waiting )
            return;
         waiting = true;
         Interlocked.Increment( ref _waiting );
         queued?.Invoke();
      }
      try
      {
         if ( exclusive )
         {
            // Behind other whole-queue work: one at a time, so two claims can't stack.
            if ( !_whole.Wait( 0 ) )
            {
               Waiting();
               await _whole.WaitAsync( wait ).ConfigureAwait( false );
            }
            whole = true;
         }
         while ( held < need )
         {
            // Wait(0) takes a free slot without awaiting, so work that never blocks is not counted
            // as waiting.
            if ( !_slots.Wait( 0 ) )
            {
               Waiting();
               await _slots.WaitAsync( wait ).ConfigureAwait( false );
            }
            held++;
         }
      }
      catch
      {
         // A cancelled or failed wait gives back every slot it had gathered, or an exclusive job
         // cancelled halfway would shrink the queue for good.
         if ( held > 0 )
            _slots.Release( held );
         if ( whole )
            _whole.Release();
         throw;
      }
      finally
      {
         // Runs on success and on failure, so the counter always returns to what it was before
         // this call.
         if ( waiting )
            Interlocked.Decrement( ref _waiting );
      }
      try
      {
         return await work( ct ).ConfigureAwait( false );
      }
      finally
      {
         // Held is always need here, since the loop only exits at that count.
         _slots.Release( held );
         if ( whole )
            _whole.Release();
      }
   }
}
