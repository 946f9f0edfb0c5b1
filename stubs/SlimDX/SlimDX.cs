/*
 * Stand-in for SlimDX (not served by NuGet): the math and COM base types that ObnoTec.Framework
 * uses. The math types compute for real; there is no native object behind ComObject.
 */
using System;

namespace SlimDX
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public void Normalize()
        {
            float length = (float)Math.Sqrt(X * X + Y * Y);
            if (length > 0) { X /= length; Y /= length; }
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
        public static Vector2 operator *(Vector2 a, float s) { return new Vector2(a.X * s, a.Y * s); }
    }

    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Translation(float x, float y, float z)
        {
            return new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1, M41 = x, M42 = y, M43 = z };
        }

        public static Matrix Scaling(float x, float y, float z)
        {
            return new Matrix { M11 = x, M22 = y, M33 = z, M44 = 1 };
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[] l = a.ToArray(), r = b.ToArray(), m = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        m[i * 4 + j] += l[i * 4 + k] * r[k * 4 + j];
            return new Matrix
            {
                M11 = m[0], M12 = m[1], M13 = m[2], M14 = m[3], M21 = m[4], M22 = m[5], M23 = m[6], M24 = m[7],
                M31 = m[8], M32 = m[9], M33 = m[10], M34 = m[11], M41 = m[12], M42 = m[13], M43 = m[14], M44 = m[15]
            };
        }

        private float[] ToArray()
        {
            return new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        }
    }

    public struct Color4
    {
        public float Alpha, Red, Green, Blue;

        public Color4(System.Drawing.Color color)
        {
            Alpha = color.A / 255f; Red = color.R / 255f; Green = color.G / 255f; Blue = color.B / 255f;
        }
    }

    public struct Result
    {
        public bool IsFailure { get; set; }
    }

    public abstract class ComObject : IDisposable
    {
        public bool Disposed { get; private set; }
        /// <summary>
        /// Always zero in this stub; in SlimDX it is the pointer to the native COM object.
        /// </summary>
        public IntPtr ComPointer { get { return IntPtr.Zero; } }
        /// <summary>
        /// Only sets the flag here; SlimDX also releases the native object.
        /// </summary>
        public void Dispose() { Disposed = true; }
    }

    public class DataStream
    {
        /// <summary>
        /// Ignores its arguments here, whereas SlimDX writes the elements into the stream.
        /// </summary>
        public void WriteRange<T>(T[] data, int offset, int count) where T : struct { }
    }
}
