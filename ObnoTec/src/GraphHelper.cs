/*
 * Lays out the two graph channel panels for a view mode. It clears existing bindings, places the
 * grids in rows, binds channels with the given suffix, sets visibility and resets the stimulation
 * setup on graphs, captions and the optional stim captions. In Normal mode each panel gets its own
 * row, and stimulation is shared across each pair through the static SetupStim. In the other modes
 * the visible panel spans two rows and sets up stimulation alone while its hidden partner is
 * cleared.
 */
using ObnoTec.Controls;
using System.Windows;
using System.Windows.Controls;
using ObnoTec.Models;

namespace ObnoTec
{
    public static class GraphHelper
    {

		/// <summary>
		/// stimCaptions1 and stimCaptions2 are optional, but they are used only when both are
		/// given; any other ViewMode value only clears the bindings.
		/// </summary>
		public static void SetupBindings(ViewMode viewMode, int stimCount, string suffix,
			GraphBaseControl channel1, GraphBaseControl channel2, Grid channel1Grid, Grid channel2Grid,
			FrameworkElement channel1Caption, FrameworkElement channel1And2Caption,
			GraphCaptions captions1, GraphCaptions captions2,
			StimCaptions stimCaptions1, StimCaptions stimCaptions2)
		{
			// Clear Bindings
			channel1.ClearBindings();
			channel2.ClearBindings();

			switch (viewMode)
			{
				case ViewMode.ViewDual:
					// Restores what other modes change: row span back to 1 and channel2Grid back
					// to row 2 after Ch2Only moved it to row 0.
					Grid.SetRowSpan(channel1Grid, 1);
					Grid.SetRowSpan(channel2Grid, 1);
					Grid.SetRow(channel2Grid, 2);
					channel1.BindChannel(1, suffix);
					channel2.BindChannel(2, suffix);
					channel1.Visibility = Visibility.Visible;
					channel2.Visibility = Visibility.Visible;
					channel1Grid.Visibility = Visibility.Visible;
					channel2Grid.Visibility = Visibility.Visible;
					channel1Caption.Visibility = Visibility.Visible;
					channel1And2Caption.Visibility = Visibility.Hidden;
					channel1.ClearStim();
					channel2.ClearStim();
					GraphBaseControl.SetupStim(channel1, channel2, stimCount);
					captions1.ClearStim();
					captions2.ClearStim();
					GraphCaptions.SetupStim(captions1, captions2, stimCount);
					if (stimCaptions1 != null && stimCaptions2 != null)
					{
						stimCaptions1.ClearStim();
						stimCaptions2.ClearStim();
						StimCaptions.SetupStim(stimCaptions1, stimCaptions2, stimCount);
					}
					break;
				// Channels 1 to 4 are all bound to the first graph, and the combined caption
				// replaces the channel 1 caption.
				case ViewMode.ViewMerged:
					Grid.SetRowSpan(channel1Grid, 2);
					channel1.BindChannel(1, suffix);
					channel1.BindChannel(2, suffix);
					channel1.BindChannel(3, suffix);
					channel1.BindChannel(4, suffix);
					channel1.Visibility = Visibility.Visible;
					channel2.Visibility = Visibility.Collapsed;
					channel1Grid.Visibility = Visibility.Visible;
					channel2Grid.Visibility = Visibility.Collapsed;
					channel1Caption.Visibility = Visibility.Hidden;
					channel1And2Caption.Visibility = Visibility.Visible;
					channel2.ClearStim();
					channel1.SetupStim(stimCount);
					captions2.ClearStim();
					captions1.SetupStim(stimCount);
					if (stimCaptions1 != null && stimCaptions2 != null)
					{
						stimCaptions2.ClearStim();
						stimCaptions1.SetupStim(stimCount);
					}
					break;
				// channel2Grid keeps its current row here; it is only collapsed.
				case ViewMode.ViewChannel1:
					Grid.SetRowSpan(channel1Grid, 2);
					channel1.BindChannel(1, suffix);
					channel1.Visibility = Visibility.Visible;
					channel2.Visibility = Visibility.Collapsed;
					channel1Grid.Visibility = Visibility.Visible;
					channel2Grid.Visibility = Visibility.Collapsed;
					channel1Caption.Visibility = Visibility.Visible;
					channel1And2Caption.Visibility = Visibility.Hidden;
					channel2.ClearStim();
					channel1.SetupStim(stimCount);
					captions2.ClearStim();
					captions1.SetupStim(stimCount);
					if (stimCaptions1 != null && stimCaptions2 != null)
					{
						stimCaptions2.ClearStim();
						stimCaptions1.SetupStim(stimCount);
					}
					break;
				case ViewMode.ViewChannel2:
					// channel2Grid moves up to row 0 and spans both rows. The caption elements
					// keep the visibility left by the previous mode.
					Grid.SetRowSpan(channel2Grid, 2);
					Grid.SetRow(channel2Grid, 0);
					channel2.BindChannel(2, suffix);
					channel1.Visibility = Visibility.Collapsed;
					channel2.Visibility = Visibility.Visible;
					channel1Grid.Visibility = Visibility.Collapsed;
					channel2Grid.Visibility = Visibility.Visible;
					channel1.ClearStim();
					channel2.SetupStim(stimCount);
					captions1.ClearStim();
					captions2.SetupStim(stimCount);
					if (stimCaptions1 != null && stimCaptions2 != null)
					{
						stimCaptions1.ClearStim();
						stimCaptions2.SetupStim(stimCount);
					}
					break;
			}
		}

	}
}
