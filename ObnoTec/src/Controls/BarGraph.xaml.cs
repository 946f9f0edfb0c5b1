/*
 * Draws Values as a row of equal-width bars across the element, with Maximum mapped to the full
 * height. All four dependency properties share one change callback that invalidates the visual, so
 * WPF calls OnRender again, which redraws everything from the current values. Editing items inside
 * the same list raises no property change, so it does not redraw.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ObnoTec.Controls {
  public class BarGraph : FrameworkElement {
    
    public IList<double> Values {
      get => (IList<double>) GetValue( ValuesProperty );
      set => SetValue( ValuesProperty, value );
    }

    public AlignmentY Alignment {
      get => (AlignmentY) GetValue( AlignmentProperty );
      set => SetValue( AlignmentProperty, value );
    }

    public Brush Brush {
      get => (Brush) GetValue( BrushProperty );
      set => SetValue( BrushProperty, value );
    }

    public double Maximum {
      get => (double) GetValue( MaximumProperty );
      set => SetValue( MaximumProperty, value );
    }

    public static readonly DependencyProperty ValuesProperty 
      = DependencyProperty.Register( nameof(Values), typeof(IList<double>), typeof(BarGraph), 
        new UIPropertyMetadata( null, ValuesChangedCallback ) );

    public static readonly DependencyProperty AlignmentProperty 
      = DependencyProperty.Register( nameof(Alignment), typeof(AlignmentY), typeof(BarGraph), 
        new UIPropertyMetadata( AlignmentY.Bottom, ValuesChangedCallback ) );

    public static readonly DependencyProperty BrushProperty 
      = DependencyProperty.Register( nameof(Brush), typeof(Brush), typeof(BarGraph), 
        new UIPropertyMetadata( Brushes.Red, ValuesChangedCallback ) );

    public static readonly DependencyProperty MaximumProperty 
      = DependencyProperty.Register( nameof(Maximum), typeof(double), typeof(BarGraph), 
        new UIPropertyMetadata( 0.0, ValuesChangedCallback ) );

    private static void ValuesChangedCallback( DependencyObject d, DependencyPropertyChangedEventArgs e ) {
      (d as BarGraph)?.InvalidateVisual();
    }

    public BarGraph() {
      ClipToBounds = true;
    }

    protected override void OnRender( DrawingContext context ) {
      base.OnRender( context );
      var values = Values;
      var maximum = Maximum;
      // With the default Maximum of 0.0 nothing is drawn, so Maximum must be set first; this also
      // avoids dividing by zero below.
      if( values == null || maximum == 0.0 )
        return;

      var totalWidth = ActualWidth;
      var totalHeight = ActualHeight;

      // An empty list makes this width infinite, but the loop below then never runs.
      var barWidth = totalWidth / values.Count;

      var bottom = Alignment == AlignmentY.Bottom;

      var brush = Brush;

      for( var index = 0; index < values.Count; index++ ) {
        var value = values[index];
        if( value == 0.0 )
	        continue;

        // For example, value 5 with Maximum 100 in a 200-pixel-high element gives a 10-pixel bar.
        var height = value / maximum * totalHeight;
        if( height < 0 )
	        continue;

        // Small positive bars are raised to 3 pixels so they stay visible; value 1 in the example
        // above would give 2 pixels, so it is drawn as 3.
        if( height > 0 && height < 3.0 )
	        height = 3.0;

        var x = barWidth * index;

        // Bottom-aligned bars start at totalHeight minus height and rise; otherwise they hang from
        // y = 0.
        var y = bottom ? totalHeight - height : 0;

        // Guidelines snap the bar edges to device pixels so neighbouring bars stay crisp; the set
        // is popped after each bar.
        var guideLines = new GuidelineSet( new [] { x + 0.5, x + barWidth + 0.5 }, new [] { 0.5, totalHeight + 0.5 } );

        context.PushGuidelineSet( guideLines );
        context.DrawRectangle( brush, null, new Rect( x, y, barWidth, height ) );
        context.Pop();
      }
    }

  }
}
