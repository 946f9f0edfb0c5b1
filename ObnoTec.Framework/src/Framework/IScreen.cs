/*
 * The contracts that ScreenConductor, Show and the view models meet on: a screen that the shell
 * activates, deactivates and asks before closing, a screen stacked on a parent, the shell that
 * opens screens, and a modal window with an optional result.
 */
namespace ObnoTec.Framework {
    public interface IScreen {
        void Activate();
        void Deactivate();
        bool CanClose();
    }

    public interface IStackableScreen : IScreen {
        IScreen Parent { get; set; }
    }

    public interface IShell {
        void OpenScreen( IScreen screen, bool ignoreCanClose );
    }

    public interface IWindow {
        void Activate();
        void Deactivate();
        bool CanClose();
    }

    public interface IWindow<T> : IWindow {
        T Result { get; }
    }
}
