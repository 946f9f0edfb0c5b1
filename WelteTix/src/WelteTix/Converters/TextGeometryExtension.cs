/*
 * Turns a string into a WPF Geometry outline, so XAML can use text as a shape. When XAML is
 * loaded, the markup extension formats the text with the configured font family, weight and size,
 * then converts the glyphs to geometry.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using FontStyle = System.Windows.FontStyle;
using FontWeight = System.Windows.FontWeight;
using FontFamily = System.Windows.Media.FontFamily;

namespace WelteTix.Converters
{
    public class TextGeometryExtension : MarkupExtension
    {
        /// <summary>
        /// Lets XAML pass Text as the first positional argument.
        /// </summary>
        [ConstructorArgument("Text")]
        public string Text { get; set; }

        public int FontSize { get; set; }
        public FontWeight FontWeight { get; set; }
        public string FontFamily { get; set; }

        public TextGeometryExtension()
        {
            Text = "";
            FontSize = 16;
            FontWeight = FontWeights.Normal;
            FontFamily = "Tahoma";
        }

        public TextGeometryExtension(string text) : this()
        {
            Text = text ?? "";
        }

        /// <summary>
        /// The brush only satisfies FormattedText and does not affect the outline, which starts at
        /// the origin with pixels-per-DIP fixed at 1.0.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var typeface = new Typeface(
                new FontFamily(FontFamily),
                FontStyles.Normal,
                FontWeight,
                FontStretches.Normal
            );

            var formatted = new FormattedText(
                Text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                FontSize,
                Brushes.Black,
                1.0
            );

            return formatted.BuildGeometry(new Point(0, 0));
        }

    }
}
