namespace ObnoTec;

public static class ThreadHelper
{
    /// <summary>Starts the action on a new background thread and returns that thread.</summary>
    public static Thread Start(Action action, object? state = null, string? name = null, ThreadPriority priority = ThreadPriority.Normal)
    {
        var thread = new Thread(_ => action()) { IsBackground = true, Name = name, Priority = priority };
        thread.Start(state);
        return thread;
    }

    /// <summary>Aborts the thread and clears the reference.</summary>
    public static void Abort(ref Thread thread)
    {
        thread?.Abort();
        thread = null!;
    }
}
