namespace ObnoTec;

/// <summary>Runs its action once, on the first Dispose.</summary>
public sealed class Disposer : IDisposable
{
    private Action? action;

    public Disposer(Action action)
    {
        this.action = action;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref action, null)?.Invoke();
    }
}
