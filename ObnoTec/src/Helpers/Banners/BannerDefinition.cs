/*
 * Describes one reminder banner: its text keys, icon and buttons, how long a dismissal lasts, when
 * it applies and which action its main button names. Colors are not stored but worked out from
 * Style on every read, so changing Style recolors the whole banner, and any Style other than
 * Warning, Critical or Info falls back to the Warning palette. IsConditionActive is a delegate, so
 * the condition is evaluated each time it is invoked rather than when the definition is built, and
 * it stays null unless set.
 */
using System;

namespace ObnoTec.Helpers.Banners
{
    /// <summary>
    /// Defines a banner configuration including display conditions and actions
    /// </summary>
    public class BannerDefinition
    {
        /// <summary>
        /// Type of banner for dismissal tracking
        /// </summary>
        public BannerType Type { get; set; }
        
        /// <summary>
        /// Priority for display order (lower = higher priority)
        /// </summary>
        public int Priority { get; set; }
        
        /// <summary>
        /// Visual style of the banner
        /// </summary>
        public BannerStyle Style { get; set; }
        
        /// <summary>
        /// Resource key for the message text
        /// </summary>
        public string MessageKey { get; set; }
        
        /// <summary>
        /// Icon to display (emoji or symbol)
        /// </summary>
        public string Icon { get; set; }
        
        /// <summary>
        /// Resource key for the primary button text
        /// </summary>
        public string PrimaryButtonKey { get; set; }
        
        /// <summary>
        /// Resource key for the dismiss button text
        /// </summary>
        public string DismissButtonKey { get; set; }
        
        /// <summary>
        /// How long the dismissal should last
        /// </summary>
        public BannerDismissMode DismissMode { get; set; }
        
        /// <summary>
        /// Function to determine if this banner should be shown
        /// </summary>
        public Func<bool> IsConditionActive { get; set; }
        
        /// <summary>
        /// Method name to execute when primary button is clicked
        /// </summary>
        public string PrimaryActionMethod { get; set; }
        
        /// <summary>
        /// Background color as hex string
        /// </summary>
        public string BackgroundColor
        {
            get
            {
                // The default arm covers any other BannerStyle value, including values cast from
                // integers, and returns the Warning background.
                switch (Style)
                {
                    case BannerStyle.Warning: return "#FFF3CD";
                    case BannerStyle.Critical: return "#F8D7DA";
                    case BannerStyle.Info: return "#D1ECF1";
                    default: return "#FFF3CD";
                }
            }
        }
        
        /// <summary>
        /// Border color as hex string
        /// </summary>
        public string BorderColor
        {
            get
            {
                switch (Style)
                {
                    case BannerStyle.Warning: return "#FFECB5";
                    case BannerStyle.Critical: return "#F5C6CB";
                    case BannerStyle.Info: return "#BEE5EB";
                    default: return "#FFECB5";
                }
            }
        }
        
        /// <summary>
        /// Text color as hex string
        /// </summary>
        public string TextColor
        {
            get
            {
                // Text colors per style are the same as PrimaryButtonColor, so the main button
                // uses the banner's text color.
                switch (Style)
                {
                    case BannerStyle.Warning: return "#856404";
                    case BannerStyle.Critical: return "#721C24";
                    case BannerStyle.Info: return "#0C5460";
                    default: return "#856404";
                }
            }
        }
        
        /// <summary>
        /// Icon color as hex string
        /// </summary>
        public string IconColor
        {
            get
            {
                switch (Style)
                {
                    case BannerStyle.Warning: return "#FF8C00";
                    case BannerStyle.Critical: return "#DC3545";
                    case BannerStyle.Info: return "#17A2B8";
                    default: return "#FF8C00";
                }
            }
        }
        
        /// <summary>
        /// Primary button background color as hex string
        /// </summary>
        public string PrimaryButtonColor
        {
            get
            {
                switch (Style)
                {
                    case BannerStyle.Warning: return "#856404";
                    case BannerStyle.Critical: return "#721C24";
                    case BannerStyle.Info: return "#0C5460";
                    default: return "#856404";
                }
            }
        }
        
        /// <summary>
        /// Primary button hover color with transparency as hex string
        /// </summary>
        public string PrimaryButtonHoverColor
        {
            get
            {
                // Each value is the style's PrimaryButtonColor with a leading alpha byte of 20,
                // which WPF reads as #AARRGGBB, so the hover tint lets the banner background show
                // through.
                switch (Style)
                {
                    case BannerStyle.Warning: return "#20856404";
                    case BannerStyle.Critical: return "#20721C24";
                    case BannerStyle.Info: return "#200C5460";
                    default: return "#20856404";
                }
            }
        }
        
        /// <summary>
        /// Secondary button color as hex string
        /// </summary>
        public string SecondaryButtonColor
        {
            get
            {
                // Unknown styles use the Warning value here too, as in the other colors.
                switch (Style)
                {
                    case BannerStyle.Warning: return "#A07C04";
                    case BannerStyle.Critical: return "#943B42";
                    case BannerStyle.Info: return "#2A7A87";
                    default: return "#A07C04";
                }
            }
        }
    }
}
