using System;
using System.Security;

namespace App.Licensing
{
    /// <summary>
    /// Wraps a named semaphore handle and allows releasing it.
    /// </summary>
    internal class NamedSemaphore : System.Threading.WaitHandle
    {
        /// <summary>Creates or opens a named semaphore</summary>
        internal NamedSemaphore(int initialCount, int maximumCount, string name)
        {
            // If a semaphore with this name already exists, Windows opens it and ignores both
            // counts.
            IntPtr handle = NativeMethods.CreateSemaphore(IntPtr.Zero, initialCount, maximumCount, name);
            // This lets the inherited wait methods block on this semaphore.
            base.Handle = handle;
        }

        /// <summary>Releases the semaphore once</summary>
        /// <returns>Previous count</returns>
        internal int Release()
        {
            return Release(1);
        }

        /// <summary>Releases the semaphore by the given count</summary>
        /// <returns>Previous count</returns>
        internal int Release(int releaseCount)
        {
            int previousCount = 0;
            // This fails when the release would push the count above its maximum.
            if(NativeMethods.ReleaseSemaphore(base.Handle, releaseCount, out previousCount) == false)
                throw new Exception();
            return previousCount;
        }
    }
}
