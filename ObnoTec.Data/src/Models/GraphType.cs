/*
 * Graph drawing styles, line or filled, with explicit values 0 and 1.
 */
namespace ObnoTec.Models;

public enum GraphType
{
   Line = 0x00,
   Filled = 0x01
}
