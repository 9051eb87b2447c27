namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using System;
    using System.Threading;

    /// <summary>
    /// One notification for a <see cref="NotifyWindow"/>: its text, link, timeout and the callbacks
    /// the window runs when the user acts on it.
    /// </summary>
    public class Popup
    {
        /// <summary>
        /// Shared by all popups so that each gets a process-wide unique id for the logs.
        /// </summary>
        private static int _nextId;

        public Popup()
        {
            Id = Interlocked.Increment(ref _nextId);
            // A popup whose caller sets no timeout stays up until it is closed.
            TimeoutMs = int.MaxValue;
            ResetTimeoutOnMouse = true;
        }

        public int Id { get; private set; }

        public string Message { get; set; }

        public string LinkText { get; set; }

        /// <summary>
        /// How long the popup stays visible; zero or less closes it at once.
        /// </summary>
        public int TimeoutMs { get; set; }

        /// <summary>
        /// Whether the mouse over the popup starts its timeout again.
        /// </summary>
        public bool ResetTimeoutOnMouse { get; set; }

        public Func<PopupAction> OnTextClicked { get; set; }

        public Func<PopupAction> OnLinkClicked { get; set; }

        public Func<PopupAction> OnTimeout { get; set; }

        public Action OnClosed { get; set; }

        /// <summary>
        /// Raised by Close; the window showing the popup marshals it onto its own thread.
        /// </summary>
        public event Action CloseRequested;

        /// <summary>
        /// Asks the window showing this popup to close it; may be called from any thread.
        /// </summary>
        public void Close()
        {
            var handler = CloseRequested;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
