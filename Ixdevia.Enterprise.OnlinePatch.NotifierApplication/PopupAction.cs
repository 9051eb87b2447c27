namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    /// <summary>
    /// Specifies the action which is taking place with the popup.
    /// </summary>
    public enum PopupAction
    {
        /// <summary>
        /// Nothing happens.
        /// </summary>
        Nothing,

        /// <summary>
        /// The text of the popup has changed.
        /// </summary>
        TextUpdated,

        /// <summary>
        /// The popup should be closed.
        /// </summary>
        StartClosing,
        
        /// <summary>
        /// The popup should be closed immediately.
        /// </summary>
        CloseImmediately
    }
}
