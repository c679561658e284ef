using System;
using System.Threading;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    /// <summary>
    /// Class that encapsulates data used to track the progress of asynchronous scanning operation of one or multiple machines for update compliance
    /// It is also used to store the result of the operation.
    /// </summary>
    public class AsyncComplianceScanResult : System.IAsyncResult, System.IDisposable
    {
        /// <summary>
        /// A handle associated with a WaitHandle that is signaled when an asynchronous operation completes
        /// </summary>
        private System.Threading.ManualResetEvent mCompletedEvent = null;

        /// <summary>
        /// Lowest value of the progress counter
        /// </summary>
        private volatile int mProgressMinimum = 0;

        /// <summary>
        /// Highest value of the progress counter
        /// </summary>
        private volatile int mProgressMaximum = 0;

        /// <summary>
        /// Variable that is used to track completion percent
        /// </summary>
        private volatile int mProgressValue = 0;

        /// <summary>
        /// Current status message 
        /// </summary>
        private volatile string mProgressMessage = null;

        /// <summary>
        /// Variable that holds information if an operation ended terminated abnormally(unexpectedly)
        /// </summary>
        private volatile bool mAbnormalTermination = false;

        /// <summary>
        /// Last exception that was thrown and ended an operation
        /// </summary>
        private volatile Exception mStoredException = null;

        /// <summary>
        /// If set to true processing has finished; otherwise it's still ongoing
        /// </summary>
        private volatile bool mIsCompleted = false;

        /// <summary>
        /// If set to true the processing was completed synchronously; otherwise it's being processed asynchronously
        /// </summary>
        private volatile bool mCompletedSynchronously = false;

        /// <summary>
        /// Parameters used for executing scans on selected machines
        /// </summary>
        public ComplianceScanParameters Parameters { get; private set; } = null;

        #region System.IAsyncResult operations
        
        public AsyncCallback UserCallback { get; private set; } = null;

        public object AsyncState { get; private set; } = null;

        /// <summary>
        /// Guards the completion flags, the worker thread reference and progress increments.
        /// </summary>
        private readonly object mInstanceLock = new object();

        // Once an operation is cancelled the cancel cannot be reset.
        private volatile bool mCancelled = false;

        public AsyncComplianceScanResult(ComplianceScanParameters parameters, AsyncCallback userCallback, object stateObject)
        {
            Parameters = parameters;
            UserCallback = userCallback;
            AsyncState = stateObject;

            // Setup info required for IAsyncResult
            mCompletedSynchronously = false;
            // Manual reset, so once set the event stays signaled and releases every waiter,
            // including those that start waiting after completion.
            mCompletedEvent = new ManualResetEvent(false);

            // Setup info required for LongRunningIndicator
            // Add 1 to the count to take into account the initial setup
            SetProgressRange(0, parameters.GetMachineCount() + 1);

            mCancelled = false;
            mAbnormalTermination = false;
            mProgressValue = mProgressMinimum;
            mStoredException = null;
            mIsCompleted = false;
        }

        public WaitHandle AsyncWaitHandle => mCompletedEvent;

        /// <summary>
        /// Clears any exception from an earlier abnormal signal. Each signal call queues the
        /// callback again, and the flags reflect the last call.
        /// </summary>
        public void SignalNormalTermination()
        {
            lock (mInstanceLock)
            {
                mIsCompleted = true;
                mAbnormalTermination = false;
                mStoredException = null;

                // Set after the flags, so a released waiter reads the final state.
                mCompletedEvent.Set();
            }

            // The callback is queued after the lock is released, so it runs on a thread pool
            // thread without holding mInstanceLock.
            if (UserCallback != null)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    UserCallback.Invoke((IAsyncResult)state);
                }, this);
            }
        }

        /// <summary>
        /// The exception is stored as given. A null argument leaves AbnormalTermination true with
        /// no StoredException.
        /// </summary>
        public void SignalAbnormalTermination(Exception e)
        {
            lock (mInstanceLock)
            {
                mIsCompleted = true;
                mAbnormalTermination = true;
                mStoredException = e;

                mCompletedEvent.Set();
            }

            if (UserCallback != null)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    UserCallback.Invoke((IAsyncResult)state);
                }, this);
            }
        }

        #endregion

        #region Progress tracking

        /// <summary>
        /// Thread that performs the scan operation
        /// </summary>
        private System.Threading.Thread mWorkerThread = null;

        public bool CompletedSynchronously
        {
            get => mCompletedSynchronously;
            set => mCompletedSynchronously = value;
        }

        /// <summary>
        /// Checks if any other than normal termination occurred;
        /// </summary>
        /// <remarks>
        /// If set the exception stored in mStoredException can explain the reason
        /// </remarks>
        public bool AbnormalTermination => mAbnormalTermination;
        public Exception StoredException => mStoredException;

        public bool IsCompleted => mIsCompleted;
        /// <summary>
        /// Base address of the progress range
        /// </summary>
        public int ProgressMinimum => mProgressMinimum;
        /// <summary>
        /// Max value in the progress range
        /// </summary>
        public int ProgressMaximum => mProgressMaximum;

        public int ProgressValue
        {
            get => mProgressValue;
            // The setter does not clamp to the progress range, unlike IncrementProgressValue.
            set => mProgressValue = value;
        }

        public string ProgressMessage
        {
            get => mProgressMessage;
            // A null message is stored as an empty string, so this only returns null before the
            // first assignment.
            set => mProgressMessage = value ?? string.Empty;
        }

        private void SetProgressRange(int minimum, int maximum)
        {
            mProgressMinimum = minimum;
            mProgressMaximum = maximum;
        }

        public void SetWorkerThread(System.Threading.Thread thread)
        {
            lock (mInstanceLock)
            {
                mWorkerThread = thread;
            }
        }

        public void JoinWorkerThread()
        {
            // Joined without mInstanceLock, which the worker takes to report progress and its end.
            System.Threading.Thread worker = mWorkerThread;
            if (worker != null)
            {
                worker.Join();
                mWorkerThread = null;
            }
        }

        /// <summary>
        /// Returns true when no worker thread remains, including when none was ever set.
        /// </summary>
        public bool JoinWorkerThread(int millisecondsTimeout)
        {
            System.Threading.Thread worker = mWorkerThread;
            if (worker != null && worker.Join(millisecondsTimeout))
            {
                mWorkerThread = null;
            }
            return mWorkerThread == null;
        }
        public bool JoinWorkerThread(System.TimeSpan timeout)
        {
            System.Threading.Thread worker = mWorkerThread;
            if (worker != null && worker.Join(timeout))
            {
                mWorkerThread = null;
            }
            return mWorkerThread == null;
        }

        public void IncrementProgressValue()
        {
            lock (mInstanceLock)
            {
                // Increments stop at the maximum. With a maximum of 4 the value rises to 4 and
                // further calls leave it there.
                if (mProgressValue <= mProgressMaximum  - 1)
                    mProgressValue++;
            }
        }

        /// <summary>
        /// Only sets the flag. The worker has to poll IsCancelled, and the completion event is not
        /// signaled here.
        /// </summary>
        public void Cancel()
        {
            mCancelled = true;
        }

        public bool IsCancelled => mCancelled;

        #endregion

        #region Destruction and Resource release

        /// <summary>
        /// Destructor
        /// </summary>
        ~AsyncComplianceScanResult()
        {
            Dispose(false);
        }

        /// <summary>
        /// Stops the worker thread
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // No need for the garbage collector to call the finalizer.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the worker thread
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path passes false, so the worker thread is only stopped by an explicit
            // Dispose.
            if (disposing)
            {
                // Worker thread may still try to access controls - interrupt it and if it does not respond terminate it
                if (mWorkerThread != null)
                {
                    // Interrupt raises ThreadInterruptedException in the worker if it is blocked
                    // in a wait, sleep or join. It is given one second to exit before Abort.
                    mWorkerThread.Interrupt();
                    if (!mWorkerThread.Join(1000))
                    {
                        mWorkerThread.Abort();
                    }
                    mWorkerThread = null;
                }
            }
        }
        #endregion
    }
}
