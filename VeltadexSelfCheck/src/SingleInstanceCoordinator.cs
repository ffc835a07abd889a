/*
 * Decides whether this process is the first desktop instance by creating a named mutex, and lets
 * later processes wake that instance through a named auto-reset event. The primary creates the
 * event and watches it on a background task, invoking a callback per wake-up. Secondaries only
 * open the event and set it. Dispose releases the mutex only in the owning instance.
 */
namespace Veltadex.SelfCheck;

public sealed class SingleInstanceCoordinator : IDisposable
{
    public const string DefaultName = @"Local\Veltadex.SelfCheck.Desktop";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle? _activationSignal;
    private readonly string _activationSignalName;

    public SingleInstanceCoordinator(string name = DefaultName)
    {
        // When the name already exists, createdNew is false and this handle does not gain
        // ownership.
        _mutex = new(initiallyOwned: true, name, out var createdNew);
        IsPrimary = createdNew;
        _activationSignalName = name + ".activate";
        if (IsPrimary)
            _activationSignal = new(initialState: false, EventResetMode.AutoReset, _activationSignalName);
    }

    /// <summary>True only for the process that owns the named mutex.</summary>
    public bool IsPrimary { get; }

    /// <summary>
    /// Signals the running primary instance from a secondary process.
    /// </summary>
    public bool SignalPrimary()
    {
        if (IsPrimary) return false;
        try
        {
            // Throws, and so returns false, if the primary has not created the event yet or has
            // already exited.
            using var signal = EventWaitHandle.OpenExisting(_activationSignalName);
            return signal.Set();
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    public Task WatchActivationsAsync(Action onActivation, CancellationToken cancellationToken)
    {
        if (!IsPrimary || _activationSignal is null)
            throw new InvalidOperationException("Only the primary desktop instance can watch protocol activations.");

        return Task.Run(() =>
        {
            var handles = new[] { _activationSignal, cancellationToken.WaitHandle };
            while (!cancellationToken.IsCancellationRequested)
            {
                // Index 1 is the cancellation handle; several Sets made before the wait resumes
                // collapse into one callback, because the event auto-resets.
                if (WaitHandle.WaitAny(handles) != 0) break;
                onActivation();
            }
        }, CancellationToken.None);
    }

    public void Dispose()
    {
        _activationSignal?.Dispose();
        if (IsPrimary)
        {
            // ReleaseMutex throws ApplicationException when called from a thread other than the
            // one that ran the constructor.
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { /* Defensive cleanup after unexpected mutex movement. */ }
        }
        _mutex.Dispose();
    }
}
