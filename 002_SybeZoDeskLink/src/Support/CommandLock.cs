/*
 * Keeps two processes from using the same device at once by holding a named Mutex for each device
 * group during a request. TryAcquire maps the command to a name, tries the mutex without waiting,
 * and returns a CommandLock whose Dispose releases it.
 */
using SybeZo.DeskLink.Data;
using System;
using System.Threading;

namespace SybeZo.DeskLink.Support
{
    sealed class CommandLock : IDisposable
    {
        readonly Mutex mutex;

        CommandLock(Mutex mutex)
        {
            this.mutex = mutex;
        }

        public static bool TryAcquire(Command command, out CommandLock commandLock)
        {
            commandLock = null;

            var name = MutexName(command);
            if (name == null)
            {
                return true;
            }

            var mutex = new Mutex(false, name);

            bool acquired;
            try
            {
                acquired = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The previous holder died without releasing the mutex. The
                // device is free, so just proceed.
                acquired = true;
            }

            if (!acquired)
            {
                mutex.Dispose();
                return false;
            }

            commandLock = new CommandLock(mutex);
            return true;
        }

        /// <summary>
        /// ListScanDevices and ScanDocument share one name, so listing is refused while a scan
        /// runs; other commands get null and need no lock.
        /// </summary>
        static string MutexName(Command command)
        {
            switch (command)
            {
                case Command.ReadCard:
                    return "MeldaRel.IdCard";
                case Command.ListScanDevices:
                case Command.ScanDocument:
                    return "MeldaRel.Scanner";
                case Command.AppConnect:
                    return "MeldaRel.Connector";
                default:
                    return null;
            }
        }

        /// <summary>
        /// ReleaseMutex must run on the thread that acquired the mutex, and before Dispose closes
        /// the handle.
        /// </summary>
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
