/*
 * Finds a view by renaming the view model's type, and creates a new instance of it.
 */
using System;
using System.Windows;

namespace ObnoTec.Framework {

	public static class ViewLocator {

		public static UIElement Locate( object viewModel ) {
			// Every "Model" in the whole name is removed, so App.ViewModels.MainViewModel becomes
			// App.Views.MainView.
			var viewTypeName = viewModel.GetType().AssemblyQualifiedName.Replace("Model", "").Replace(".s.", ".Views.");
			object element = Activator.CreateInstance(Type.GetType(viewTypeName));
			return (UIElement)element;
		}
	}
}
