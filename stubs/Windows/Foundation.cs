// Stand-in for the Windows Runtime on Linux (a plain stand-in for the Bluetooth radio and the board):
// the async operation, event handler and buffer types that mxble calls, and their .NET extensions.
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult> { }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;
        internal AsyncOperation(Task<TResult> task) { Task = task; }
        internal static AsyncOperation<TResult> Done(TResult result) { return new AsyncOperation<TResult>(System.Threading.Tasks.Task.FromResult(result)); }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal Buffer(byte[] bytes) { Bytes = bytes; }
    }

    public sealed class DataReader
    {
        private readonly byte[] bytes;
        private int position;
        private DataReader(byte[] bytes) { this.bytes = bytes; }

        public static DataReader FromBuffer(IBuffer buffer) { return new DataReader(((Buffer)buffer).Bytes); }

        public uint UnconsumedBufferLength { get { return (uint)(bytes.Length - position); } }

        public void ReadBytes(byte[] value)
        {
            System.Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation) { return ((AsyncOperation<TResult>)operation).Task; }

        /// <summary>
        /// This copies the array, so later changes to it do not reach the buffer. The .NET
        /// extension wraps the array itself without copying.
        /// </summary>
        public static IBuffer AsBuffer(this byte[] source) { return new global::Windows.Storage.Streams.Buffer((byte[])source.Clone()); }
    }
}
