/*
 * Base type offering factory methods that create a generic watcher over a synchronous or
 * asynchronous value source.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component.Tools;

public abstract class StateWatcher : ComponentBase
{
    public static StateWatcher<T> Watch<T>(Func<T> subject)
    {
        return new StateWatcher<T>(subject);
    }

    public static StateWatcher<T> Watch<T>(Func<Task<T>> subject)
    {
        return new StateWatcher<T>(subject);
    }
}
