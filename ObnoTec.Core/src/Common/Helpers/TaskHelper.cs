/*
 * Races a token-taking task factory against a delay and throws TimeoutException if the delay
 * finishes first. One overload returns the work's result and the other returns none. In both, one
 * CancellationTokenSource is shared by the work and the delay.
 */
namespace ObnoTec.Common.Helpers;

public static class TaskHelper
{
    public static async Task<T> ExecuteWithTimeoutAsync<T>(Func<CancellationToken, Task<T>> taskFunc, TimeSpan timeout, bool runInTask = false)
    {
        using (var cts = new CancellationTokenSource())
        {
            // Without runInTask, taskFunc runs synchronously up to its first await before the
            // delay below is even created.
            var task = runInTask ? Task.Run(() => taskFunc(cts.Token)) : taskFunc(cts.Token);
            var timeoutTask = Task.Delay(timeout, cts.Token);

            var result = await Task.WhenAny(task, timeoutTask);

            if (result == timeoutTask)
            {
                // Cancelling signals the work's token, but the TimeoutException is thrown without
                // waiting for the work to stop.
                cts.Cancel();
                throw new TimeoutException("The operation timed out.");
            }

            return await task;
        }
    }

    public static async Task ExecuteWithTimeoutAsync(Func<CancellationToken, Task> taskFunc, TimeSpan timeout, bool runInTask = false)
    {
        using (var cts = new CancellationTokenSource())
        {
            var task = runInTask ? Task.Run(() => taskFunc(cts.Token)) : taskFunc(cts.Token);
            var timeoutTask = Task.Delay(timeout, cts.Token);

            var result = await Task.WhenAny(task, timeoutTask);

            if (result == timeoutTask)
            {
                cts.Cancel();
                throw new TimeoutException("The operation timed out.");
            }

            await task;
        }
    }
}
