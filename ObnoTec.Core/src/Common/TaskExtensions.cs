/*
 * Extension-method forms of the TaskUtil timeout helpers, so a task or task factory can be written
 * as task.WithTimeout(ms, token). Each overload forwards its arguments to TaskUtil unchanged, with
 * the timeout in milliseconds.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.Common;

public static class TaskExtensions
{
    public static Task<T> WithTimeout<T>(this Func<Task<T>> action, int timeoutMs, CancellationToken token = default)
        => TaskUtil.WithTimeout(action, timeoutMs, token);

    public static Task WithTimeout(this Func<Task> action, int timeoutMs, CancellationToken token = default)
        => TaskUtil.WithTimeout(action, timeoutMs, token);


    public static Task<T> WithTimeout<T>(this Task<T> task, int timeoutMs, CancellationToken token = default)
        => TaskUtil.WithTimeout(task, timeoutMs, token);

    public static Task WithTimeout(this Task task, int timeoutMs, CancellationToken token = default)
        => TaskUtil.WithTimeout(task, timeoutMs, token);
}
