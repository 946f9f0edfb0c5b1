/*
 * Keeps the single active screen of a shell and switches between screens, with a stack formed by
 * IStackableScreen.Parent links. Opening a stackable screen pushes the current screen as its
 * parent without asking it to close. Opening that parent again pops back. Opening any other screen
 * first asks the whole chain whether it can close.
 */
using System;

namespace ObnoTec.Framework {
    public abstract class ScreenConductor : ViewModel, IShell {
        private IScreen _activeScreen;

        public IScreen ActiveScreen {
            get { return _activeScreen; }
            // Assignment goes through OpenScreen with CanClose checks, so a vetoed assignment
            // leaves the getter's value unchanged.
            set { OpenScreen( value, ignoreCanClose: false ); }
        }

        public void OpenScreen( IScreen screen, bool ignoreCanClose ) {
            if( CanOpenScreen( screen ) ) {
                var stackableScreen = screen as IStackableScreen;
                var activeStackableScreen = _activeScreen as IStackableScreen;

                // if going back to a previous screen don't close it, just reactivate
                if( activeStackableScreen != null && activeStackableScreen.Parent == screen ) {
                    // Going back: only the active screen is asked, and the parent it returns to is
                    // activated again rather than replaced by a new instance.
                    if( !ignoreCanClose && !_activeScreen.CanClose() ) {
                        return;
                    }
                }
                else if( stackableScreen != null ) {
                    // Pushing: the current screen stays alive as the new screen's parent and is
                    // deactivated here; clearing the field stops the deactivation below from
                    // running a second time.
                    stackableScreen.Parent = _activeScreen;
                    if( _activeScreen != null ) {
                        _activeScreen.Deactivate();
                    }
                    _activeScreen = null;
                }
                else if( !ignoreCanClose && !CanClose( _activeScreen ) ) {
                    return;
                }

                if( _activeScreen != null ) {
                    _activeScreen.Deactivate();
                }

                _activeScreen = screen;
                screen.Activate();
                NotifyChange( () => ActiveScreen );

                OnActiveScreenChanged();
            }
        }

        protected virtual void OnActiveScreenChanged() {
        }

        bool CanOpenScreen( IScreen screen ) {
            return screen != null && !screen.Equals( _activeScreen );
        }

        // recursively close screens on the stack to make sure they can close
        bool CanClose( IScreen screen ) {
            if( screen == null ) return true;

            var stackableScreen = screen as IStackableScreen;
            // Short-circuits up the chain: for C pushed on B pushed on A, C is asked first, then
            // B, then A, and the first false stops the check.
            return screen.CanClose() && ( stackableScreen == null || CanClose( stackableScreen.Parent ) );
        }
    }
}
