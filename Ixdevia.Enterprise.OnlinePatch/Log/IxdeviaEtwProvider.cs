using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixdevia.Enterprise.OnlinePatch.Log
{
    /// <summary>
    /// Sends the service's trace messages and logical-operation start and stop events through one
    /// ETW provider. All use goes through Instance.
    /// </summary>
    public class IxdeviaEtwProvider : EventProvider
    {
        private static readonly object Sync = new object();
        private static IxdeviaEtwProvider _etwProvider;

        /// <summary>
        /// The arguments are id, version, channel, level, opcode, task and keywords. Levels 1 to 5
        /// follow the ETW order from Critical to Verbose, and consumers identify each payload by
        /// the event id.
        /// </summary>
        private static EventDescriptor _verboseDesc = new EventDescriptor(43, 0, 0, 5, 19, 4, 8);//loglevel Verbose
        private static EventDescriptor _infoDesc = new EventDescriptor(44, 0, 0, 4, 19, 4, 8);//loglevel Info
        private static EventDescriptor _warningDesc = new EventDescriptor(45, 0, 0, 3, 19, 4, 8);//loglevel Warning
        private static EventDescriptor _errorDesc = new EventDescriptor(46, 0, 0, 2, 19, 4, 8);//loglevel Error
        private static EventDescriptor _criticalDesc = new EventDescriptor(47, 0, 0, 1, 19, 4, 8);//loglevel Critical
        /// <summary>
        /// Opcodes 1 and 2 are the standard ETW Start and Stop, which lets tools pair the two
        /// events.
        /// </summary>
        private static EventDescriptor _startLogicalOpDesc = new EventDescriptor(66, 0, 0, 4, 1, 14, 8);//loglevel Info
        private static EventDescriptor _stopLogicalOpDesc = new EventDescriptor(67, 0, 0, 4, 2, 14, 8);//loglevel Info

        /// <summary>
        /// Instantiates ETW provider with the correct OLP guid
        /// </summary>
        private IxdeviaEtwProvider()
            : base(new Guid("{E6467579-E015-4D5A-BE75-DDAAC9C1A96E}"))
        {
        }

        /// <summary>
        /// Singleton instance of the ETW provider. It's lazily initialized on first use.
        /// </summary>
        public static IxdeviaEtwProvider Instance
        {
            get
            {
                // The check is repeated inside the lock so that only one provider is registered
                // even when several threads arrive first at the same time.
                if (_etwProvider == null)
                    lock (Sync)
                        if (_etwProvider == null)
                            _etwProvider = new IxdeviaEtwProvider();
                return _etwProvider;
            }
        }

        /// <summary>
        /// Copies the data into newly allocated unmanaged memory.
        /// The first 8 bytes is the pointer to the beginning of the data and 
        /// the second 8 bytes is the length of the data buffer
        /// </summary>
        /// <param name="buffer">Data</param>
        /// <param name="length">Length of the data</param>
        /// <returns>Buffer ptr</returns>
        private static IntPtr MarshalBuffer(byte[] buffer, int length)
        {
            // Allocate the marshaling memory and set the first both pointer sized part with the buffer address and length
            IntPtr data = Marshal.AllocHGlobal(length + 16);
            // The block starts with a 16-byte header: an 8-byte pointer to the data, then an
            // 8-byte length, with the data itself at offset 16. For 17 bytes of data the
            // allocation is 33 bytes.
            byte[] ptrBytes = BitConverter.GetBytes((UInt64)((long)data + 16));
            byte[] lenBytes = BitConverter.GetBytes((UInt64)length);
            Marshal.Copy(ptrBytes, 0, data, 8);
            Marshal.Copy(lenBytes, 0, (IntPtr)((long)data + 8), 8);

            // Copy the actual data after the two pointer sized elements
            Marshal.Copy(buffer, 0, (IntPtr)((long)data + 16), length);

            return data;
        }

        private void WriteBufferEvent(ref EventDescriptor eventDescriptor, byte[] buffer, int length)
        {
            IntPtr data = MarshalBuffer(buffer, length);
            // A count of 1 tells ETW to read a single data descriptor at data. The memory must
            // stay valid until WriteEvent returns, so it is freed only afterwards.
            WriteEvent(ref eventDescriptor, 1, data);

            // clean up our allocated memory
            Marshal.FreeHGlobal(data);
        }

        private void WriteBufferTransferEvent(ref EventDescriptor eventDescriptor, ref Guid guid, byte[] buffer, int length)
        {
            IntPtr data = MarshalBuffer(buffer, length);
            WriteTransferEvent(ref eventDescriptor, guid, 1, data);

            // clean up our allocated memory
            Marshal.FreeHGlobal(data);
        }

        /// <summary>
        /// Write log event for the given level. Unknown levels are ignored.
        /// </summary>
        /// <param name="level">Trace event level</param>
        /// <param name="category">Category of message</param>
        /// <param name="method">Name of method method is in</param>
        /// <param name="indent">Amount of indentation</param>
        /// <param name="message">Message</param>
        public void WriteTrace(TraceEventType level, string category, string method, int indent, string message)
        {
            // Returning early skips all work when no trace session is listening.
            if (!IsEnabled()) { return; }

            switch (level)
            {
                case TraceEventType.Critical:
                    WriteEvent(ref _criticalDesc, category, method, indent, message);
                    break;
                case TraceEventType.Error:
                    WriteEvent(ref _errorDesc, category, method, indent, message);
                    break;
                case TraceEventType.Warning:
                    WriteEvent(ref _warningDesc, category, method, indent, message);
                    break;
                case TraceEventType.Information:
                    WriteEvent(ref _infoDesc, category, method, indent, message);
                    break;
                case TraceEventType.Verbose:
                    WriteEvent(ref _verboseDesc, category, method, indent, message);
                    break;
                // The activity-style levels have no descriptors of their own and are written at
                // Verbose.
                case TraceEventType.Start:
                    WriteEvent(ref _verboseDesc, category, method, indent, message);
                    break;
                case TraceEventType.Stop:
                    WriteEvent(ref _verboseDesc, category, method, indent, message);
                    break;
                case TraceEventType.Suspend:
                    WriteEvent(ref _verboseDesc, category, method, indent, message);
                    break;
                case TraceEventType.Resume:
                    WriteEvent(ref _verboseDesc, category, method, indent, message);
                    break;
                case TraceEventType.Transfer:
                    WriteEvent(ref _verboseDesc, category, method, indent, message);
                    break;
            }
        }

        /// <summary>
        /// Starts a logical operation
        /// Data is serialized as correlationId + msg + "\0" + param1 + "\0" + param2 + param3.
        /// </summary>
        /// <param name="correlationId">Correlation id of the operation</param>
        /// <param name="msg">Additional description of the start</param>
        /// <param name="param1">First parameter</param>
        /// <param name="param2">Second parameter</param>
        /// <param name="param3">Third parameter</param>
        /// <param name="guid">The activity id for the new operation</param>
        /// <returns>The activity id that was active before the operation was started</returns>
        public Guid StartLogicalOp(int correlationId, string msg, string param1, int param2, int param3, ref Guid guid)
        {
            // Get and use old guid
            Guid oldGuid = Trace.CorrelationManager.ActivityId;

            if (IsEnabled())
            {
                // The ETW thread activity id and the Trace correlation id are both set, so they
                // stay in step for the rest of the operation.
                SetActivityId(ref guid);
                Trace.CorrelationManager.ActivityId = guid;

                using (var m = new MemoryStream(128))
                {
                    // Create a temporary stream and get the underlying buffer
                    using (BinaryWriter bw = new BinaryWriter(m))
                    {
                        bw.Write(correlationId);
                        // BinaryWriter writes byte arrays raw, with no length prefix, so the zero
                        // byte after each string marks its end. ASCII turns non-ASCII characters
                        // into '?'. Example: id (4) + "abc" (3+1) + empty (0+1) + two ints (8) =
                        // 17 bytes.
                        bw.Write(Encoding.ASCII.GetBytes(msg ?? ""));
                        bw.Write((Byte)0);
                        bw.Write(Encoding.ASCII.GetBytes(param1 ?? ""));
                        bw.Write((Byte)0);
                        bw.Write(param2);
                        bw.Write(param3);
                        // GetBuffer returns the whole internal array, which can be longer than the
                        // data written, so m.Length is passed as the real length.
                        byte[] buffer = m.GetBuffer();

                        // With no previous activity a plain start event is written. Otherwise a
                        // transfer event links the new activity to the old one.
                        if (oldGuid == Guid.Empty)
                            WriteBufferEvent(ref _startLogicalOpDesc, buffer, (int)m.Length);
                        else
                            WriteBufferTransferEvent(ref _startLogicalOpDesc, ref oldGuid, buffer, (int)m.Length);
                    }
                }
            }

            // The caller passes this value to StopLogicalOp to restore the previous activity.
            return oldGuid;
        }

        /// <summary>
        /// Stops a logical operation
        /// Data is serialized as correlationId + msg + "\0" + param1 + "\0" + param2 + param3 + intervalMs.
        /// </summary>
        /// <param name="correlationId">Correlation id of the operation</param>
        /// <param name="msg">Additional description of the stop</param>
        /// <param name="param1">First parameter</param>
        /// <param name="param2">Second parameter</param>
        /// <param name="param3">Third parameter</param> 
        /// <param name="intervalMs">How long the task took in milliseconds</param>
        /// <param name="oldGuid">The activity id to restore</param>
        public void StopLogicalOp(int correlationId, string msg, string param1, int param2, int param3, float intervalMs, ref Guid oldGuid)
        {
            if (!IsEnabled()) { return; }

            using (var m = new MemoryStream(128))
            {
                // Create a temporary stream and get the underlying buffer
                using (BinaryWriter bw = new BinaryWriter(m))
                {
                    bw.Write(correlationId);
                    bw.Write(Encoding.ASCII.GetBytes(msg ?? ""));
                    bw.Write((Byte)0);
                    bw.Write(Encoding.ASCII.GetBytes(param1 ?? ""));
                    bw.Write((Byte)0);
                    bw.Write(param2);
                    bw.Write(param3);
                    // The float adds 4 bytes, so the same example comes to 21 bytes.
                    bw.Write(intervalMs);

                    byte[] buffer = m.GetBuffer();

                    WriteBufferEvent(ref _stopLogicalOpDesc, buffer, (int)m.Length);

                    // Set the old guid for returned control back to old thread
                    SetActivityId(ref oldGuid);

                    // The previous activity is restored only after the stop event is written, so
                    // the stop event is still logged under the operation's own activity.
                    Trace.CorrelationManager.ActivityId = oldGuid;
                }
            }
        }
    }
}
