#region Imports

using System;
using System.Collections.Generic;
using System.Threading;

#endregion

namespace Obrotro.LTSRAssistant.Utilities
{
    public class ThreadingHelper
    {
        /// <summary>
        /// Cross-platform implementation of WaitHandle.WaitAll()
        /// using the in-built implementation available on Windows platform
        /// Does not have the 64 item limit that .Net 4.0's WaitHandle.WaitAll() has.
        /// </summary>
        /// <param name="handles">Wait handles to wait on</param>
        /// <returns>True if all wait handles signaled, False otherwise</returns>
        public static bool WaitAll(WaitHandle[] handles)
        {
            // WaitHandle.WaitAll rejects more than 64 handles, so larger sets are waited on in
            // batches of at most 64.
            if (handles.Length < 64)
            {
                return WaitHandle.WaitAll(handles);
            }

            int handlesLeft = handles.Length;
            int currentOffset = 0;
            int signalled = 0;

            while (handlesLeft > 0)
            {
                // For 150 handles the batches are 64, 64 and 22, each waited on in turn.
                int waitsize = Math.Min(64, handlesLeft);
                WaitHandle[] waitset = new WaitHandle[waitsize];
                Array.Copy(handles, currentOffset, waitset, 0, waitsize);
                if (WaitHandle.WaitAll(waitset))
                {
                    signalled += waitset.Length;
                }
                handlesLeft -= waitset.Length;
                currentOffset += waitset.Length;
            }
            // True only if every batch reported all of its handles signalled.
            return (signalled == handles.Length);
        }
        public static bool WaitAll(List<WaitHandle> handles)
        {
            return WaitAll(handles.ToArray());
        }
    }
}
