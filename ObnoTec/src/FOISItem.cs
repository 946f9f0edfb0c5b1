/*
 * One entry of the Functional Oral Intake Scale list: its translation key and the key of the
 * group it is listed under.
 */
namespace ObnoTec
{
    public class FOISItem
    {
        public string Name { get; set; }
        public string Group { get; set; }
    }
}
