/*
 * Runs a Direct3D 9 device created by SlimDxDevice and shows its back buffer through a WPF
 * D3DImage inside a hidden Image child. Initialize creates the device, raises DeviceCreated and
 * DeviceReset and, when asked, hooks OnRendering to CompositionTarget.Rendering. Each frame,
 * throttled to about 16.67 ms unless the size changed, resets the device after a resize; when
 * NeedsRerender holds, it clears the device to white and raises MainLoop between BeginScene and
 * EndScene before handing the buffer to the D3DImage. Errors are counted, and once ten in a row
 * have accumulated the next frame unhooks the handler; Dispose tears down the device, the window
 * and Direct3D.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32.SafeHandles;
using ObnoTec.Controls;
using SlimDX;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls {
    public class SlimDXGraphBase : GraphBaseControl {

        public SlimDXGraphBase(){
            // Throws before any child is created when SlimDxDevice reports no device.
            if (!SlimDxDevice.IsAvailable){
                throw new Exception("DirectX not available");
            }

            this.image = new Image();
            this.d3dimage = new D3DImage();
            this.image.Source = d3dimage;
            // Stays hidden until OnRendering has presented a frame.
            this.image.Visibility = System.Windows.Visibility.Hidden;
            this.Child = image;
        }

        #region - Properties -

        /// <summary>
        /// Only the first assignment is allowed, the constructor's; any later set throws.
        /// </summary>
        public sealed override UIElement Child {
            get { return base.Child; }
            set {
                if (base.Child != null)
                    throw new ApplicationException("Setting the Child property is not allowed.");
                base.Child = value;
            }
        }

        #endregion

        #region - Base Functions -

        /// <summary>
        /// These raisers fire the event only when a handler is attached.
        /// </summary>
        protected virtual void OnMainLoop( EventArgs e ){
            if (MainLoop != null){
                MainLoop( this, e );
            }
        }

        protected virtual void OnDeviceCreated( EventArgs e ){
            if (DeviceCreated != null){
                DeviceCreated( this, e );
            }
        }

        protected virtual void OnDeviceDestroyed( EventArgs e ){
            if (DeviceDestroyed != null){
                DeviceDestroyed( this, e );
            }
        }

        protected virtual void OnDeviceLost( EventArgs e ){
            if (DeviceLost != null){
                DeviceLost( this, e );
            }
        }

        protected virtual void OnDeviceReset( EventArgs e ){
            if (DeviceReset != null){
                DeviceReset( this, e );
            }
        }

        /// <summary>
        /// Catches Render size changed and forces rerender
        /// </summary>
        protected override void OnRenderSizeChanged( SizeChangedInfo sizeInfo ){
            base.OnRenderSizeChanged( sizeInfo );
            // Read by the next OnRendering: it bypasses the throttle, resizes the back buffer and,
            // through the base NeedsRerender, forces a draw.
            this.sizeChanged = true;
        }

        public event EventHandler MainLoop;

        public event EventHandler DeviceCreated;

        public event EventHandler DeviceDestroyed;

        public event EventHandler DeviceLost;

        public event EventHandler DeviceReset;

        /// <summary>
        /// Called to initialize the device
        /// </summary>
        public bool Initialize( bool startThread ){
            try{
                // Kept so OnRendering and the front-buffer handler can reinitialise the same way.
                this.startThread = startThread;

                // Any previous device and back buffer are released first, so a repeat call
                // replaces the device rather than adding one.
                ReleaseDevice();
                int width = (int)ActualWidth;
                int height = (int)ActualHeight;
                // hwnd and direct3D are passed by ref so CreateDevice can set them; they are kept
                // in fields and disposed only in Dispose.
                device = SlimDxDevice.CreateDevice( ref hwnd, ref direct3D, out pp, width, height );

                // Fire Created Event
                OnDeviceCreated( EventArgs.Empty );

                // Fire Reset Event
                OnDeviceReset( EventArgs.Empty );

                if (startThread){
                    // Removing before adding keeps a single subscription across repeated calls.
                    CompositionTarget.Rendering -= OnRendering;
                    CompositionTarget.Rendering += OnRendering;
                    d3dimage.IsFrontBufferAvailableChanged -= OnIsFrontBufferAvailableChanged;
                    d3dimage.IsFrontBufferAvailableChanged += OnIsFrontBufferAvailableChanged;
                }

                // Unlock is attempted only after Lock succeeded.
                bool locked = false;
                try{
                    d3dimage.Lock();
                    locked = true;

                    backBufferSurface = device.GetBackBuffer( 0, 0 );
                    d3dimage.SetBackBuffer( D3DResourceType.IDirect3DSurface9, backBufferSurface.ComPointer );
                }
                finally{
                    if (locked){
                        try{
                            d3dimage.Unlock();
                        }
                        catch (COMException){/* When d3d errors are encountered this can be thrown */}
                    }
                }

                return true;
            }
            catch (Exception){
                // Any failure is reported as false; OnRendering counts it as an error.
                return false;
            }
        }

        /// <summary>
        /// Called to release the device 
        /// </summary>
        public void ReleaseDevice(){
            // DeviceDestroyed is raised only when a live device was disposed.
            if (device != null && !device.Disposed){
                device.Dispose();
                device = null;
                OnDeviceDestroyed( EventArgs.Empty );
            }
            bool locked = false;
            try{
                d3dimage.Lock();
                locked = true;
                // Detaches the surface from the D3DImage before ReleaseBackBuffer disposes it.
                d3dimage.SetBackBuffer( D3DResourceType.IDirect3DSurface9, IntPtr.Zero );
            }
            catch (COMException){/* When d3d errors are encountered this can be thrown */}
            finally{
                if (locked){
                    try{
                        d3dimage.Unlock();
                    }
                    catch (COMException){/* When d3d errors are encountered this can be thrown */}
                }
            }
            ReleaseBackBuffer();
        }

        /// <summary>
        /// Called to release the engine
        /// </summary>
        public void Release(){
            ReleaseDevice();
            // Only the frame hook is removed; the front-buffer handler stays attached.
            CompositionTarget.Rendering -= OnRendering;
        }

        /// <summary>
        /// Return true to force rerender
        /// </summary>
        protected virtual bool NeedsRerender(){
            // Overrides can ask for other draws; the base draws only after a size change.
            return sizeChanged;
        }

        /// <summary>
        /// executes on every composition frame
        /// </summary>
        private void OnRendering( object sender, EventArgs e ){
            var now = DateTime.UtcNow;
            // E.g. a frame 10 ms after the last one returns without work unless the size changed.
            if ((now - lastRenderTime).TotalMilliseconds < MinRenderIntervalMs && !sizeChanged){
                return;
            }

            // The handler unsubscribes itself here and stays off until Initialize hooks it again.
            if (consecutiveErrorCount >= MaxConsecutiveErrors){
                CompositionTarget.Rendering -= OnRendering;
                return;
            }

            int width = (int)ActualWidth;
            int height = (int)ActualHeight;

            try{
                // Set before any work, so failing frames are throttled as well.
                lastRenderTime = now;
                // Creates the device lazily on the first frame or after a release.
                if (device == null && !Initialize( startThread )){
                    consecutiveErrorCount++;
                    return;
                }

                if (sizeChanged){
                    pp.BackBufferWidth = width;
                    pp.BackBufferHeight = height;
                    // The surface held from the back buffer is released before Reset, which
                    // Direct3D 9 needs before it resets a device.
                    ReleaseBackBuffer();

                    System.Threading.Thread.Sleep( 10 );

                    if (device != null){
                        device.Reset( new[] { pp } );
                    }

                    // Raised even when there was no device to reset.
                    OnDeviceReset( EventArgs.Empty );
                }

                if (device != null && d3dimage.IsFrontBufferAvailable && NeedsRerender()){
                    // A lost device is raised as Direct3D9Exception, which the handler below
                    // answers by reinitialising.
                    if (device.TestCooperativeLevel().IsFailure){
                        throw new Direct3D9Exception();
                    }

                    bool locked = false;
                    try{
                        d3dimage.Lock();
                        locked = true;

                        device.Clear( ClearFlags.Target, new Color4( System.Drawing.Color.White ), 0.0f, 0 );
                        device.BeginScene();

                        OnMainLoop( EventArgs.Empty );

                        device.EndScene();

                        // Fetched again each frame, so after a Reset the D3DImage gets the current
                        // surface.
                        backBufferSurface = device.GetBackBuffer( 0, 0 );
                        d3dimage.SetBackBuffer( D3DResourceType.IDirect3DSurface9, backBufferSurface.ComPointer );

                        d3dimage.AddDirtyRect( new Int32Rect( 0, 0, d3dimage.PixelWidth, d3dimage.PixelHeight ) );
                        image.Visibility = Visibility.Visible;
                    }
                    finally{
                        if (locked){
                            try{
                                d3dimage.Unlock();
                            }
                            catch (COMException){/* When d3d errors are encountered this can be thrown */}
                        }
                    }
                }

                // Reached after any frame without an exception, including frames that drew
                // nothing.
                consecutiveErrorCount = 0;
            }
            catch (Direct3D9Exception){
                consecutiveErrorCount++;
                Initialize( startThread );
            }
            catch (COMException){
                consecutiveErrorCount++;
                // COM errors reinitialise only while under the limit, and a failed
                // reinitialisation is ignored.
                if (consecutiveErrorCount < MaxConsecutiveErrors){
                    try{ Initialize( startThread ); }catch{ }
                }
            }
            catch (System.NullReferenceException){
                // We get weird null ref exceptions from SLiMDS while the window
                // thread is shutting down. We just write them off and continue
                // rendering.
            }
            catch (OutOfMemoryException){
                // Force cleanup; the device is recreated on the next frame.
                consecutiveErrorCount++;
                ReleaseDevice();
                // Two forced collections around the finalizer wait also let objects freed by
                // finalizers be collected.
                System.GC.Collect( 2, GCCollectionMode.Forced );
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect( 2, GCCollectionMode.Forced );
            }

            // Reached after a normal frame or any caught exception, but not after the early
            // returns, so a frame that failed to initialise keeps sizeChanged set.
            sizeChanged = false;
        }

        private void ReleaseBackBuffer(){
            if (backBufferSurface != null && !backBufferSurface.Disposed){
                backBufferSurface.Dispose();
                backBufferSurface = null;
            }
        }

        /// <summary>
        /// A lost front buffer unhooks the frame handler; a regained one calls Initialize, which
        /// hooks it again when startThread is set.
        /// </summary>
        private void OnIsFrontBufferAvailableChanged( object sender, DependencyPropertyChangedEventArgs e ){
            if (d3dimage.IsFrontBufferAvailable){
                Initialize( startThread );
            }
            else{
                CompositionTarget.Rendering -= OnRendering;
            }
        }

        protected override void Dispose( bool disposing ){
            base.Dispose( disposing );
            Release();
            // direct3D and hwnd outlive ReleaseDevice and are disposed only here.
            if (direct3D != null && !direct3D.Disposed){
                direct3D.Dispose();
                direct3D = null;
            }
            if (hwnd != null && !hwnd.IsDisposed){
                hwnd.Dispose();
                hwnd = null;
            }
        }

        #endregion

        #region - Fields -

        private Surface backBufferSurface;
        /// <summary>
        /// Present parameters from CreateDevice; OnRendering edits their size and passes them to
        /// Reset.
        /// </summary>
        private PresentParameters pp;
        private Image image;
        private HwndSource hwnd;
        private SlimDX.Direct3D9.Direct3D direct3D;
        private D3DImage d3dimage;
        private bool startThread;
        private bool sizeChanged;
        /// <summary>
        /// Protected so subclasses can draw with it from MainLoop.
        /// </summary>
        protected Device device;
        private const double MinRenderIntervalMs = 16.67;
        private DateTime lastRenderTime = DateTime.MinValue;
        private const int MaxConsecutiveErrors = 10;
        /// <summary>
        /// Reset after each frame that ends without an exception, incremented on each failure.
        /// </summary>
        private int consecutiveErrorCount = 0;

        #endregion
    }
}
