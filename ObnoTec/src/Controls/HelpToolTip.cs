/*
 * A tooltip explaining a statistic: a bold title over a wrapped text, both translation keys.
 */
using ObnoTec.Localization;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Controls
{
    public class HelpToolTip : ToolTip
    {
        public HelpToolTip(string header, string text)
        {
            var title = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            title.SetBinding(TextBlock.TextProperty, Translate.Binding(header));
            var body = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 350 };
            if (text != null)
                body.SetBinding(TextBlock.TextProperty, Translate.Binding(text));
            Content = new StackPanel { Children = { title, body } };
        }
    }
}
