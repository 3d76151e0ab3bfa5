namespace QrXpress
{
    /// <summary>
    /// Java thread handler for uncaught exceptions; it hands each one to the given delegate.
    /// </summary>
    public class CustomUncaughtExceptionHandler : Java.Lang.Object, Java.Lang.Thread.IUncaughtExceptionHandler
    {
        private readonly Action<Java.Lang.Throwable> _onException;

        public CustomUncaughtExceptionHandler(Action<Java.Lang.Throwable> onException)
        {
            _onException = onException;
        }

        public void UncaughtException(Java.Lang.Thread t, Java.Lang.Throwable e)
        {
            _onException(e);
        }
    }
}
