// Stand-in for the WinRT Windows.Foundation, Windows.Storage.Streams and System.Runtime.WindowsRuntime
// helpers that 002's Bluetooth LE files use (not served for net48). Not the Windows API.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// Has no members in this stub, unlike the WinRT interface with Completed, Status and
    /// GetResults; results are reached only through the AsTask and GetAwaiter extensions below.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public readonly Task<TResult> Task;

        public AsyncOperation(Task<TResult> task) { Task = task; }

        public static AsyncOperation<TResult> FromResult(TResult result) => new AsyncOperation<TResult>(System.Threading.Tasks.Task.FromResult(result));
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer : IBuffer
    {
        public readonly byte[] Data;

        public Buffer(byte[] data) { Data = data; }

        public uint Length => (uint)Data.Length;
    }

    public sealed class DataReader
    {
        private readonly byte[] data;
        private int position;

        private DataReader(byte[] data) { this.data = data; }

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((Buffer)buffer).Data);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(data, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source)
            => ((global::Windows.Foundation.AsyncOperation<TResult>)source).Task;

        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            var task = source.AsTask();
            return task.IsCompleted ? task : task.ContinueWith(t => t.GetAwaiter().GetResult(), cancellationToken);
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source)
            => source.AsTask().GetAwaiter();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Copies the bytes into a new array, whereas the .NET extension wraps the source array
        /// without copying.
        /// </summary>
        public static global::Windows.Storage.Streams.IBuffer AsBuffer(this byte[] source, int offset, int length)
        {
            var data = new byte[length];
            Array.Copy(source, offset, data, 0, length);
            return new global::Windows.Storage.Streams.Buffer(data);
        }
    }
}
