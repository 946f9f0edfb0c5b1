/*
 * Base for the view models that Show.Window opens as modal windows. Closing goes through
 * Show.Close, so the window's CanClose guard still applies; Cancel closes with no result.
 */
namespace ObnoTec.Framework {
    public abstract class WindowViewModel : ViewModel, IWindow {
        public virtual void Activate() { }
        public virtual void Deactivate() { }
        public virtual bool CanClose() { return true; }
        public virtual void Cancel() { Close(); }
        public virtual void Close() { Show.Close( this ); }
    }

    public abstract class WindowViewModel<T> : WindowViewModel, IWindow<T> {
        public T Result { get; set; }

        public virtual void Close( T result ) {
            Result = result;
            Close();
        }
    }
}
