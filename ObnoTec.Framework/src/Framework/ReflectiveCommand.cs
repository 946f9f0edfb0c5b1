/*
 * An ICommand built from a method and an optional bool property on a model object, both called
 * through reflection. When the model raises PropertyChanged for the guard property,
 * CanExecuteChanged is raised so command sources query CanExecute again. Exceptions thrown inside
 * the method are unwrapped and sent to the static HandleException event.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using System.ComponentModel;

namespace ObnoTec.Framework {
    public class ReflectiveCommand : ICommand {
        private readonly PropertyInfo _canExecute;
        private readonly MethodInfo _execute;
        private readonly object _model;
        private readonly bool _hasParameter;

        public event EventHandler CanExecuteChanged;
        public static event Handler<Exception> HandleException;

        public ReflectiveCommand( object model, MethodInfo execute, PropertyInfo canExecute ) {
            _model = model;
            _execute = execute;
            _canExecute = canExecute;

            // A method with exactly one parameter receives the command parameter; any other method
            // is invoked with no arguments.
            _hasParameter = execute.GetParameters().Length == 1;

            var notifyPropertyChanged = _model as INotifyPropertyChanged;
            if( notifyPropertyChanged != null && _canExecute != null ) {
                notifyPropertyChanged.PropertyChanged += ( s, e ) => {
                    if( e.PropertyName == _canExecute.Name && CanExecuteChanged != null ) {
                        CanExecuteChanged(this, EventArgs.Empty);
                    }
                };
            }
        }

        public bool CanExecute( object parameter ) {
            // Without a guard property the command is always enabled; otherwise the property's
            // value is cast to bool.
            return _canExecute == null || ( bool )_canExecute.GetValue( _model, null );
        }

        public void Execute( object parameter ) {
            try {
                if( _hasParameter ) {
                    _execute.Invoke( _model, new object[] { parameter } );
                }
                else {
                    _execute.Invoke( _model, null );
                }
            }
            catch( TargetInvocationException e ) {
                // With no HandleException subscriber, the exception is caught and nothing else
                // happens.
                if( HandleException != null ) {
                    Exception realException = e;
                    // Unwraps nested TargetInvocationException layers down to the exception the
                    // method itself threw.
                    while( realException is TargetInvocationException ) {
                        realException = realException.InnerException;
                    }
                    HandleException( this, Args.Create( realException ) );
                }
            }
        }
    }
}
