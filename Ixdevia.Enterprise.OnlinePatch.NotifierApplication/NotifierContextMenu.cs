/*
 * Puts a system-tray icon with a right-click menu in front of an INotifierState, which supplies
 * the server mode, the configuration and the forms to open. The constructor creates the icon and
 * its double-click handler, then attaches an empty menu. Refresh fills that menu and rebuilds it
 * from scratch each time, so it can be called again whenever the state changes. Show and Hide only
 * toggle the icon's visibility. The Exit item raises the Exit event and leaves shutdown to whoever
 * subscribes.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using System;
    using System.Windows.Forms;

    using Application;
    using Log;
    using Properties;

    public class NotifierContextMenu
    {
        private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("NotifierApplication.NotifierContextMenu", "ContextMenu");
        private readonly INotifierState _notification;
        private readonly NotifyIcon _appIcon;
        private readonly ContextMenu _contextMenu;

        public NotifierContextMenu(INotifierState notification)
        {
            if (notification == null)
            {
                throw new ArgumentNullException("notification");
            }

            _notification = notification;

            _contextMenu = new ContextMenu();
            _appIcon = new NotifyIcon { Icon = Resources.Ixdevia, Text = Strings.Get("Title") };
            // In client mode a double-click opens the main form. In any other mode Ctrl and Alt
            // must both be held. The mask keeps only those two keys, so holding Shift as well
            // still matches.
            _appIcon.DoubleClick += (sender, args) =>
            {
                Log.Debug("Icon double clicked");

                // Allow opening the main interface with ctrl+alt+double click
                // (If there is no form to show, ShowMainForm will just return)
                bool hotkey = (Control.ModifierKeys & (Keys.Control | Keys.Alt)) == (Keys.Control | Keys.Alt);
                bool client = _notification.ServerMode == Mode.Client;
                if (client || hotkey)
                {
                    _notification.ShowMainForm();
                }
            };

            _appIcon.ContextMenu = _contextMenu;
        }

        public void Hide()
        {
            _appIcon.Visible = false;
        }

        public void Show()
        {
            _appIcon.Visible = true;
        }

        public event EventHandler<EventArgs> Exit;

        // Refreshes the context menu items based on the current notification state
        public void Refresh()
        {
            // Clearing first stops repeated Refresh calls from stacking duplicate items.
            _contextMenu.MenuItems.Clear();

            // Package-creation mode gets only the exit item.
            if (_notification.ServerMode != Mode.PackageCreation)
            {
                MenuItem openUpdateItem = AddMenuItem("UpdateManager", _notification.ShowMainForm);
                // A default menu item is drawn in bold and is the item the menu treats as primary.
                openUpdateItem.DefaultItem = true;

                // Do not show manual download if automatic downloads happen
                if (!_notification.ReadOnlyConfig.AutoDownload)
                {
                    AddMenuItem("DownloadUpdates", () => _notification.ShowNewUpdateForm(false));
                }

                AddMenuItem("InstallUpdates", () => _notification.ShowNewUpdateForm(true));
            }

            AddMenuItem("Exit", () =>
            {
                // The delegate is copied to a local so a subscriber detaching between the null
                // check and the call cannot cause a null invocation.
                var handler = Exit;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Items appear in the order this is called, each captioned with the localized string for
        /// stringId. On click, each item logs that id and then runs its action.
        /// </summary>
        private MenuItem AddMenuItem(string stringId, Action func)
        {
            MenuItem menuItem = new MenuItem(Strings.Get(stringId));
            menuItem.Click += (sender, args) =>
            {
                Log.Debug("Context item \"{0}\" clicked", stringId);
                func();
            };

            _contextMenu.MenuItems.Add(menuItem);
            return menuItem;
        }
    }
}
