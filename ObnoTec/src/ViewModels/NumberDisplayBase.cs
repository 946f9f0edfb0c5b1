/*
 * Lists the bases a number can be shown in, each with the radix itself as its value, for example
 * Hexadecimal is 16.
 */
using System;
using System.Runtime.CompilerServices;

namespace ObnoTec.ViewModels
{
    public enum NumberDisplayBase
    {
        Decimal = 10,
        Hexadecimal = 16,
        Binary = 2
    }
}
