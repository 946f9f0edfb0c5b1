/*
 * Collects vertices of type T in a growable managed array, copies them into a Direct3D9 vertex
 * buffer and draws them as a triangle list. A fill starts with Open, which zeroes the count. It
 * continues with Add and ends in Close, which Open hands to the Disposer it returns. Clear runs
 * Open and disposes its result at once. Reset must supply the device before Close, Draw or
 * VertexDeclaration is used.
 */
using System;
using System.Runtime.InteropServices;
using SlimDX;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls
{
    public sealed class DrawingVertexBuffer<T> : IVertexBuffer<T>, IDisposable where T : struct, IVertexType
    {
        private Device device;
        private VertexBuffer buffer;
        private VertexDeclaration decl;
        private int vertexSize;

        private int bufferSize;
        private int verticesCount;
        /// <summary>
        /// The staging array's length, not the vertex count, sets the GPU buffer size, so the GPU
        /// buffer grows in the same steps as this array.
        /// </summary>
        private T[] vertices;

        public int Faces { get; private set; }
        public bool IsEmpty { get { return buffer == null || buffer.Disposed || Faces == 0; } }
        public VertexDeclaration VertexDeclaration
        {
            get
            {
                if (decl == null || decl.Disposed)
                {
                    // Built lazily from the element table of a default T, and rebuilt if the
                    // earlier declaration was disposed.
                    decl = new VertexDeclaration(device, new T().VertexDeclaration);
                }
                return decl;
            }
        }

        public DrawingVertexBuffer(int capacity)
        {
            vertices = new T[capacity];
            vertexSize = Marshal.SizeOf(typeof(T));
        }

        public void Reset(Device device)
        {
            this.device = device;
        }
        public void Release()
        {
            buffer.Release();
            decl.Release();
        }
        public void Add(T vertex)
        {
            try
            {
                vertices[verticesCount] = vertex;
            }
            catch (IndexOutOfRangeException)
            {
                // Growth happens only when a write runs past the end: zero capacity becomes 256,
                // otherwise the capacity doubles, e.g. 256 full slots become 512 before the vertex
                // is stored.
                T[] array = new T[vertices.Length == 0 ? 256 : vertices.Length * 2];
                Array.Copy(vertices, array, verticesCount);
                vertices = array;
                vertices[verticesCount] = vertex;
            }
            verticesCount++;
        }
        public void Clear()
        {
            Open().Dispose();
        }

        public IDisposable Open()
        {
            verticesCount = 0;
            return new Disposer(Close);
        }

        private void Close()
        {
            if (verticesCount > 0)
            {
                // The GPU buffer is recreated only when it is missing, disposed or smaller than
                // the vertex count. For example, 300 vertices against a 256-slot buffer cause a
                // new buffer sized to the grown array of 512.
                if (buffer == null || buffer.Disposed || bufferSize < verticesCount)
                {
                    buffer.Release();
                    buffer = new VertexBuffer(device,
                        vertices.Length * vertexSize, Usage.WriteOnly, VertexFormat.None, Pool.Default);
                    bufferSize = vertices.Length;
                }
                // The whole buffer is locked with Discard, and only the first verticesCount
                // entries are written.
                DataStream dst = buffer.Lock(0, 0, LockFlags.Discard);
                dst.WriteRange(vertices, 0, verticesCount);
                buffer.Unlock();
            }
            // Leftover vertices short of a full triangle are dropped, so 7 vertices give 2 faces.
            // With no vertices Faces becomes 0, which makes IsEmpty true and Draw do nothing.
            Faces = verticesCount / 3;
        }

        public void Draw()
        {
            if (IsEmpty)
                return;

            device.VertexDeclaration = VertexDeclaration;
            device.SetStreamSource(0, buffer, 0, vertexSize);
            device.DrawPrimitives(PrimitiveType.TriangleList, 0, Faces);
        }

        public void Dispose()
        {
            Release();
            GC.SuppressFinalize(this);
        }
    }
}
