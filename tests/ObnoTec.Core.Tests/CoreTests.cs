/*
 * Tests two shared helpers. The first is NotifyPropertyChanged, with its expression-based SetField
 * and its ForwardPropertyChange relay. The second is the timeout wrappers in TaskUtil and
 * TaskHelper, which must return the result of work that finishes in time and throw only when it is
 * late or cancelled.
 */
using ObnoTec.Common;
using ObnoTec.Common.Helpers;
using Xunit;

namespace ObnoTec.Core.Tests;

public class CoreTests
{
    private class Model : NotifyPropertyChanged
    {
        private int count;
        public int Count { get => count; set => SetField(ref count, value, () => Count); }
        /// <summary>
        /// The returned IDisposable keeps the relay alive: until it is disposed, Count changes on
        /// other are raised again as Count on this model.
        /// </summary>
        public IDisposable Relay(Model other) => ForwardPropertyChange(other, m => m.Count, () => Count);
    }

    [Fact]
    public void NotifyPropertyChangedRaisesOnceByExpressionAndRelays()
    {
        var model = new Model();
        var source = new Model();
        var names = new List<string>();
        model.PropertyChanged += (s, e) => names.Add(e.PropertyName + (e.Is<Model>(m => m.Count) ? "!" : ""));

        model.Count = 1;
        model.Count = 1;
        using (model.Relay(source))
            source.Count = 2;
        source.Count = 3;

        // Trace: setting 1 raises once and setting 1 again raises nothing. Source 2 under the
        // relay raises once, and source 3 after disposal raises nothing. That leaves two entries,
        // each marked by Is.
        Assert.Equal(new[] { "Count!", "Count!" }, names);
    }

    [Fact]
    public async Task TimeoutsThrowOnlyWhenTheWorkIsLate()
    {
        Assert.Equal(5, await TaskUtil.WithTimeout(() => Task.FromResult(5), 1000));
        await Assert.ThrowsAsync<TimeoutException>(() => TaskUtil.WithTimeout(() => Task.Delay(2000), 50));
        await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(2000).WithTimeout(50));
        using var cancelled = new CancellationTokenSource(50);
        // The token cancels after 50 ms, long before the 5000 ms timeout, so cancellation ends the
        // call. ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TaskUtil.WithTimeout(() => Task.Delay(2000), 5000, cancelled.Token));
        // ExecuteWithTimeoutAsync hands the work a token, which the late case below passes on to
        // Task.Delay.
        Assert.Equal(7, await TaskHelper.ExecuteWithTimeoutAsync(ct => Task.FromResult(7), TimeSpan.FromSeconds(1)));
        await Assert.ThrowsAsync<TimeoutException>(() =>
            TaskHelper.ExecuteWithTimeoutAsync(ct => Task.Delay(2000, ct), TimeSpan.FromMilliseconds(50)));
    }
}
