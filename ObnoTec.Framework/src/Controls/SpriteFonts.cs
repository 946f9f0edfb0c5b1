/*
 * Holds the one predefined bitmap font for chart labels. It covers only the digits, '+', '-', '.',
 * ',', 'e' and 'E', which is enough for plain and exponent-form numbers.
 */
using System.Collections.Generic;
using System.Drawing;
using SlimDX.Direct3D9;

namespace ObnoTec.Controls
{
    public static class SpriteFonts
    {
        /// <summary>
        /// Created when the class is first used, which loads the atlas image through SpriteFont's
        /// constructor. Text containing any other character throws when it is measured or laid out.
        /// </summary>
        public static readonly SpriteFont GraphFont = new SpriteFont(
            "Images/GraphFont.png",
            new Dictionary<char, Rectangle>
            {
                { '1', new Rectangle(  1,  1, 6, 12) },
                { '2', new Rectangle(  9,  1, 8, 12) },
                { '3', new Rectangle( 19,  1, 8, 12) },
                { '4', new Rectangle( 29,  1, 8, 12) },
                { '5', new Rectangle( 39,  1, 8, 12) },
                { '6', new Rectangle( 49,  1, 8, 12) },
                { '7', new Rectangle(  1, 15, 8, 12) },
                { '8', new Rectangle( 11, 15, 8, 12) },
                { '9', new Rectangle( 21, 15, 8, 12) },
                { '0', new Rectangle( 31, 15, 8, 12) },
                { '-', new Rectangle( 41, 15, 5,  9) },
                { '+', new Rectangle( 48, 15, 8, 10) },
                { '.', new Rectangle( 58, 15, 4, 12) },
                { ',', new Rectangle(  1, 43, 4, 14) },
                { 'e', new Rectangle(  7, 43, 8, 12) },
                { 'E', new Rectangle( 17, 43, 9, 12) },
            });
    }
}
