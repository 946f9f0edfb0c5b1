/*
 * An attached Model property that, when set on a ContentControl, creates the matching view for the
 * value, binds it, and makes it the control's content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObnoTec.Framework {
	// used to attach 'Model' while allowing ConventionManager to match view with viewmodel
	public static class View {
		public static DependencyProperty ModelProperty = DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(ModelChanged));

		public static void SetModel(DependencyObject d, object value) { d.SetValue(ModelProperty, value); }
		public static object GetModel(DependencyObject d) { return d.GetValue(ModelProperty); }

		public static void ModelChanged( object sender, DependencyPropertyChangedEventArgs args ) {
			// Reference-equal values exit early; setting the property to null clears the content.
			if( args.NewValue == args.OldValue ) return;
			UIElement view = null;
			if( args.NewValue != null ) {
				view = ViewLocator.Locate( args.NewValue );
				ViewModelBinder.Bind( args.NewValue, view );
			}

			bool needToRemoveChild = false;

			if( view != null ) {
				// A view still inside another visual parent is detached first, because WPF rejects
				// an element with two parents.
				DependencyObject oldParent = VisualTreeHelper.GetParent( view );
				if( oldParent != null ) {
					needToRemoveChild = true;
					RemoveChild( oldParent, view );
				}
			}

			// The sender must be a ContentControl. A failure to set the content is rethrown with
			// the view type's name, plus "p" when a detach was attempted.
			try {
				( ( ContentControl )sender ).Content = view;
			}
			catch( System.InvalidOperationException e ) {
				var name = view == null ? "null" : view.GetType().Name;
				throw new System.InvalidOperationException( e.Message + " (" + name + " " + ( needToRemoveChild ? "p" : "" ) + ")", e );
			}
		}

		/// <summary>
		/// Clears the child from whichever kind of container holds it.
		/// </summary>
		private static void RemoveChild( DependencyObject parent, UIElement child ) {
			if( parent is Panel ) {
				( ( Panel )parent ).Children.Remove( child );
			}
			if( parent is Decorator ) {
				( ( Decorator )parent ).Child = null;
			}
			if( parent is ContentPresenter ) {
				( ( ContentPresenter )parent ).Content = null;
			}
			if( parent is ContentControl ) {
				( ( ContentControl )parent ).Content = null;
			}
		}
	}
}
