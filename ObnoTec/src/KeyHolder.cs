/*
 * Holds one value under the property name Key, so a constant can be the source of a Binding.
 */
namespace ObnoTec
{
    public class KeyHolder<T>
    {
        public KeyHolder(T key)
        {
            Key = key;
        }

        public T Key { get; }
    }
}
