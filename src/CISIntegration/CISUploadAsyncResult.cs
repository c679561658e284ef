using System;
using System.Threading;

namespace Obrotro.LTSRAssistant.CISIntegration
{
    /// <summary>
    /// IAsyncResult for a CIS upload running on its own thread. Completion is signalled only
    /// through MarkCompleted.
    /// </summary>
    public class CISUploadAsyncResult : IAsyncResult
    {
        /// <summary>
        /// User state passed with the asynchronous operation
        /// </summary>
        private Object mUserState;

        /// <summary>
        /// Event indicates that the async callbak is completed
        /// </summary>
        private ManualResetEvent mDoneEvent;

        /// <summary>
        /// The reference to the worker thread
        /// </summary>
        private Thread mWorker;

        /// <summary>
        /// Get a user-defined object that qualifies or contains information about an asynchronous operation.
        /// </summary>
        public Object AsyncState
        {
            get { return mUserState; }
        }

        /// <summary>
        /// Gets a <see cref="T:System.Threading.WaitHandle"/> that is used to wait for an asynchronous operation to complete.
        /// </summary>
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { return mDoneEvent; }
        }

        /// <summary>
        /// Gets a value indicating whether the asynchronous operation completed synchronously.
        /// </summary>
        public Boolean CompletedSynchronously
        {
            // Always false because the work runs on the worker thread, never inline in the caller.
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether the asynchronous operation has completed.
        /// </summary>
        public Boolean IsCompleted
        {
            // A zero timeout only polls the event, so this never blocks.
            get { return mDoneEvent.WaitOne(0); }
        }

        /// <summary>
        /// Gets the <see cref="Thread"/> object is associated with current asynchronous operation.
        /// </summary>
        public Thread Worker
        {
            get
            {
                return mWorker;
            }
        }

        /// <summary>
        /// Indicates the asynchronous operation is completed successfully
        /// </summary>
        public void MarkCompleted()
        {
            // A manual-reset event stays set, so every current and later wait returns at once and
            // IsCompleted stays true.
            this.mDoneEvent.Set();
        }

        /// <summary>
        /// Constructor of CISUploadAsyncResult type. This should not be called in client code.
        /// </summary>
        /// <param name="userState">this user state will be returned as part of IAsyncResult upon completion of asynchronous operation</param>
        /// <param name="worker">The Thread object which performs the asynchronous operation</param>
        public CISUploadAsyncResult(Object userState, Thread worker)
        {
            mUserState = userState;
            mDoneEvent = new ManualResetEvent(false);
            mWorker = worker;
        }
    }
}
