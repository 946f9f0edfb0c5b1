/*
 * Event arguments that carry one typed result; the static Create infers T from its argument.
 */
namespace ObnoTec;

public delegate void Handler<T>(object sender, Args<T> e);

public class Args<T> : EventArgs
{
    public T Result { get; }

    public Args(T result)
    {
        Result = result;
    }
}

public static class Args
{
    public static Args<T> Create<T>(T result) => new Args<T>(result);
}
