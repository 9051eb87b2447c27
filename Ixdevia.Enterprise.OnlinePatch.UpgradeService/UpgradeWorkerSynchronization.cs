using System;
using System.Threading;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  /// <summary>
  ///   Names global system objects that synchronize Ixdevia Online Upgrader service and
  ///   UpgradeWorker.
  /// </summary>
  public static class UpgradeWorkerSynchronization
  {
    /// <summary>
    ///   The name of the semaphore released by the UpgradeWorker when it has finished starting up.
    ///   <para>
    ///     UpgraderService acquires this semaphore when it has started the worker. This way there is no chance
    ///     it will try to poll for the worker's IPC servers before they have started.
    ///   </para>
    /// </summary>
    const string WorkerStartedSemaphoreName = @"Global\IxdeviaUpgrade#WorkerStarted";


    /// <summary>
    ///   The name of the semaphore released by the UpgradeWorker immediately before it starts upgrade into process.
    /// </summary>
    const string UpgradeReadySemaphoreName = @"Global\IxdeviaUpgrade#UpgradeReady";


    /// <summary>
    ///   The name of the semaphore released by the UpgradeService when it is shutting down
    /// </summary>
    const string ServiceShutdownSemaphoreName = @"Global\IxdeviaUpgrade#ServiceShutdown";


    /// <summary>
    ///   The name of the mutex acquired by the UpgradeWorker before the upgrade is started.
    /// </summary>
    const string UpgradeInProgressMutexName = @"Global\IxdeviaUpgrade#UpgradeInProgress";


    /// <summary>
    ///   Waits a certain length of time for the worker to notify it has started.
    /// </summary>
    /// <param name="timeout">The timeout, in milliseconds, to wait for the semaphore to be acquired.</param>
    /// <param name="cancelEvent">Optional event that will cancel the wait if it is signalled.</param>
    /// <returns>
    ///   <c>true</c> if the semaphore was signalled before <paramref name="timeout"/> elapsed and
    ///   <paramref name="cancelEvent"/> was not signalled before the operation completed.
    /// </returns>
    public static bool WaitForWorkerToStart(int timeout, WaitHandle cancelEvent)
    {
      // The service calls this after launching the worker so it does not poll the worker's IPC
      // servers before they exist.
      return InterprocessHandover.WaitForSemaphore(
        WorkerStartedSemaphoreName, timeout, cancelEvent
      );
    }


    /// <summary>
    ///   Waits a certain length of time for the worker to notify it is about to start the upgrade.
    /// </summary>
    /// <param name="timeout">The timeout, in milliseconds, to wait for the semaphore to be acquired.</param>
    /// <param name="cancelEvent">Optional event that will cancel the wait if it is signalled.</param>
    /// <returns>
    ///   <c>true</c> if the semaphore was signalled before <paramref name="timeout"/> elapsed and
    ///   <paramref name="cancelEvent"/> was not signalled before the operation completed.
    /// </returns>
    public static bool WaitForWorkerToStartUpgrade(int timeout, WaitHandle cancelEvent)
    {
      // Success means the worker is about to upgrade and is waiting for the service to signal
      // shutdown.
      return InterprocessHandover.WaitForSemaphore(
        UpgradeReadySemaphoreName, timeout, cancelEvent
      );
    }


    /// <summary>
    ///   Called by the worker to notify the service that it has started.
    /// </summary>
    /// <returns>
    ///   By definition the semaphore is not wreleased until this method is called, so this method should always return
    ///   <c>true</c>.
    /// </returns>
    public static bool NotifyServiceThatWorkerIsRunning()
    {
      return InterprocessHandover.SignalSemaphore(WorkerStartedSemaphoreName);
    }

    /// <summary>
    ///   Called by the service to notify the worker that it is shutting down and to do nothing
    /// </summary>
    /// <returns>
    ///   By definition the semaphore is now released until a worker has signalled it is ready, so this method should always return
    ///   <c>true</c>.
    /// </returns>
    public static bool NotifyWorkerThatServiceIsShuttingDown() {
      // Passes 1 explicitly, matching the maximum count of 1 that the worker gives this semaphore
      // when it creates it.
      return InterprocessHandover.SignalSemaphore(ServiceShutdownSemaphoreName, 1);
    }

    /// <summary>
    ///   Called by the worker to notify the upgraded service that it can start beginning the upgrade, and wait for the
    ///   current service to release the resources
    /// </summary>
    /// <returns>
    ///   Whether the method succeeded
    /// </returns>
    public static bool NotifyServiceThatWorkerStartedUpgradeAndAwaitServiceShutdown() {
      // create the cross-service semaphore before we send signal to prevent race conditions
      using (var serviceShutdownSemaphore = new Semaphore(0, 1, ServiceShutdownSemaphoreName)) {
        // The shutdown semaphore already exists at this point, so a service that wakes and signals
        // shutdown immediately cannot find it missing.
        if (!InterprocessHandover.SignalSemaphore(UpgradeReadySemaphoreName)) {
          // If the ready signal fails, returns without waiting, so the service is never told to
          // hand over.
          return false;
        }
      
        // Waits on the handle opened above rather than reopening by name; gives up after one
        // minute (60000 ms) with no cancel event.
        return InterprocessHandover.WaitForSemaphore(serviceShutdownSemaphore, ServiceShutdownSemaphoreName, (int) TimeSpan.FromMinutes(1).TotalMilliseconds, null);        
      }
    }

    /// <summary>
    ///   Acquires a mutex that indicates an upgrade is in progress.
    ///   <para>
    ///     Call <see cref="IDisposable.Dispose" /> on the return value to release the mutex.
    ///   </para>
    /// </summary>
    /// <returns>An <see cref="IDisposable" /> that releases the mutex when it is disposed.</returns>
    /// <exception cref="InvalidOperationException">
    ///   <para>
    ///     Another thread already owns the mutex. <see cref="Mutex" />es cannot be acquired
    ///     more than once by the same thread.
    ///   </para>
    /// </exception>
    public static IDisposable LockUpgradeInProgressMutex()
    {
      // The caller must keep the returned object and dispose it on the same thread, since a mutex
      // belongs to the thread that took it.
      return InterprocessHandover.LockMutex(UpgradeInProgressMutexName);
    }


    /// <summary>
    ///   Returns <c>true</c> if a call to <see cref="LockUpgradeInProgressMutex" /> was not released, which implies an
    ///   upgrade is under way.
    /// </summary>
    public static bool IsUpgradeInProgress()
    {
      // Checks the named mutex, so a worker in another process holding the lock is also seen as an
      // upgrade in progress.
      return InterprocessHandover.IsMutexLocked(UpgradeInProgressMutexName);
    }
  }
}
