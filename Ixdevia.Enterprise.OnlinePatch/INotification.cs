/*
 * Callback contract that the update service uses to reach a notifier, given as the
 * CallbackContract of INotifierServer. Every operation is one-way, so the service sends and does
 * not wait for the notifier to handle the call or report errors.
 */
using System;
using System.ServiceModel;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch
{
	public interface INotification
	{
		[OperationContract(IsOneWay = true)]
		void ShowTrayPopupMessage(NotificationMessageCode messageCode, Mode senderMode, SupportedProduct product);

		[OperationContract(IsOneWay = true)]
		void ShutdownApplication();

		[OperationContract(IsOneWay = true)]
		void NotifyTerminalConnected(int count);

		[OperationContract(IsOneWay = true)]
		void OnStatusChanged();

		/// <summary>
		/// kickoffUtcTime is expected in UTC, not local time.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void ShowUpgradeInitiated(Mode senderMode, SupportedProduct product, DateTime kickoffUtcTime);

		[OperationContract(IsOneWay = true)]
		void ShowRemoteUpgradeMessage(SupportedProduct productToUpgrade);

		[OperationContract(IsOneWay = true)]
		void CloseRemoteUpgradeMessage();
	}
}
