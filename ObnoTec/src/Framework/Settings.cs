/*
 * Defines the weight units on offer and the work/rest prompt choices: voice, sound or off.
 */
namespace ObnoTec.Framework
{
    public enum WeightUnits
    {
        Kg,
        Lbs
    }

    public enum WorkRestPrompt
    {
        Voice,
        Sound,
        Off
    }
}
