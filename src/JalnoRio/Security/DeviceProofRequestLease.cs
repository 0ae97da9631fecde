/*
 * Holds a mutex for the caller and, on disposal, releases it only if it was acquired, then closes
 * its handle.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;

namespace JalnoRio.Security
{
    internal sealed class DeviceProofRequestLease : IDisposable
    {
        private Mutex? sequenceMutex;
        private bool ownsMutex;

        internal DeviceProofRequestLease(Mutex mutex, bool owns)
        {
            this.sequenceMutex = mutex;
            this.ownsMutex = owns;
        }

        public void Dispose()
        {
            // The atomic swap to null lets only one Dispose call, even from racing threads, reach
            // the release.
            Mutex? mutex = System.Threading.Interlocked.Exchange(ref this.sequenceMutex, null);
            if (mutex is null)
            {
                return;
            }

            try
            {
                if (this.ownsMutex)
                {
                    mutex.ReleaseMutex();
                }
            }
            finally
            {
                // Runs even if ReleaseMutex throws, such as from a thread that doesn't own it, so
                // the handle is still closed.
                this.ownsMutex = false;
                mutex.Dispose();
            }
        }
    }
}
