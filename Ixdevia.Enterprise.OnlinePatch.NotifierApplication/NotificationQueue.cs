namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using log4net;
    using System.Collections.Generic;
    using System.Windows.Forms;

    /// <summary>
    /// Provides a mechanism to enqueue notifications for display.
    /// </summary>
    public class NotificationQueue
    {
        /// <summary>
        /// The object to use to Invoke window messages on the UI thread.
        /// </summary>
        private readonly Control _invokeControl;
        
        /// <summary>
        /// Synchronization object used to synchronize access to the pending popup queue.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// The underlying <see cref="Popup"/> collection.
        /// </summary>
        private readonly Queue<Popup> _queue = new Queue<Popup>();               
        
        public NotificationQueue()
        {
            // Creating the control here forces its window handle onto the constructing thread, so
            // InvokeRequired and BeginInvoke later marshal to that thread. Construct this object
            // on the UI thread.
            this._invokeControl = new Control();
            this._invokeControl.CreateControl();
        }

        /// <summary>
        /// Enqueues a <see cref="Popup"/> for display as soon as all other Popups are displayed.
        /// </summary>
        /// <param name="popup">The popup to display.</param>
        public void Enqueue(Popup popup)
        {
            if (popup == null)
            {
                Log.Error("Tried to enqueue null popup!");
                return;
            }

            Log.Debug("Enqueue {0} Message={1}|Timeout={2}|Link={3}", 
                            popup.Id, popup.Message, popup.TimeoutMs, popup.LinkText);

            lock (this._syncRoot)
            {
                this._queue.Enqueue(popup);
            }

            // Calls from other threads return at once; the queue is drained later on the UI
            // thread. A call already on the UI thread shows the popups synchronously before
            // returning.
            if (this._invokeControl.InvokeRequired)
            {
                this._invokeControl.BeginInvoke(new System.Action(this.ProcessNotificationQueue));
            }
            else
            {
                ProcessNotificationQueue();
            }
        }

        /// <summary>
        /// Processes the notification queue and displays all pending popups.
        /// </summary>
        private void ProcessNotificationQueue()
        {
            bool isEmpty = false;

            while (!isEmpty)
            {
                Popup popup = null;

                // Each popup is taken under the lock, but the window is shown outside it, so
                // producers are not blocked while a window is created.
                lock (this._syncRoot)
                {
                    // Several queued BeginInvoke calls may find the queue already drained by an
                    // earlier pass; they simply exit on the first check.
                    isEmpty = this._queue.Count == 0;

                    if (!isEmpty)
                    {
                        popup = this._queue.Dequeue();
                    }
                }

                if (popup != null)
                {
                    NotifyWindow window = new NotifyWindow(popup);
                    window.Show();
                }
            }
        }        

        /// <summary>
        /// The trace implementation.
        /// </summary>
        private static readonly Log.OnlinePatchTrace Log = new OnlinePatch.Log.OnlinePatchTrace("NotifierApplication.PopupQueue", "PQ");
	}
}
