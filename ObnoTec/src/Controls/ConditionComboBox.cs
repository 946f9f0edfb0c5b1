/*
 * Editable combo box over App.Conditions that keeps the two-way Condition property in step with
 * what the user picks or types. Picking an item sets Condition to it. Typing while Condition is
 * null or unsaved (Id 0) creates or renames an unsaved condition, and clearing the text sets
 * Condition to null. Setting Condition from outside selects it if it is listed, or otherwise shows
 * its Name as text.
 */
using ObnoTec.Models;
using ObnoTec.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Condition = ObnoTec.Models.Condition;

namespace ObnoTec.Controls
{
	public class ConditionComboBox : ComboBox
	{
		public static readonly DependencyProperty ConditionProperty = DependencyProperty.Register("Condition",
				typeof(ConditionViewModel), typeof(ConditionComboBox), new FrameworkPropertyMetadata
				{
					BindsTwoWayByDefault = true,
					DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
					PropertyChangedCallback = ConditionChangedCallback
				});

		public ConditionViewModel Condition
		{
			get { return (ConditionViewModel)GetValue(ConditionProperty); }
			set { SetValue(ConditionProperty, value); }
		}

		private bool applyingCondition;

		public ConditionComboBox()
		{
			IsEditable = true;
			ItemsSource = App.Conditions;
			DisplayMemberPath = nameof(ConditionViewModel.Description);
			// Listens for the routed TextChanged event that bubbles up from the editable text box.
			AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(TextChangedHanler));
		}

		private void TextChangedHanler(object sender, TextChangedEventArgs e)
		{
			// A condition with a non-zero Id is never renamed by typing; only null or unsaved
			// conditions follow the text.
			if (Condition == null || Condition.Id == 0)
			{
				if (string.IsNullOrWhiteSpace(Text))
				{
					Condition = null;
					return;
				}

				// Reusing the unsaved condition keeps one object while the user types, instead of
				// creating a new one per keystroke.
				if (Condition != null && Condition.Id == 0)
				{
					Condition.Name = Text;
				}
				else
				{
					Condition = new ConditionViewModel(new Condition { Name = Text });
				}
			}
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			if (!applyingCondition) Condition = SelectedItem as ConditionViewModel;

			base.OnSelectionChanged(e);
		}

		static void ConditionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			ConditionComboBox control = (ConditionComboBox)d;
			ConditionViewModel value = (ConditionViewModel)e.NewValue;

			if (control.Items.Contains(value))
			{
				control.SelectedItem = value;
			}
			else
			{
				control.applyingCondition = true;
				try
				{
					control.SelectedItem = null;
				}
				finally
				{
					control.applyingCondition = false;
				}
				// Setting Text re-enters TextChangedHanler; for an unsaved value this only writes
				// the same Name back.
				if (value != null) control.Text = value.Name;
			}
		}
	}
}
