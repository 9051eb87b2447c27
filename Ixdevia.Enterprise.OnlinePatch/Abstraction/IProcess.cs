/*
 * Process wrapper whose members follow System.Diagnostics.Process, including the stdout and stderr
 * line events. It is IDisposable, so the caller disposes each instance.
 */
using System;
using System.Diagnostics;

namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
	public interface IProcess : IDisposable
	{
		int Id { get; }
		int SessionId { get; }
		string ProcessName { get; }
		int ExitCode { get; }
		bool HasExited { get; }
		bool EnableRaisingEvents { get; set; }
		ProcessStartInfo StartInfo { get; }

		void Start();

		void Kill();

		void WaitForExit();

		void WaitForExit(int timeoutMs);

		void BeginOutputReadLine();

		void BeginErrorReadLine();

		event EventHandler<EventArgs> Exited;

        event DataReceivedEventHandler OutputDataReceived;
        event DataReceivedEventHandler ErrorDataReceived;
	}
}
