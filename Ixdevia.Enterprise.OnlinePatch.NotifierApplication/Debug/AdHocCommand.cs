namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication.Debug
{
    using System;

    #region Documentation
    /// <summary>
    /// Encapsulates a lambda that handles debug command invokation.
    /// </summary>
    /// <typeparam name="T">Type of the state object passed into the handler.</typeparam>
    #endregion
    public class AdHocCommand<T> : ICommand<T>
        where T : class
    {
        #region Documentation
        /// <summary>
        /// Initializes a new instance of <see cref="AdHocCommand{T}"/>.
        /// </summary>
        /// <param name="names">List of all aliases of this debug command.</param>
        #endregion
        public AdHocCommand(params string[] names)
        {
            if (names == null)
            {
                throw new ArgumentNullException("names");
            }

            if (names.Length == 0)
            {
                throw new ArgumentNullException("names");
            }

            this.Names = names;
        }

        #region Documentation
        /// <summary>
        /// Used to add new commands to the debug command registry.
        /// </summary>
        #endregion
        public delegate void CommandHandler(IConsoleOutput output, ParameterGetter getter, T state);

        #region Implementation of ICommand<T>
        #region Documentation
        /// <summary>
        /// Gets the list of aliases for this command.
        /// </summary>
        #endregion
        public string[] Names
        {
            get;
            private set;
        }

        #region Documentation
        /// <summary>
        /// Gets or sets the hints on how to use this command.
        /// </summary>
        #endregion
        public string Usage
        {
            get;
            set;
        }

        #region Documentation
        /// <summary>
        /// Gets or sets the short description returned when "help" or "?" is issued without arguments.
        /// This should usually be a single line.
        /// </summary>
        /// <value>The short description of the command.</value>
        #endregion
        public string ShortDescription
        {
            get;
            set;
        }

        #region Documentation
        /// <summary>
        /// Gets or sets the detailed description of the command.
        /// </summary>
        #endregion
        public string Description
        {
            get;
            set;
        }
        #endregion

        #region Documentation
        /// <summary>
        /// Gets or sets the lambda that is to be executed when the command gets invoked.
        /// </summary>
        #endregion
        public CommandHandler Handler
        {
            get;
            set;
        }

        #region Documentation
        /// <summary>
        /// Invokes the lambda encapsulated by this command entry.
        /// </summary>
        /// <param name="output">Output device used to communicate with the debug session.</param>
        /// <param name="getter">Parameter getter used to retrieve parameter from the command invokation.</param>
        /// <param name="state">State object passed to the handler.</param>
        #endregion
        public void Invoke(IConsoleOutput output, ParameterGetter getter, T state)
        {
            if (this.Handler != null)
            {
                this.Handler(output, getter, state);
            }
        }
    }
}
