namespace ObnoTec;

/// <summary>
/// Runs actions on the UI thread through the dispatcher delegate that the application hands to
/// Initialize; until then, actions run on the calling thread.
/// </summary>
public static class Execute
{
    private static Action<Action> executor = action => action();

    public static void Initialize(Action<Action> uiExecutor)
    {
        executor = uiExecutor;
    }

    public static void OnUIThread(Action action)
    {
        executor(action);
    }
}
