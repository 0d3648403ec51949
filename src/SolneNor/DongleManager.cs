/*
 * Keeps one process-wide holder of the current hardware key and tells listeners when a USB change
 * may have swapped it. Instance stays null until Init runs with the application; Init sets up
 * DongleAccessor and DongleGuard, then starts a WMI watcher. GetDongle reads the key lazily and
 * caches it. A relevant USB event clears that cache under the same lock and raises
 * DongleMayHaveChanged. Clean stops the watcher and makes later events be ignored.
 */
using System;
using System.Management;
using System.Threading;
using Instances;

namespace SolneNor
{
    public sealed class DongleManager
    {
        private Dongle dongle;

        private Action dongleMayHaveChangedHandler;

        private bool cleanWaiting;

        private static DongleManager instance;

        private ManagementEventWatcher usbWatcher;

        private WqlEventQuery usbQuery;

        private readonly object dongleLocker = new object();

        private DongleManager()
        {
            // Covers creation, deletion and modification of USB controller-device links; WMI polls
            // every second, so a change can be seen up to a second late.
            usbQuery = new WqlEventQuery("__InstanceOperationEvent", "TargetInstance ISA 'Win32_USBControllerdevice'");
            usbQuery.WithinInterval = TimeSpan.FromSeconds(1);
            usbWatcher = new ManagementEventWatcher(usbQuery);
            usbWatcher.EventArrived += usbWatcher_EventArrived;
            // Events may arrive on another thread from here on, even before Init has stored the
            // instance.
            usbWatcher.Start();
        }

        private static readonly object locker = new object();

        public static DongleManager Instance
        {
            get
            {
                return instance;
            }
        }

        public static void Init(System.Windows.Application app, uint? dongleId2Use)
        {

            if (app == null)
            {
                throw new ArgumentNullException("app");
            }

            if (instance == null)
            {
                lock (locker)
                {
                    // Second check under the lock stops two racing callers from both building a
                    // manager and starting two watchers.
                    if (instance == null)
                    {
                        DongleAccessor.InitApp(app);
                        DongleGuard.Initialize(dongleId2Use);

                        instance = new DongleManager();
                    }
                }
            }
        }

        /// <summary>
        /// возвращает ключ, если он присутствует
        /// </summary>
        public Dongle GetDongle()
        {
            // The first non-null result is kept until a USB change drops it (see MayHaveChanged),
            // so the next call after a change reads the key again.
            if (dongle == null)
            {
                lock (dongleLocker)
                {
                    if (dongle == null)
                    {
                        dongle = DongleGuard.GetDongle();
                    }
                }
            }
            // If DongleGuard returns null, nothing is cached and the next call reads again.
            return dongle;
        }

        public void Clean()
        {
            // Set before stopping so events still in flight while Stop runs are dropped; nothing
            // in this class clears it.
            cleanWaiting = true;
            if (usbWatcher != null)
            {
                try
                {
                    usbWatcher.Stop();
                }
                catch { }
            }
        }

        public event Action DongleMayHaveChanged
        {
            add
            {
                Action prevHandler;
                Action newHandler = dongleMayHaveChangedHandler;
                // Combines onto the handler just read and swaps only if the field still holds it;
                // otherwise it retries with the newer value, so a concurrent subscription is not
                // lost.
                do
                {
                    prevHandler = newHandler;
                    Action combined = (Action)Delegate.Combine(prevHandler, value);
                    newHandler = Interlocked.CompareExchange(ref dongleMayHaveChangedHandler, combined, prevHandler);
                }
                while ((object)newHandler != (object)prevHandler);
            }
            remove
            {
                Action prevHandler;
                Action newHandler = dongleMayHaveChangedHandler;
                do
                {
                    prevHandler = newHandler;
                    Action removed = (Action)Delegate.Remove(prevHandler, value);
                    newHandler = Interlocked.CompareExchange(ref dongleMayHaveChangedHandler, removed, prevHandler);
                }
                while ((object)newHandler != (object)prevHandler);
            }
        }

        private void usbWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (cleanWaiting) return;
            var usb = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (usb != null)
            {
                // Dependent holds the object path of the device attached to the controller.
                var deviceHandle = new ManagementObject(usb["Dependent"] as string);

                try
                {
                    // A device with no driver service has a null Service and is not the key.
                    if (deviceHandle != null && Convert.ToString(deviceHandle.GetPropertyValue("Service")).Contains("usbserWDM"))
                    {
                        try
                        {
                            object arg = null;
                            if ((arg = deviceHandle.GetPropertyValue("Name")) != null)
                            {
                                // Only an empty Name counts; a null or non-empty name is ignored.
                                if (string.Empty == (string)arg)
                                {
                                    MayHaveChanged();
                                }
                            }
                        }
                        catch
                        {
                            MayHaveChanged();
                        }
                    }
                }
                catch (ManagementException)
                {
                    // An unplugged device can no longer be read; it may have been the key.
                    MayHaveChanged();
                }
                finally
                {
                    if (deviceHandle != null)
                        deviceHandle.Dispose();
                }
            }
        }

        private void MayHaveChanged()
        {
            // Under the lock, so a read still running in GetDongle cannot put back the old key.
            lock (dongleLocker)
            {
                dongle = null;
            }

            // Copied first so a removal on another thread between the check and the call cannot
            // lead to calling null; handlers run on the watcher's thread.
            var p = dongleMayHaveChangedHandler;

            if (p != null)
                p();

        }
    }

}
