/*
 * Implements the process-control abstraction by wrapping System.Diagnostics.Process objects in
 * OlpProcess and service names in OlpService. Parent and child links and process owners come from
 * WMI queries against Win32_Process. CreateProcessForUser and CreateProcessForUserAsAdmin take the
 * token held by a concrete SessionInfo and start the program as that user through
 * CreateProcessAsUser, with the user's own environment block. Those user-launch paths report
 * failure by logging and returning null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using Ixdevia.Enterprise.OnlinePatch.Log;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    /// <summary>
    /// The concrete implementation of IProcessController, not to be consumed directly
    /// </summary>
    public class ProcessController : IProcessController
    {
        private static readonly ITracer Log = new OnlinePatchTrace("OLP-ProcessController", "PControl");

        public IProcess Create(ProcessStartInfo startInfo)
        {
            // The Process is only configured here, not started, so no system process exists until
            // something starts it.
            var process = new Process() { StartInfo = startInfo };
            return new OlpProcess(process);
        }

        public IProcess GetCurrentProcess()
        {
            var process = Process.GetCurrentProcess();
            return new OlpProcess(process);
        }

        public IProcess GetProcessById(int processId)
        {
            var process = Process.GetProcessById(processId);
            return new OlpProcess(process);
        }
        public IService GetServiceByName(string serviceName)
        {
            return new OlpService(serviceName);
        }

        public IProcess[] GetProcessesByName(string exeName)
        {
            var processes = Process.GetProcessesByName(exeName);
            return processes.Select(x => (IProcess)new OlpProcess(x)).ToArray();
        }

        public List<ProcessParentInfo> GetProcessesWithParents()
        {
            var results = new List<ProcessParentInfo>();
            // One WMI snapshot of every process, so a parent id may name a process that has
            // already exited or whose id has been reused.
            using (var searcher = new ManagementObjectSearcher("Select ProcessId, Name, ParentProcessId From Win32_Process"))
            using (var collection = searcher.Get())
            {
                foreach (var obj in collection)
                {
                    // WMI returns these ids as boxed UInt32, so they must be unboxed to UInt32
                    // before the conversion to Int32; unboxing straight to Int32 would throw
                    // InvalidCastException.
                    var id = (Int32)(UInt32)obj.Properties["ProcessId"].Value;
                    var parentId = (Int32)(UInt32)obj.Properties["ParentProcessId"].Value;
                    var name = (String)obj.Properties["Name"].Value;
                    results.Add(new ProcessParentInfo(id, parentId, name));
                }
            }
            return results;
        }

        public IEnumerable<IProcess> GetChildren(IProcess parent)
        {
            var pids = GetProcessesWithParents();
            // Starts with the parent alone and grows with each descendant found, so the result
            // covers grandchildren and deeper, not just direct children.
            var parentIds = new HashSet<int>() { parent.Id };
            var children = new List<IProcess>();
            var itemsFound = true;
            // We need to loop over all processes multiple times because we don't know
            // what order they're in -- a child process may be higher in the list than
            // its parent, etc. By looping again and again, we'll eventually pick everything up.
            while (itemsFound)
            {
                itemsFound = false;
                // Where is lazy, so Contains sees ids added earlier in the same pass. With parent
                // 10 and entries (20, parent 10) then (30, parent 20), both are found in pass one.
                // In the reverse order 30 is found only in pass two, and pass three finds nothing
                // and ends the loop.
                foreach (var child in pids.Where(x => parentIds.Contains(x.ParentId)))
                {
                    // Add returns false for an id already taken, which keeps each descendant once,
                    // leaves out the parent itself, and stops a cycle of parent ids from looping
                    // forever.
                    if (parentIds.Add(child.Id))
                    {
                        try
                        {
                            children.Add(new OlpProcess(Process.GetProcessById(child.Id)));
                        }
                        catch (ArgumentException)
                        {
                            // The child exited after the snapshot.
                        }
                        // Set even when the process has exited, because its id is now in the set
                        // and its own children in the snapshot must still be picked up.
                        itemsFound = true;
                    }
                }
            }
            // Reverses discovery order, so descendants that needed a later pass come before those
            // found in earlier passes.
            children.Reverse();
            return children;
        }

        public IProcess CreateProcessForUser(ProcessStartInfo startInfo, ISessionInfo session)
        {
            var sessionInfo = session as SessionInfo;
            if (sessionInfo == null)
            {
                throw new ArgumentException("Expected session to be a 'SessionInfo' object", "session");
            }
            return CreateProcessWithToken(startInfo, sessionInfo.TokenId, sessionInfo.UserName);
        }

        public IProcess CreateProcessForUserAsAdmin(ProcessStartInfo startInfo, ISessionInfo session)
        {
            var sessionInfo = session as SessionInfo;
            if (sessionInfo == null)
            {
                throw new ArgumentException("Expected session to be a 'SessionInfo' object", "session");
            }

            if (sessionInfo.TokenId == IntPtr.Zero)
            {
                Log.Warn("Session {0} was missing a valid token id", session.SessionId);
                return null;
            }
            // The admin token is used when present; otherwise, after a warning, the program still
            // starts with the user's ordinary token.
            if (sessionInfo.AdminTokenId != IntPtr.Zero)
            {
                return CreateProcessWithToken(startInfo, sessionInfo.AdminTokenId, session.UserName);
            }
            Log.Warn("Could not get linked token for session {0} ({1}), running {2} as non-admin user", session.SessionId, session.UserName, startInfo.FileName);
            return CreateProcessWithToken(startInfo, sessionInfo.TokenId, session.UserName);
        }

        /// <summary>
        /// Returns the new process as an OlpProcess, or null after logging when the environment
        /// block, the launch or the final lookup fails. The finally block runs after the return
        /// value is built, so GetProcessById reads the new process before its native handles are
        /// closed, and the process keeps running after they close.
        /// </summary>
        private static IProcess CreateProcessWithToken(ProcessStartInfo startInfo, IntPtr token, String username)
        {
            NativeMethods.PROCESS_INFORMATION ProcessInfo = new NativeMethods.PROCESS_INFORMATION();
            var environmentBlock = IntPtr.Zero;

            try
            {
                NativeMethods.SECURITY_ATTRIBUTES ProcessAttributes = new NativeMethods.SECURITY_ATTRIBUTES();
                // The Win32 structures need their own size in these fields before the call; this
                // one instance serves as both the process and the thread attributes.
                ProcessAttributes.Length = Marshal.SizeOf(ProcessAttributes);

                NativeMethods.STARTUPINFO StartupInfo = new NativeMethods.STARTUPINFO();
                StartupInfo.cb = Marshal.SizeOf(StartupInfo);
                StartupInfo.lpDesktop = String.Empty;

                if (String.IsNullOrEmpty(startInfo.WorkingDirectory))
                {
                    // Changes the caller's ProcessStartInfo: an empty working directory becomes
                    // the running assembly's folder and stays set after the call.
                    startInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                // Builds the token user's own environment without the caller's variables; the
                // finally block frees it whenever it is non-zero.
                if (!NativeMethods.CreateEnvironmentBlock(out environmentBlock, token, false))
                {
                    Log.Error("CreateProcess error: could not create environment block - {0} (\"{1}\" for {2})",
                               Marshal.GetLastWin32Error(), startInfo.FileName, username);
                    return null;
                }

                // Strips any quotes from the file name and quotes it again so a path with spaces
                // stays one token: C:\a b\x.exe with Arguments /q gives "C:\a b\x.exe" /q. Empty
                // arguments leave a trailing space.
                var commandLine = string.Format(CultureInfo.InvariantCulture,
                                                "\"{0}\" {1}", startInfo.FileName.Trim(new char[] { '"' }), startInfo.Arguments);

                // CREATE_UNICODE_ENVIRONMENT is needed because CreateEnvironmentBlock produces a
                // Unicode block.
                bool result = NativeMethods.CreateProcessAsUser(
                    token, // Client's access token
                    startInfo.FileName, // Fully qualified name of the application to execute.
                    commandLine, // Command line
                    ref ProcessAttributes, // Process security attributes
                    ref ProcessAttributes, // Thread security attributes
                    false, // If this parameter is TRUE, each inheritable handle in the calling process is inherited by the new process.
                    NativeMethods.CreateProcessFlags.CREATE_NEW_CONSOLE | NativeMethods.CreateProcessFlags.CREATE_UNICODE_ENVIRONMENT, // Flags that control how the process is created
                    environmentBlock, // environment
                    startInfo.WorkingDirectory, // this will default to the same directory as the current executable if nothing is provided
                    ref StartupInfo, // this will create the process on the default desktop on the interactive window station
                    ref ProcessInfo // Pointer to a structure that receives identification information about the new process.
                    );
                if (!result)
                {
                    Log.Error("CreateProcess error: {0} (\"{1}\" for {2})", Marshal.GetLastWin32Error(), startInfo.FileName, username);
                    return null;
                }

                // If the new process has already exited, GetProcessById throws ArgumentException,
                // which the catch below turns into null.
                return new OlpProcess(Process.GetProcessById(ProcessInfo.dwProcessID));
            }
            catch (Exception e)
            {
                Log.Error("Error while creating process for user: {0}", e.Message);
                return null;
            }
            finally
            {
                // Runs on every path, including the early null returns; handles left at zero
                // because no process started are skipped.
                if (environmentBlock != IntPtr.Zero)
                {
                    NativeMethods.DestroyEnvironmentBlock(environmentBlock);
                }

                if (ProcessInfo.hProcess != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(ProcessInfo.hProcess);
                }

                if (ProcessInfo.hThread != IntPtr.Zero)
                {
                    NativeMethods.CloseHandle(ProcessInfo.hThread);
                }
            }
        }

        /// <summary>
        /// Returns the owners of the processes with the name passed in, using a WMI query of the form
        /// select * from Win32_Process where Name = 'example.exe'
        /// </summary>
        public List<String> GetProcessOwners(String processName)
        {
            // One entry per matching process whose owner could be read, holding the user name
            // without the domain, so duplicates are kept and an empty list means no match or no
            // readable owner.
            var owners = new List<String>();

            // Escapes backslash and single quote for the WQL string literal, so a'b.exe becomes
            // a\'b.exe; a null name queries for an empty name.
            var escapedName = (processName ?? String.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            String Query = String.Format(CultureInfo.InvariantCulture, "select * from Win32_Process where Name = '{0}'", escapedName);

            ManagementObjectSearcher MOS = new ManagementObjectSearcher(Query);
            ManagementObjectCollection MOC = MOS.Get();

            foreach (ManagementObject MO in MOC)
            {
                String[] Owner = new String[2] { String.Empty, String.Empty };

                // GetOwner writes the user into Owner[0] and the domain into Owner[1] and returns
                // 0 on success; any other value skips that process.
                UInt32 Status = Convert.ToUInt32(MO.InvokeMethod("GetOwner", Owner));

                if (Status == 0)
                {
                    owners.Add(Owner[0]);
                }
            }
            return owners;
        }

        /// <summary>
        /// Gets the process owner associated with the processId.
        /// Uses WMI select.
        /// </summary>
        public String GetProcessOwner(Int32 processId)
        {
            String Query = String.Format(CultureInfo.InvariantCulture, "select * from Win32_Process where ProcessID = {0}", processId);
            ManagementObjectSearcher MOS = new ManagementObjectSearcher(Query);
            ManagementObjectCollection MOC = MOS.Get();

            foreach (ManagementObject MO in MOC)
            {
                String[] Owner = new String[2] { String.Empty, String.Empty };

                UInt32 Status = Convert.ToUInt32(MO.InvokeMethod("GetOwner", Owner));

                if (Status == 0)
                {
                    return Owner[0];
                }
            }
            // Returned both when no process has that id and when GetOwner fails, so callers cannot
            // tell the two apart.
            return "NO OWNER";
        }
    }
}
