/*
 * Hands Execute a delegate tied to the calling thread's dispatcher: actions run at once on that
 * thread and are queued with BeginInvoke from any other thread.
 */
using System.Windows.Threading;

namespace ObnoTec.Framework {
    public static class ExecuteWpf {
        public static void InitializeWithDispatcher() {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Execute.Initialize( action => {
                if( dispatcher.CheckAccess() ) {
                    action();
                }
                else {
                    dispatcher.BeginInvoke( action );
                }
            } );
        }
    }
}
