/*
 * Three difficulty levels with implicit values Easy 0, Medium 1, Hard 2.
 */
namespace ObnoTec.Models.Sessions;

public enum Difficulty
{
   Easy,
   Medium,
   Hard
}
