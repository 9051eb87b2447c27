/*
 * Lists the terminal-services sessions on a server and, when the process runs as the local system
 * account, fills in each active, connected or disconnected session with its user token, linked
 * token, SID string, account name and account type. GetSessionList enumerates the raw native
 * session records and wraps each one in a SessionInfo. It then passes each session to PopulateSid,
 * which calls GetSidForTokenId, GetSidFromString and GetAccountNameFromSid in turn. The server
 * handle and the enumeration buffer are released before this second pass starts, while the token
 * handles stay stored on the session objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
	public class SessionInfoProvider : ISessionInfoProvider
	{
		private static readonly OnlinePatchTrace Log = new OnlinePatchTrace("Watchdog.SessionInfoProvider", "SessionInfo");
        private const int ErrorInsufficientBuffer = 122;

		public List<ISessionInfo> GetSessionList(string serverName)
		{
			using (var scope = Log.DebugScoped("Getting session list for {0}", serverName))
			{
				List<ISessionInfo> sessions = new List<ISessionInfo>();

				var serverHandle = NativeMethods.WTSOpenServer(serverName);
				try
				{
					IntPtr sessionsPointer = IntPtr.Zero;
					int count = 0;
					// Reserved 0 and version 1 are passed. A nonzero result means sessionsPointer
					// holds a native array of count records.
					int wtsEnumerateSessionsResult = NativeMethods.WTSEnumerateSessions(serverHandle, 0, 1, ref sessionsPointer, ref count);
					int dataSize = Marshal.SizeOf(typeof(NativeMethods.WTS_SESSION_INFO));
					if (wtsEnumerateSessionsResult != 0)
					{
						// The array is walked by address arithmetic: each record is read at
						// dataItem, which then advances by the marshalled struct size, so three
						// records of size s are read at p, p+s and p+2s.
						long dataItem = (long)sessionsPointer;
						for (int i = 0; i < count; i++)
						{
							var sessionStruct = (NativeMethods.WTS_SESSION_INFO)Marshal.PtrToStructure((IntPtr)dataItem, typeof(NativeMethods.WTS_SESSION_INFO));
							dataItem += dataSize;

							var session = new SessionInfo(sessionStruct);
							sessions.Add(session);
						}

						NativeMethods.WTSFreeMemory(sessionsPointer);
					}
				}
				finally
				{
					NativeMethods.WTSCloseServer(serverHandle);
				}

				// Need to get the user details of each session
				// We are only able to get this when we're a local system user
				if (WindowsIdentity.GetCurrent().IsSystem)
				{
					Log.Debug("Running as system, trying to retrieve additional details");
					foreach (SessionInfo session in sessions.Cast<SessionInfo>())
					{
						PopulateSid(session);
					}
				}

				return sessions;
			}
		}

		/// <summary>
		/// Leaves the session unchanged unless it is active, connected or disconnected and a
		/// nonzero user token is obtained; every early return keeps the token, SID, name and
		/// account type fields untouched.
		/// </summary>
		private static void PopulateSid(SessionInfo session)
		{
			if (session.ConnectionState != SessionConnectionState.Active && session.ConnectionState != SessionConnectionState.Connected
				 && session.ConnectionState != SessionConnectionState.Disconnected)
			{
				return;
			}

			IntPtr tokenId;
			if (!NativeMethods.WTSQueryUserToken((uint)session.SessionId, out tokenId))
			{
				int lastErrorSelectSession = Marshal.GetLastWin32Error();
				if (lastErrorSelectSession != 1008 || session.SessionId > 1) // Session 0,1 may not have profile loaded
					Log.Debug("Session {0} details not available, WTSQueryUserToken error: 0x{1:x8}", session.SessionId, lastErrorSelectSession);

				if (lastErrorSelectSession != 0)
				{
					// Errored, just return
					return;
				}
			}

			if (tokenId == IntPtr.Zero)
				return;

			// done inline as a lambda as we can not access an object of type TOKEN_LINKED_TOKEN outside the NativeMethods class
			Func<NativeMethods.TOKEN_LINKED_TOKEN, IntPtr> linkedNativeFunc = linked => linked.LinkedToken;
			// IntPtr.Zero is the fallback argument here; a zero adminTokenId makes the account a
			// normal user below.
			IntPtr adminTokenId = NativeMethods.GetTokenInfo(tokenId, NativeMethods.TOKEN_INFORMATION_CLASS.TokenLinkedToken, linkedNativeFunc, IntPtr.Zero);

			session.TokenId = tokenId;
			session.AdminTokenId = adminTokenId;

			session.Sid = GetSidForTokenId(tokenId);
			session.UserName = GetAccountNameFromSid(session.Sid);
			
			session.AccountType = adminTokenId == IntPtr.Zero ? UserAccountType.NormalUser : UserAccountType.AdminUser;
			// Sessions 0 and 1 are labelled SystemUser whatever the linked-token result, so
			// session 1 with a linked token still ends as SystemUser.
			if (session.SessionId < 2)
			{
				session.AccountType = UserAccountType.SystemUser;
			}

			Log.Debug("Got token for session {0}, {1} {2}", session.SessionId, session.AccountType, session.UserName);
		}

		private static string GetSidForTokenId(IntPtr tokenId)
		{
			// Do the native lookups inline
			Func<NativeMethods.TOKEN_USER, string> fromSid = tokenUser =>
			{
				IntPtr strPtr;
				NativeMethods.ConvertSidToStringSid(tokenUser.User.Sid, out strPtr);
				var sid = Marshal.PtrToStringAuto(strPtr);
				NativeMethods.LocalFree(strPtr);
				return sid;
			};

			return NativeMethods.GetTokenInfo(tokenId, NativeMethods.TOKEN_INFORMATION_CLASS.TokenUser, fromSid, null);
		}
		/// <summary>
		/// Turns the string SID back into the binary form LookupAccountSid takes, copying exactly
		/// GetLengthSid bytes out of the native buffer.
		/// </summary>
		private static byte[] GetSidFromString(string sid)
		{
            IntPtr psid;
            NativeMethods.ConvertStringSidToSid(sid, out psid);

            int blen = NativeMethods.GetLengthSid(psid);

            byte[] binSid = new byte[blen];
            Marshal.Copy(psid, binSid, 0, blen);

            Marshal.FreeHGlobal(psid);

            return binSid;
		}

		/// <summary>
		/// Resolves the name in up to two tries: both StringBuilders start at default capacity, and
		/// after a failure with ErrorInsufficientBuffer the size arguments hold the needed lengths,
		/// so the buffers grow and the lookup repeats. Any other failure, or a failed retry, is
		/// logged and yields an empty string; the domain is fetched but not returned.
		/// </summary>
		private static string GetAccountNameFromSid(string sid)
		{
			var account = new StringBuilder();
			var accountNameSize = (uint)account.Capacity;
			var domain = new StringBuilder();
			var domainNameSize = (uint)domain.Capacity;
			var sidBinary = GetSidFromString(sid);

			NativeMethods.SID_NAME_USE nameUse;
			if (NativeMethods.LookupAccountSid(null, sidBinary, account, ref accountNameSize, domain, ref domainNameSize, out nameUse))
			{
				return account.ToString();
			}

			int lastError = Marshal.GetLastWin32Error();
			if (lastError == ErrorInsufficientBuffer)
			{
				// Let's increate the buffers to match the required size
				account.EnsureCapacity((int)accountNameSize);
				domain.EnsureCapacity((int)domainNameSize);
				lastError = 0;
				if (!NativeMethods.LookupAccountSid(null, sidBinary, account, ref accountNameSize, domain, ref domainNameSize, out nameUse))
					lastError = Marshal.GetLastWin32Error();
			}

			if (lastError != 0)
			{
				Log.Error("Error from LookupAccountSid: 0x{0:x8}", lastError);
				return string.Empty;
			}
			return account.ToString();
		}
	}
}
