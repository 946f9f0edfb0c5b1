/*
 * Joins a view to its view model by convention. The view's DataContext becomes the view model and
 * the view model remembers its view. Each element the view's XAML names (x:Name, a trailing '_'
 * dropped, so "Close_" stands for Close) is joined to the view model member of that name: a
 * method becomes the element's command, guarded by a bool property Can<Name> when there is one; a
 * property is bound to the element's main property (two-way where both sides can be written; lists
 * and View.Model one-way), which SetBoundProperty can set per control type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace ObnoTec.Framework {
    public static class ViewModelBinder {
        private static readonly Dictionary<Type, DependencyProperty> boundProperties = new Dictionary<Type, DependencyProperty> {
            { typeof( TextBox ), TextBox.TextProperty },
            { typeof( TextBlock ), TextBlock.TextProperty },
            { typeof( Run ), Run.TextProperty },
            { typeof( ToggleButton ), ToggleButton.IsCheckedProperty },
            { typeof( RangeBase ), RangeBase.ValueProperty },
            { typeof( ItemsControl ), ItemsControl.ItemsSourceProperty },
            { typeof( ContentControl ), View.ModelProperty },
        };

        public static void SetBoundProperty<T>( DependencyProperty property ) {
            boundProperties[typeof( T )] = property;
        }

        public static void Bind( object viewModel, UIElement view ) {
            var element = view as FrameworkElement;
            if( element == null ) return;

            element.DataContext = viewModel;
            var model = viewModel as ViewModel;
            if( model != null ) model.boundView = view;

            var names = NameScope.GetNameScope( element ) as IEnumerable<KeyValuePair<string, object>>;
            if( viewModel == null || names == null ) return;

            var type = viewModel.GetType();
            foreach( var pair in names ) {
                var name = pair.Key.TrimEnd( '_' );
                var target = pair.Value as DependencyObject;
                if( target == null || name.Length == 0 ) continue;

                var method = type.GetMethod( name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null )
                    ?? FindMethodWithOneParameter( type, name );
                if( method != null ) {
                    var commandProperty = GetCommandProperty( target );
                    if( commandProperty != null ) {
                        var guard = type.GetProperty( "Can" + name, BindingFlags.Public | BindingFlags.Instance );
                        if( guard != null && guard.PropertyType != typeof( bool ) ) guard = null;
                        target.SetValue( commandProperty, new ReflectiveCommand( viewModel, method, guard ) );
                    }
                    continue;
                }

                var property = type.GetProperty( name, BindingFlags.Public | BindingFlags.Instance );
                if( property == null ) continue;
                var boundProperty = GetBoundProperty( target.GetType() );
                if( boundProperty == null ) continue;

                var binding = new Binding( property.Name ) {
                    Mode = property.CanWrite && !boundProperty.ReadOnly && boundProperty != ItemsControl.ItemsSourceProperty && boundProperty != View.ModelProperty
                        ? BindingMode.TwoWay : BindingMode.OneWay,
                    ValidatesOnDataErrors = true,
                };
                if( binding.Mode == BindingMode.TwoWay ) binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                BindingOperations.SetBinding( target, boundProperty, binding );
            }
        }

        private static MethodInfo FindMethodWithOneParameter( Type type, string name ) {
            foreach( var method in type.GetMethods( BindingFlags.Public | BindingFlags.Instance ) ) {
                if( method.Name == name && method.GetParameters().Length == 1 && !method.IsSpecialName ) return method;
            }
            return null;
        }

        private static DependencyProperty GetCommandProperty( DependencyObject target ) {
            if( target is ButtonBase ) return ButtonBase.CommandProperty;
            if( target is MenuItem ) return MenuItem.CommandProperty;
            if( target is Hyperlink ) return Hyperlink.CommandProperty;
            return null;
        }

        private static DependencyProperty GetBoundProperty( Type type ) {
            for( ; type != null; type = type.BaseType ) {
                DependencyProperty property;
                if( boundProperties.TryGetValue( type, out property ) ) return property;
            }
            return null;
        }
    }
}
