/*
 * Lets the text of a PasswordBox be bound through an attached Password property that binds two-way
 * by default. Setting the property writes into the box and hooks its PasswordChanged event, and
 * each change typed in the box is copied back into the property.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Controls
{
    public class PasswordBoxHelper : DependencyObject
    {
        // an attached behavior wrapper for the PasswordChanged event
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password",
                typeof(string), typeof(PasswordBox),
                new FrameworkPropertyMetadata("*", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, PropertyChangedCallback)
                );

        public static string GetPassword(DependencyObject obj)
        {
            return (string)obj.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject obj, string value)
        {
            obj.SetValue(PasswordProperty, value);
        }

        #region private

        /// This event handler acts as the setter for the Password property.
        /// The UI is responsible for updating the property via this handler.
        private static void PropertyChangedCallback(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            PasswordBox pb = d as PasswordBox;
            string newPassword = e.NewValue as String;
            // The equality check ends the loop in which the event handler writes the property,
            // which calls back here with the value the box already holds.
            if (pb.Password != newPassword)
            {
                pb.Password = newPassword;
            }
            // register handlers, also when the value pushed is the one the box already holds
            pb.PasswordChanged -= RoutedEventHandler;
            // Removing before adding keeps a single subscription however often a value is
            // pushed.
            pb.PasswordChanged += RoutedEventHandler;
        }

        // this event handler acts as the setter for the Password property from the UI direction
        private static void RoutedEventHandler(Object sender, RoutedEventArgs e)
        {
            PasswordBox pb = sender as PasswordBox;
            pb.SetValue(PasswordBoxHelper.PasswordProperty, pb.Password);
        }

        #endregion
    }
}
