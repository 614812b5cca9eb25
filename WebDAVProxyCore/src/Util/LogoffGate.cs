using System;
using System.Threading;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAV.SQLiteClient;
using WebDAVProxyCore.Command;
using WebDAVProxyCore.Notify;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Single coordination surface for the LOGOFF cleanup feature.
    /// Producers check IsCleaning before adding new work; LogoffCleaner
    /// owns the "cleaning" boolean, ExitCleanup clears stale producer
    /// tickets, ResetProducerBusy is available as emergency recovery.
    /// </summary>
    public static class LogoffGate
    {
        private static volatile bool cleaning = false;
        private static int producerBusyCount = 0;

        public static bool IsCleaning { get { return cleaning; } }

        /// <summary>true when at least one producer holds a busy ticket.</summary>
        public static bool IsProducerBusy { get { return Volatile.Read(ref producerBusyCount) > 0; } }

        public static void EnterCleanup() { cleaning = true; }

        /// <summary>Opens the gate and clears stale producer tickets.</summary>
        public static void ExitCleanup()
        {
            cleaning = false;
            Interlocked.Exchange(ref producerBusyCount, 0);
        }

        public static void SetProducerBusy(bool busy)
        {
            if (busy) Interlocked.Increment(ref producerBusyCount);
            else Interlocked.Decrement(ref producerBusyCount);
        }

        /// <summary>Reset busy counter (emergency recovery, e.g. producer leak).</summary>
        public static void ResetProducerBusy()
        {
            Interlocked.Exchange(ref producerBusyCount, 0);
        }
    }
}
