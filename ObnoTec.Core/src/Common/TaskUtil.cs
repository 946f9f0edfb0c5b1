/*
 * Awaits either a given task or one started from a factory on the thread pool, racing it against a
 * millisecond delay. A caller token and an internal source are linked, so cancelling either of
 * them stops the delay. When the work wins, the internal source is cancelled to end the delay, and
 * the work's result or exception is passed on. When the delay wins, a cancelled caller token is
 * reported first; otherwise a TimeoutException is thrown.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Common;

public static class TaskUtil
{
    public static async Task WithTimeout(Func<Task> action, int timeoutMs, CancellationToken token = default)
    {
        using var timeoutCancellationTokenSource = new CancellationTokenSource();
        // The linked source cancels when either the caller's token or the internal timeout source
        // does, and both the delay and Task.Run observe it.
        using var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCancellationTokenSource.Token);

        // This token only stops the action from starting; once the action is running it never sees
        // the token, so a timed-out action keeps running in the background.
        var actionTask = Task.Run(action, combinedTokenSource.Token);
        var timeoutTask = Task.Delay(timeoutMs, combinedTokenSource.Token);

        var result = await Task.WhenAny(actionTask, timeoutTask);
        if (result == actionTask)
        {
            timeoutCancellationTokenSource.Cancel();
            await actionTask;
        }
        else
        {
            combinedTokenSource.Cancel();
            // If the caller's token was cancelled, the delay ended early through the linked
            // source, so this throws OperationCanceledException instead of a timeout.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }
    }

    public static async Task<T> WithTimeout<T>(Func<Task<T>> action, int timeoutMs, CancellationToken token = default)
    {
        using var timeoutCancellationTokenSource = new CancellationTokenSource();
        using var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCancellationTokenSource.Token);

        var actionTask = Task.Run(action, combinedTokenSource.Token);
        var timeoutTask = Task.Delay(timeoutMs, combinedTokenSource.Token);

        var result = await Task.WhenAny(actionTask, timeoutTask);
        if (result == actionTask)
        {
            timeoutCancellationTokenSource.Cancel();
            return await actionTask;
        }
        else
        {
            combinedTokenSource.Cancel();
            token.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }
    }


    /// <summary>
    /// The task overloads take work that is already running, so no token reaches it; a timeout only
    /// stops the waiting.
    /// </summary>
    public static async Task<T> WithTimeout<T>(Task<T> task, int timeoutMs, CancellationToken token = default)
    {
        using var timeoutCancellationTokenSource = new CancellationTokenSource();
        using var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCancellationTokenSource.Token);

        var timeoutTask = Task.Delay(timeoutMs, combinedTokenSource.Token);

        var result = await Task.WhenAny(task, timeoutTask);
        if (result == task)
        {
            timeoutCancellationTokenSource.Cancel();
            return await task;
        }
        else
        {
            combinedTokenSource.Cancel();
            token.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }
    }

    public static async Task WithTimeout(Task task, int timeoutMs, CancellationToken token = default)
    {
        using var timeoutCancellationTokenSource = new CancellationTokenSource();
        using var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCancellationTokenSource.Token);

        var timeoutTask = Task.Delay(timeoutMs, combinedTokenSource.Token);

        var result = await Task.WhenAny(task, timeoutTask);
        if (result == task)
        {
            timeoutCancellationTokenSource.Cancel();
            await task;
        }
        else
        {
            combinedTokenSource.Cancel();
            token.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }
    }
}
