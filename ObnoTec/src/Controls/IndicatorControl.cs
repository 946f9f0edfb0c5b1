/*
 * Declares the handler delegate for indicator events and the kinds of row layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Controls
{
    public delegate void IndicatorEventHandler(object sender, IndicatorEventArgs e);

    public enum RowType
    {
        Single,
        Double,
        Overlapping
    }
}
