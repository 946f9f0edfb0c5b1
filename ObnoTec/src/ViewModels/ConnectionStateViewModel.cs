/*
 * Empty view model types whose only role is to mark distinct connection states.
 */
using ObnoTec.Framework;

namespace ObnoTec.ViewModels
{
    public abstract class ConnectionStateViewModel : ViewModel
    {

    }

    public class ConnectedStateViewModel : ConnectionStateViewModel
    {

    }

    public class ReconnectingStateViewModel : ConnectionStateViewModel
    {

    }
}
