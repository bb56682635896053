namespace Prilalor.Core;

internal static partial class RenderPress
{
    sealed partial class Run
    {
        /// <summary>The press moved on: every render still open is told, and the bar shows it.</summary>
        public void Stage(Stage stage)
        {
            lock (_gate) _stage = stage;
            for (var i = 0; i < _jobs.Length; i++)
                if (_items[i] == null) _hub.StageChanged(_jobs[i], stage);
            Report();
        }

        /// <summary>One render ends without a picture; a render already settled keeps its end.</summary>
        void Fail(int i, string message, bool running = false, bool mayHaveStarted = false)
        {
            lock (_gate) if (_items[i] != null) return;
            _hub.Failed(_jobs[i], message);
            Settle(new PressItem(i, null, message) { Running = running, MayHaveStarted = mayHaveStarted });
        }
    }
}
