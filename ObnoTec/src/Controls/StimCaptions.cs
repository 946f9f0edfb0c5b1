/*
 * Draws a localized caption to the left of each graph strip that this instance shows, and only
 * while at least one stimulation sample list holds data. The constructor binds Ch1 to Ch4 to
 * translated text and Stim1 to Stim4 to the inherited data context. The Stim callbacks subscribe
 * to list change events so that newly added samples trigger a repaint. The SetupStim overloads
 * fill the channels array with one-based channel numbers, and the static overload splits them
 * between two instances. OnRender then divides the height below the top padding evenly among those
 * numbers and centres one caption in each strip, from the bottom up.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ObnoTec.Localization;
using ObnoTec.Models;

namespace ObnoTec.Controls
{
    public class StimCaptions : FrameworkElement
    {
        /// <summary>
        /// Caption for channel 1, picked by OnRender when channels contains 1; any change repaints
        /// through ValuesChangedCallback.
        /// </summary>
        public static readonly DependencyProperty Ch1Property =
            DependencyProperty.Register(nameof(Ch1), typeof(string), typeof(StimCaptions),
                new UIPropertyMetadata(null, ValuesChangedCallback));

        public string Ch1
        {
            get { return (string)GetValue(Ch1Property); }
            set { SetValue(Ch1Property, value); }
        }

        public static readonly DependencyProperty Ch2Property =
            DependencyProperty.Register(nameof(Ch2), typeof(string), typeof(StimCaptions),
                new UIPropertyMetadata(null, ValuesChangedCallback));

        public string Ch2
        {
            get { return (string)GetValue(Ch2Property); }
            set { SetValue(Ch2Property, value); }
        }

        public static readonly DependencyProperty Ch3Property =
            DependencyProperty.Register(nameof(Ch3), typeof(string), typeof(StimCaptions),
                new UIPropertyMetadata(null, ValuesChangedCallback));

        public string Ch3
        {
            get { return (string)GetValue(Ch3Property); }
            set { SetValue(Ch3Property, value); }
        }

        public static readonly DependencyProperty Ch4Property =
            DependencyProperty.Register(nameof(Ch4), typeof(string), typeof(StimCaptions),
                new UIPropertyMetadata(null, ValuesChangedCallback));

        public string Ch4
        {
            get { return (string)GetValue(Ch4Property); }
            set { SetValue(Ch4Property, value); }
        }

        /// <summary>
        /// Sample list for channel 1, used only to decide whether any captions are drawn. Its
        /// callback moves the change subscription from the old list to the new one.
        /// </summary>
        public static readonly DependencyProperty Stim1Property =
            DependencyProperty.Register(nameof(Stim1), typeof(IList<Sample>),
                typeof(StimCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));

        public IList<Sample> Stim1 {
            get { return (IList<Sample>)GetValue(Stim1Property); }
            set { SetValue(Stim1Property, value); }
        }

        public static readonly DependencyProperty Stim2Property =
            DependencyProperty.Register(nameof(Stim2), typeof(IList<Sample>),
                typeof(StimCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));

        public IList<Sample> Stim2 {
            get { return (IList<Sample>)GetValue(Stim2Property); }
            set { SetValue(Stim2Property, value); }
        }

        public static readonly DependencyProperty Stim3Property =
            DependencyProperty.Register(nameof(Stim3), typeof(IList<Sample>),
                typeof(StimCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));

        public IList<Sample> Stim3 {
            get { return (IList<Sample>)GetValue(Stim3Property); }
            set { SetValue(Stim3Property, value); }
        }

        public static readonly DependencyProperty Stim4Property =
            DependencyProperty.Register(nameof(Stim4), typeof(IList<Sample>),
                typeof(StimCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));

        public IList<Sample> Stim4 {
            get { return (IList<Sample>)GetValue(Stim4Property); }
            set { SetValue(Stim4Property, value); }
        }

        /// <summary>
        /// Indexed by channel number minus one, so an entry of 1 in channels selects Ch1Property.
        /// Entries in channels must therefore lie between 1 and 4.
        /// </summary>
        private static DependencyProperty[] Channels = new [] {
            Ch1Property, Ch2Property, Ch3Property, Ch4Property
        };

        /// <summary>
        /// AllStimsAreEmpty scans this array, so all four lists count equally and their order does
        /// not matter.
        /// </summary>
        private static DependencyProperty[] Stims = new [] {
            Stim1Property, Stim2Property, Stim3Property, Stim4Property
        };

        public StimCaptions()
        {
            // Leaves mouse input to the elements beneath, since this element only paints text over
            // the graphs.
            this.IsHitTestVisible = false;
            this.SetBinding(StimCaptions.Ch1Property, Translate.Binding("Ch1"));
            this.SetBinding(StimCaptions.Ch2Property, Translate.Binding("Ch2"));
            this.SetBinding(StimCaptions.Ch3Property, Translate.Binding("Ch3"));
            this.SetBinding(StimCaptions.Ch4Property, Translate.Binding("Ch4"));
            // Plain path bindings resolve against the inherited DataContext, so its Stim1 to Stim4
            // properties must supply the sample lists.
            this.SetBinding(StimCaptions.Stim1Property, "Stim1");
            this.SetBinding(StimCaptions.Stim2Property, "Stim2");
            this.SetBinding(StimCaptions.Stim3Property, "Stim3");
            this.SetBinding(StimCaptions.Stim4Property, "Stim4");
        }

        /// <summary>
        /// One-based channel numbers, drawn bottom-up in array order. Both null, set by ClearStim,
        /// and empty mean that nothing is drawn.
        /// </summary>
        private int[] channels = new int[0];

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var h = this.ActualHeight;

            if(channels == null || channels.Length == 0)
            {
                return;
            }

            if(this.AllStimsAreEmpty())
            {
                return;
            }

            // Each channel gets an equal strip of the height below the top padding. For example,
            // 300 units left for 3 channels gives strips of 100.
            var graphHeight = (h - Constants.GraphsTopPadding) / this.channels.Length;

            for(var j = 0; j < this.channels.Length; j++)
            {
                var formatedText = this.CreateFormattedText((string)GetValue(Channels[channels[j] - 1]));
                // The text is centred vertically in strip j, counted from the bottom. With h =
                // 400, a strip of 100, j = 1 and a text height of 18, y = 400 - 100 - 50 - 9 =
                // 241.
                drawingContext.DrawText(formatedText, new Point(10, h - graphHeight * j - graphHeight / 2 - formatedText.Height / 2));
            }
        }

        private FormattedText CreateFormattedText(string text)
        {
            // Uses the system caption font family and style, but with the weight forced to
            // regular.
            var typeface = new Typeface(SystemFonts.CaptionFontFamily, SystemFonts.CaptionFontStyle,
                FontWeights.Regular, FontStretches.Normal);

            // Fixed size 14, black, with pixels-per-dip 1, so the text is not scaled to the
            // monitor DPI.
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
                14, Brushes.Black, 1);
        }

        public void ClearStim()
        {
            // Null is handled by the first guard in OnRender, so the next render draws nothing.
            this.channels = null;
            this.InvalidateVisual();
        }

        public void SetupStim(int[] channels)
        {
            // Stores the caller's array reference as it is, and each entry must be between 1 and
            // 4.
            this.channels = channels;
            this.InvalidateVisual();
        }

        public void SetupStim(int channels)
        {
            // A count from 1 to 4 gives channels 1 through that count. Any other count, including
            // 0 or a negative number, gives an empty array and no captions.
            if(channels == 1)
            {
                this.channels = new[] { 1 };
            }
            else if(channels == 2)
            {
                this.channels = new [] { 1, 2 };
            }
            else if(channels == 3)
            {
                this.channels = new [] { 1, 2, 3 };
            }
            else if (channels == 4)
            {
                this.channels = new [] { 1, 2, 3, 4 };
            }
            else
            {
                this.channels = new int[0];
            }
            this.InvalidateVisual();
        }

        public static void SetupStim(StimCaptions captions1, StimCaptions captions2, int channels)
        {
            // If either instance is null, neither one is changed.
            if(captions1 == null || captions2 == null)
            {
                return;
            }

            // Odd channels go to captions1 and even channels to captions2. For example, 3 gives
            // [1, 3] and [2], and channel 1 is drawn in the bottom strip of captions1.
            if (channels == 1)
            {
                captions1.SetupStim(new[] { 1 });
                captions2.SetupStim(new int[0]);
            }
            else if(channels == 2)
            {
                captions1.SetupStim(new[] { 1 });
                captions2.SetupStim(new[] { 2 });
            }
            else if(channels == 3)
            {
                captions1.SetupStim(new[] { 1, 3 });
                captions2.SetupStim(new[] { 2 });
            }
            else if(channels == 4)
            {
                captions1.SetupStim(new[] { 1, 3 });
                captions2.SetupStim(new[] { 2, 4 });
            }
            else
            {
                // Any count outside 1 to 4 clears both panels.
                captions1.SetupStim(new int[0]);
                captions2.SetupStim(new int[0]);
            }
        }

        private bool AllStimsAreEmpty()
        {
            // Null entries are skipped. A value that is not an IList of Sample counts as empty,
            // and the first list with at least one sample ends the scan.
            foreach(var stim in Stims)
            {
                if(stim == null)
                {
                    continue;
                }
                
                var stimValue = GetValue(stim) as IList<Sample>;
                if(stimValue != null && stimValue.Count > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Repaints on every change to a bound list, including a clear, so captions disappear once
        /// all lists are empty again.
        /// </summary>
        private void CollectionChangedCallback(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.InvalidateVisual();
        }

        private static void ValuesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((StimCaptions)d).InvalidateVisual();
        }

        /// <summary>
        /// Runs when a Stim property is assigned a new list, not when the contents of a list
        /// change.
        /// </summary>
        private static void CollectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = (StimCaptions)d;
            var oldValue = e.OldValue as INotifyCollectionChanged;
            var newValue = e.NewValue as INotifyCollectionChanged;

            if (oldValue != null)
            {
                // Detaching first stops a replaced list from repainting this control and from
                // keeping it referenced.
                oldValue.CollectionChanged -= self.CollectionChangedCallback;
            }

            // A list without INotifyCollectionChanged still causes the repaint below, but later
            // changes to its contents cause no repaint.
            if (newValue != null)
            {
                newValue.CollectionChanged += self.CollectionChangedCallback;
            }
            self.InvalidateVisual();
        }
    }
}
