/*
 * Stand-in for SlimDX.Direct3D9 (not served by NuGet): only the types and members that
 * ObnoTec.Framework uses. There is no Direct3D here: creating a Direct3D or Direct3DEx object
 * throws Direct3D9Exception, so SlimDxDevice.IsAvailable stays false and GraphBaseControl
 * falls back to another engine.
 */
using System;

namespace SlimDX.Direct3D9
{
    public class Direct3D9Exception : Exception
    {
        public Direct3D9Exception() : base("Direct3D 9 is not available (SlimDX stand-in).") { }
    }

    public class Direct3D : ComObject
    {
        /// <summary>
        /// Always throws in this stub, unlike SlimDX, where the constructor creates a Direct3D 9
        /// object when the runtime is present.
        /// </summary>
        public Direct3D() { throw new Direct3D9Exception(); }

        public Capabilities GetDeviceCaps(int adapter, DeviceType type) { throw new Direct3D9Exception(); }
        /// <summary>
        /// Always false here, whereas SlimDX asks the adapter whether it supports the multisample
        /// type.
        /// </summary>
        public bool CheckDeviceMultisampleType(int adapter, DeviceType type, Format format, bool windowed, MultisampleType multisample) { return false; }
    }

    public class Direct3DEx : Direct3D
    {
    }

    public class Device : ComObject
    {
        public Device(Direct3D direct3D, int adapter, DeviceType type, IntPtr window, CreateFlags flags, params PresentParameters[] parameters)
        {
            // Device creation always throws here, while SlimDX creates the device when the adapter
            // allows it.
            throw new Direct3D9Exception();
        }

        public VertexDeclaration VertexDeclaration { get; set; }
        public void SetStreamSource(int stream, VertexBuffer buffer, int offset, int stride) { }
        public void DrawPrimitives(PrimitiveType type, int start, int count) { }
        public Surface GetBackBuffer(int swapChain, int index) { throw new Direct3D9Exception(); }
        public void Reset(params PresentParameters[] parameters) { throw new Direct3D9Exception(); }
        /// <summary>
        /// Always reports failure here; SlimDX returns the device's real cooperative level.
        /// </summary>
        public Result TestCooperativeLevel() { return new Result { IsFailure = true }; }
        public void Clear(ClearFlags flags, Color4 color, float z, int stencil) { }
        public void BeginScene() { }
        public void EndScene() { }
        public void SetTransform(TransformState state, Matrix value) { }
        public void SetRenderState<T>(RenderState state, T value) { }
        public void SetSamplerState<T>(int sampler, SamplerState state, T value) { }
        public void SetTexture(int sampler, Texture texture) { }
    }

    public class DeviceEx : Device
    {
        public DeviceEx(Direct3DEx direct3D, int adapter, DeviceType type, IntPtr window, CreateFlags flags, params PresentParameters[] parameters)
            : base(direct3D, adapter, type, window, flags, parameters) { }
    }

    public struct Capabilities
    {
        public DeviceCaps DeviceCaps { get; set; }
    }

    public class PresentParameters
    {
        public SwapEffect SwapEffect { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public bool Windowed { get; set; }
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public Format BackBufferFormat { get; set; }
        public MultisampleType Multisample { get; set; }
    }

    public class Surface : ComObject { }

    public class Texture : ComObject
    {
        public static Texture FromMemory(Device device, byte[] memory) { throw new Direct3D9Exception(); }
    }

    public class VertexBuffer : ComObject
    {
        /// <summary>
        /// Throws here, unlike SlimDX, which allocates the buffer; Lock below returns a stream that
        /// discards every write.
        /// </summary>
        public VertexBuffer(Device device, int sizeInBytes, Usage usage, VertexFormat format, Pool pool) { throw new Direct3D9Exception(); }
        public DataStream Lock(int offset, int size, LockFlags flags) { return new DataStream(); }
        public void Unlock() { }
    }

    public class VertexDeclaration : ComObject
    {
        public VertexDeclaration(Device device, VertexElement[] elements) { throw new Direct3D9Exception(); }
    }

    public struct VertexElement
    {
        public static readonly VertexElement VertexDeclarationEnd = new VertexElement(255, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0);

        public short Stream, Offset;
        public DeclarationType Type;
        public DeclarationMethod Method;
        public DeclarationUsage Usage;
        public byte UsageIndex;

        public VertexElement(short stream, short offset, DeclarationType type, DeclarationMethod method, DeclarationUsage usage, byte usageIndex)
        {
            Stream = stream; Offset = offset; Type = type; Method = method; Usage = usage; UsageIndex = usageIndex;
        }
    }

    public enum DeviceType { Hardware = 1 }
    [Flags] public enum CreateFlags { None = 0, FpuPreserve = 0x2, SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40 }
    [Flags] public enum DeviceCaps { None = 0, HWTransformAndLight = 0x10000 }
    public enum SwapEffect { Discard = 1 }
    public enum Format { Unknown = 0, X8R8G8B8 = 22 }
    public enum MultisampleType { None = 0, TwoSamples = 2, FourSamples = 4 }
    public enum PrimitiveType { TriangleList = 4 }
    [Flags] public enum ClearFlags { Target = 1 }
    public enum TransformState { World = 256 }
    public enum RenderState { Lighting = 137, CullMode = 22, AlphaBlendEnable = 27, SourceBlend = 19, DestinationBlend = 20 }
    public enum Cull { None = 1 }
    public enum Blend { SourceAlpha = 5, InverseSourceAlpha = 6 }
    public enum BlendOperation { Add = 1 }
    public enum SamplerState { AddressU = 1, AddressV = 2, MagFilter = 5, MinFilter = 6 }
    public enum TextureFilter { Linear = 2 }
    public enum TextureAddress { Wrap = 1 }
    [Flags] public enum Usage { None = 0, WriteOnly = 8 }
    public enum VertexFormat { None = 0 }
    public enum Pool { Default = 0 }
    [Flags] public enum LockFlags { None = 0, Discard = 0x2000 }
    public enum DeclarationType { Float2 = 1, Color = 4, Unused = 17 }
    public enum DeclarationMethod { Default = 0 }
    public enum DeclarationUsage { Position = 0, TextureCoordinate = 5, Color = 10 }
}
