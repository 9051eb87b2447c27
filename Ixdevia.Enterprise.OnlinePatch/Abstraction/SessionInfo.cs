/*
 * Wraps one desktop session: the constructor records only its number and state, callers fill in
 * account details and handles, and Dispose or the finalizer closes those handles.
 */
using System;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public sealed class SessionInfo : ISessionInfo, IDisposable
    {
        /// <summary>
        /// Handles start at zero and account fields empty, so disposing an unfilled session closes
        /// nothing.
        /// </summary>
        internal SessionInfo(NativeMethods.WTS_SESSION_INFO session)
        {
            SessionId = session.SessionID;
            ConnectionState = (SessionConnectionState)session.State;
            AccountType = UserAccountType.Unknown;
            TokenId = IntPtr.Zero;
            Sid = string.Empty;
            UserName = string.Empty;
        }

        public int SessionId { get; private set; }
        public SessionConnectionState ConnectionState { get; private set; }

        public UserAccountType AccountType { get; set; }
        public IntPtr TokenId { get; set; }
        public IntPtr AdminTokenId { get; set; }
        public string Sid { get; set; }
        public string UserName { get; set; }

        public void Dispose()
        {
            // Zeroing each handle after closing it keeps a repeated Dispose from closing it twice.
            if (TokenId != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(TokenId);
                TokenId = IntPtr.Zero;
            }
            if (AdminTokenId != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(AdminTokenId);
                AdminTokenId = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~SessionInfo()
        {
            Dispose();
        }
    }
}
