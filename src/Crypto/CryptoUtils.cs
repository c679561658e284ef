using System.Runtime.InteropServices;

namespace Obrotro.LTSRAssistant.Crypto
{
    public class CryptoUtils
    {
        /// <summary>
        /// Zero out the memory space occupied by a local variable
        /// </summary>
        /// <param name="gcHandle">GCHandle</param>
        /// <param name="length">Length to zero out</param>
        public static void FreeGCHandleAndZeroMemory(GCHandle gcHandle, int length)
        {
            // An unallocated handle is left alone; otherwise the pinned buffer is overwritten with
            // zeros before the pin is released.
            if (gcHandle.IsAllocated)
            {
                System.IntPtr ptr = gcHandle.AddrOfPinnedObject();
                // length must not exceed the pinned object's size in bytes, or Marshal.Copy writes
                // past it.
                byte[] arr = new byte[length];
                Marshal.Copy(arr, 0, ptr, arr.Length);
                ptr = System.IntPtr.Zero;
                CryptoUtils.Zeroize(ref arr);
                gcHandle.Free();
            }
        }

        /// <summary>
        /// Zero out the memory space occupied by a byte array
        /// </summary>
        /// <param name="byteArray"></param>
        public static void Zeroize(ref byte[] byteArray)
        {
            if (byteArray != null)
            {
                System.Array.Clear(byteArray, 0, byteArray.Length);
                // The caller's reference is set to null through ref after the contents are
                // cleared.
                byteArray = null;
            }
        }
    }
}
