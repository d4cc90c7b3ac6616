/*
 * Runs a fixed list of async steps in order on one thread-pool task that every PrepareAsync caller
 * shares. Callers receive the same task while it runs and after it succeeds, so the steps do not
 * run twice.
 */
namespace LedProjekt.App.Services
{
    /// <summary>Runs quiesce steps strictly once, avoids blocking the UI thread.</summary>
    internal sealed class ShutdownCoordinator
    {
        private readonly object _gate = new();
        private readonly Func<Task>[] _steps;
        private Task? _attempt;
        private int _nextStep;

        public ShutdownCoordinator(params Func<Task>[] steps) => _steps = steps;

        public Task PrepareAsync()
        {
            lock (_gate)
            {
                if (_attempt is null || _attempt.IsFaulted || _attempt.IsCanceled)
                {
                    // After a fault or cancellation, a new attempt resumes at the failed step,
                    // because _nextStep only advances once a step completes.
                    _attempt = Task.Run(RunAsync);
                }
                return _attempt;
            }
        }

        private async Task RunAsync()
        {
            while (_nextStep < _steps.Length)
            {
                await _steps[_nextStep]().ConfigureAwait(false);
                _nextStep++;
            }
        }
    }
}
