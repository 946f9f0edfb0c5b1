/*
 * Draws channel traces, templates, stimulation areas, thresholds, work/rest lines and markers with
 * Direct3D 9 through SlimDXGraphBase. The geometry is built on the CPU into vertex buffers, and
 * the MainLoop handler only draws those buffers using a world matrix that maps pixels to clip
 * space. Three flags decide how much is rebuilt: changed rebuilds everything, stimChanged rebuilds
 * only the stimulation and background geometry, and offsetChanged rebuilds nothing and instead
 * shifts the scene with a translation. Property callbacks set these flags and NeedsRerender
 * reports them to the base class. Device reset and device loss release and rebind the GPU
 * resources.
 */
using SlimDX;
using SlimDX.Direct3D9;
using System;
using System.ComponentModel;
using System.Windows;

using BlendOperation = SlimDX.Direct3D9.BlendOperation;
using TextureAddress = SlimDX.Direct3D9.TextureAddress;
using TextureFilter = SlimDX.Direct3D9.TextureFilter;
using Color = System.Drawing.Color;
using static ObnoTec.Controls.Graphs.GLDXHelper;

namespace ObnoTec.Controls
{
    public class SlimDxGraph : SlimDXGraphBase
    {
        /// <summary>
        /// Maps pixel coordinates to clip space. It is rebuilt on every size change.
        /// </summary>
        private Matrix worldMatrix;
        /// <summary>
        /// Set to true before each full rebuild and passed by reference to the drawing helpers.
        /// OnPropertyChanged reads it to decide whether an Offset change can be handled by
        /// translation alone.
        /// </summary>
        private bool drawnToEnd;
        /// <summary>
        /// The Offset value the current buffers were built for. MainLoop translates by the
        /// difference between this and the live Offset.
        /// </summary>
        private double currentOffset;

        private bool stimChanged = true;
        private bool offsetChanged = true;

        /// <summary>
        /// One cached pattern texture per stimulation slot, together with the color it was made for
        /// in stimTextureColors.
        /// </summary>
        private Texture[] stimTextures = new Texture[4];
        private Color[] stimTextureColors = new Color[4];

        private DrawingVertexBuffer<ColoredVertex> bgBuffer = new(0);
        private DrawingVertexBuffer<ColoredVertex> emgBuffer = new(4096);
        private DrawingVertexBuffer<ColoredVertex> thresholdBuffer = new(0);
        private DrawingVertexBuffer<ColoredVertex> workRestBuffer = new(0);
        private DrawingVertexBuffer<ColoredVertex> markersBuffer = new(0);
        private DrawingVertexBuffer<ColoredVertex> stimOutlineBuffer = new(0);
        private DrawingVertexBuffer<TexturedVertex>[] stimBuffers
            = new DrawingVertexBuffer<TexturedVertex>[4];

        private DateTime lastRender = DateTime.MinValue;

        /// <summary>
        /// In design mode no handlers are attached, so nothing is drawn in the designer. All four
        /// stimulation buffers are created up front so the drawing and reset loops never meet a
        /// null slot.
        /// </summary>
        public SlimDxGraph()
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Loaded += SlimDxGraph_Loaded;
                Unloaded += SlimDxGraph_Unloaded;

                MainLoop += SlimDxGraph_MainLoop;
                DeviceDestroyed += SlimDxGraph_DeviceDestroyed;
                DeviceReset += SlimDxGraph_DeviceReset;
            }

            SnapsToDevicePixels = true;

            for (int i = 0; i < 4; ++i)
                stimBuffers[i] = new(0);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the local flags count only while the control is
        /// visible, while the base result counts in every case.
        /// </summary>
        protected override bool NeedsRerender()
            => base.NeedsRerender() || Visibility == Visibility.Visible
                && (offsetChanged || changed || stimChanged);

        private void SlimDxGraph_MainLoop(object sender, EventArgs e)
        {
            lastRender = DateTime.Now;

            double actualWidth = ActualWidth;
            double actualHeight = ActualHeight;

            if (Visibility == Visibility.Visible
                && actualWidth > 0 && actualHeight > 0)
            {
                // A full rebuild already includes the stimulation buffers, so stimChanged alone is
                // checked only when changed is false.
                if (changed)
                    RecreateVertexBuffers();
                else if (stimChanged)
                    RecreateStimBuffer();
                offsetChanged = false;

                // Example: with Offset 12, currentOffset 10, a width of 800 and ScaleX 20, the
                // shift is 2 × (800 / 20) = 80 pixels to the left. It is applied before
                // worldMatrix, so it works in pixel space.
                double actualOffset = Offset;
                Matrix matrix = worldMatrix;
                if (actualOffset > currentOffset)
                {
                    actualOffset = (actualOffset - currentOffset) * (actualWidth / ScaleX);
                    matrix = Matrix.Translation((float)-actualOffset, 0, 0) * matrix;
                }
                device.SetTransform(TransformState.World, matrix);

                // Alpha blending with source alpha lets translucent stimulation areas and fills
                // show what lies underneath.
                device.SetRenderState(RenderState.Lighting, false);
                device.SetRenderState(RenderState.CullMode, Cull.None);
                device.SetRenderState(RenderState.AlphaBlendEnable, true);
                device.SetRenderState(RenderState.SourceBlend, Blend.SourceAlpha);
                device.SetRenderState(RenderState.DestinationBlend, Blend.InverseSourceAlpha);

                device.SetSamplerState(0, SamplerState.MinFilter, TextureFilter.Linear);
                device.SetSamplerState(0, SamplerState.MagFilter, TextureFilter.Linear);

                // Wrap addressing lets the stimulation pattern repeat across quads that are larger
                // than the texture.
                device.SetSamplerState(0, SamplerState.AddressU, TextureAddress.Wrap);
                device.SetSamplerState(0, SamplerState.AddressV, TextureAddress.Wrap);

                // Draw order sets the layering: background first, then textured stimulation areas,
                // outlines, traces, thresholds, work/rest lines, and markers on top.
                device.SetTexture(0, null);
                bgBuffer.Draw();

                for (int i = 0; i < 4; ++i)
                    if (!stimBuffers[i].IsEmpty)
                    {
                        device.SetTexture(0, GetStimTexture(i));
                        stimBuffers[i].Draw();
                    }
                device.SetTexture(0, null);
                stimOutlineBuffer.Draw();

                emgBuffer.Draw();

                thresholdBuffer.Draw();
                workRestBuffer.Draw();
                markersBuffer.Draw();
            }
        }

        /// <summary>
        /// Frees the old resources, rebinds each buffer to the device, and sets changed so the next
        /// frame rebuilds all the geometry.
        /// </summary>
        private void SlimDxGraph_DeviceReset(object sender, EventArgs e)
        {
            ReleaseResources();

            bgBuffer.Reset(device);
            emgBuffer.Reset(device);
            thresholdBuffer.Reset(device);
            workRestBuffer.Reset(device);
            markersBuffer.Reset(device);
            stimOutlineBuffer.Reset(device);

            for (int i = 0; i < 4; ++i)
                stimBuffers[i].Reset(device);

            changed = true;
        }

        private void SlimDxGraph_DeviceDestroyed(object sender, EventArgs e)
        {
            ReleaseResources();
        }

        private void SlimDxGraph_Loaded(object sender, RoutedEventArgs e)
        {
            Initialize(true);
        }

        private void SlimDxGraph_Unloaded(object sender, RoutedEventArgs e)
        {
            Release();
        }

        /// <summary>
        /// The Release extension tolerates null, so texture slots that were never created are
        /// skipped safely.
        /// </summary>
        private void ReleaseResources()
        {
            bgBuffer.Release();
            emgBuffer.Release();
            thresholdBuffer.Release();
            workRestBuffer.Release();
            markersBuffer.Release();
            stimOutlineBuffer.Release();
            for (int i = 0; i < 4; ++i)
            {
                stimBuffers[i].Release();
                stimTextures[i].Release();
                stimTextures[i] = null;
            }
        }

        /// <summary>
        /// Returns null when there is no usable device, and SetTexture then unbinds the texture
        /// slot. A cached texture is reused until the color for its slot changes, and then it is
        /// replaced.
        /// </summary>
        private Texture GetStimTexture(int index)
        {
            Color color = GetStimColor(index).ToColor();

            if (device is null || device.Disposed)
                return null;

            if (stimTextures[index] is null || stimTextureColors[index] != color)
            {
                stimTextures[index].Release();
                stimTextures[index] = null;

                stimTextures[index] = TextureExtensions.StimPattern(device, color);
                stimTextureColors[index] = color;
            }
            return stimTextures[index];
        }

        #region Private Methods

        private void RecreateVertexBuffers()
        {
            // Flags are reset before drawing, and currentOffset records the Offset these buffers
            // represent.
            changed = false;
            drawnToEnd = true;
            currentOffset = Offset;

            int template1Color = TemplateColor1.ToArgb();
            int template2Color = TemplateColor2.ToArgb();
            int regaColor = RegaColor.ToArgb();

            bool isFilled = IsFilled;

            // Rows start below the marker headers only when markers are shown with headers and at
            // least one exists; otherwise they start after the top padding alone.
            float rowStart = (float)(
                (ShowMarkers && MarkerHeaders && Markers != null && Markers.Count > 0
                    ? Constants.GraphsMarkerHeight
                    : 0) + Constants.GraphsTopPadding);

            #region lines and stim buffers

            RecreateStimBuffer();
            using (emgBuffer.Open())
            {
                // Only a ScaleX of exactly 5 sets this flag for the channel lines.
                bool isDouble = ScaleX == 5;

                // Template thickness scales with height; for example, TemplateThickness 2 at a
                // height of 250 gives 1.
                float templateLineThickness
                    = (float)(TemplateThickness * ActualHeight / 500);

                // The shared point list is emptied before the templates and then collects points
                // from every DrawLine call that follows.
                graphPoints.Clear();
                DrawLine(this, emgBuffer, Template1, template1Color, template1Color,
                    0, templateLineThickness, false,
                    false, false,
                    ref drawnToEnd, graphPoints);
                DrawLine(this, emgBuffer, Template2, template2Color, template2Color,
                    0, templateLineThickness, false,
                    false, false,
                    ref drawnToEnd, graphPoints);

                // The seventh argument is true for channel 1 when it exists; otherwise it is true
                // for channel 2. Channels 3 and 4 always pass false.
                DrawLine(this, emgBuffer, Channel1,
                    WorkColor1.ToArgb(), RestColor1.ToArgb(), regaColor,
                    Constants.GraphLineThickness,
                    isFilled,
                    Channel1 is not null,
                    isDouble,
                    ref drawnToEnd, graphPoints);

                DrawLine(this, emgBuffer, Channel2,
                    WorkColor2.ToArgb(), RestColor2.ToArgb(), regaColor,
                    Constants.GraphLineThickness,
                    isFilled,
                    Channel1 is null,
                    isDouble,
                    ref drawnToEnd, graphPoints);

                DrawLine(this, emgBuffer, Channel3,
                    WorkColor3.ToArgb(), RestColor3.ToArgb(), regaColor,
                    Constants.GraphLineThickness,
                    isFilled,
                    false,
                    isDouble,
                    ref drawnToEnd, graphPoints);

                DrawLine(this, emgBuffer, Channel4,
                    WorkColor4.ToArgb(), RestColor4.ToArgb(), regaColor,
                    Constants.GraphLineThickness,
                    isFilled,
                    false,
                    isDouble,
                    ref drawnToEnd, graphPoints);
            }

            using (workRestBuffer.Open())
                DrawWorkRestLines(this, workRestBuffer, WorkRestLines, rowStart, ref drawnToEnd);
            #endregion

            RecreateMarkersBuffer();
            RecreateThresholdBuffer();
        }

        private void RecreateStimBuffer()
        {
            // The background buffer is reopened here together with the outlines, so background
            // geometry is rebuilt whenever the stimulation geometry is.
            stimChanged = false;
            using (stimOutlineBuffer.Open())
                using (bgBuffer.Open())
                {
                    int stimMax = 4;
                    double graphMax = MaximumX;
                    int skip = StimSkip;

                    // Trailing empty slots are trimmed; for example, if slots 0 and 1 are set and
                    // 2 and 3 are null, stimMax is 2.
                    while (stimMax > 0 && GetStim(stimMax - 1) is null)
                        stimMax--;

                    // All four buffers are cleared so slots beyond stimMax do not keep old
                    // geometry. MainLoop skips the empty ones.
                    for (int i = 0; i < 4; ++i)
                        stimBuffers[i].Clear();
                    for (int i = 0; i < stimMax; ++i)
                    {
                        // logicalIndex selects the target buffer and the color, while i selects
                        // the stimulation value and its position among stimMax rows.
                        var logicalIndex = i + skip;
                        using (stimBuffers[logicalIndex].Open())
                            DrawStim(this,
                                bgBuffer,
                                stimBuffers[logicalIndex],
                                stimOutlineBuffer,
                                GetStim(i),
                                i,
                                stimMax,
                                graphMax,
                                i,
                                GetStimColor(logicalIndex).ToArgb(),
                                currentOffset,
                                ref drawnToEnd);
                    }
                }
        }

        private void RecreateMarkersBuffer()
        {
            using (markersBuffer.Open())
            {
                DrawMarkers(
                    this,
                    markersBuffer,
                    Markers,
                    markerStart,
                    markerEnd,
                    AddingMarkerType
                );
            }
        }

        private void RecreateThresholdBuffer()
        {
            using (thresholdBuffer.Open())
            {
                // Threshold lines use the work colors darkened by half and are drawn 2 wide, one
                // for each enabled threshold.
                int thresholdColor1 = WorkColor1.Darken(0.5f).ToArgb();
                int thresholdColor2 = WorkColor2.Darken(0.5f).ToArgb();

                if (IsThreshold1Enabled)
                    DrawThreshold(this, thresholdBuffer,
                        Threshold1, thresholdColor1, 2,
                        ref drawnToEnd);

                if (IsThreshold2Enabled)
                    DrawThreshold(this, thresholdBuffer,
                        Threshold2, thresholdColor2, 2,
                        ref drawnToEnd);
            }
        }

        #endregion

        #region DependencyProperty Changed Callbacks

        protected override void OnCollectionChanged()
        {
            changed = true;
        }

        /// <summary>
        /// A MaximumX change only needs the stimulation layout rebuilt. Offset example: if the last
        /// build reached the end and Offset moves from 10 to 12, only a translation is needed;
        /// moving back to 8 forces a full rebuild. Every other property forces a full rebuild.
        /// </summary>
        protected override void OnPropertyChanged(string name)
        {
            switch (name)
            {
                case "MaximumX":
                    stimChanged = true;
                    break;
                case "Offset":
                    if (drawnToEnd && Offset >= currentOffset)
                        offsetChanged = true;
                    else
                        changed = true;
                    break;
                default:
                    changed = true;
                    break;
            }
        }

        #endregion

        #region Protected Methods

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            float actualWidth = (float)ActualWidth;
            float actualHeight = (float)ActualHeight;

            // Scales by 2 / size and shifts by -1, so pixel (0, 0) maps to (-1, -1) and (width,
            // height) maps to (1, 1).
            worldMatrix = Matrix.Scaling(2 / actualWidth, 2 / actualHeight, 1)
                * Matrix.Translation(-1, -1, 0);
        }

        protected override void OnIsAddingMarkerChanged()
        {
            // The marker range is reset and the buffers are rebuilt on every change of marker
            // mode.
            markerStart = -1;
            markerEnd = -1;
            changed = true;
        }

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first, then every vertex buffer and any textures that
            // were created.
            base.Dispose(disposing);

            // Dispose managed resources
            bgBuffer.Dispose();
            emgBuffer.Dispose();
            thresholdBuffer.Dispose();
            workRestBuffer.Dispose();
            markersBuffer.Dispose();
            stimOutlineBuffer.Dispose();
            for (int i = 0; i < 4; ++i)
            {
                stimBuffers[i].Dispose();
                stimTextures[i]?.Dispose();
            }
        }

        #endregion
    }
}
