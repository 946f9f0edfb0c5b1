/*
 * Gives a printed page part a page number that can be read and set.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Helpers
{
    public interface IPagePart
    {
        int PageNumber { get; set; }
    }
}
