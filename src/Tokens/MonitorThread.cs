/*
 * Runs a background thread that polls connected USB devices matching a fixed list of names and
 * serves events queued to it. The constructor starts the thread at once. The thread does a first
 * scan, sends the callback an empty change, and sets ready. It then loops, taking events with a
 * 100 ms timeout and rescanning on a timeout once more than 500 ms have passed since the last
 * scan. usbTokens is touched only by ProcessUSBWatch, which runs only on that thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace GARDELIX.Tokens
{
    class MonitorThread
    {
        Thread thread;
        BlockingCollection<Event> queue;

        /// <summary>
        /// Maps each known device's instanceId to its busDescription, as of the last scan.
        /// </summary>
        Dictionary<string, string> usbTokens;

        IUSBEvent usbEvent;

        public bool ready;

        public MonitorThread(IUSBEvent usbCallback = null)
        {
            this.queue = new BlockingCollection<Event>();

            this.usbEvent = usbCallback;
            
            this.usbTokens = new Dictionary<string, string>();

            this.thread = new Thread(new ParameterizedThreadStart(ThreadFunc));
            this.thread.Start(this);
        }


        void ProcessUSBWatch()
        {
            List<DeviceEnumerator.DeviceInfo> connectedDevices = DeviceEnumerator.GetInfo(new List<string>() { "Rutoken ECP", "JaCarta", "SafeTouch Rutoken ECP", "SafeTouch JaCarta", "CCID USB Reader", "Virtual USB CCID" });
            
            List<DeviceEnumerator.DeviceInfo> devicesAdded = new List<DeviceEnumerator.DeviceInfo>();
            List<DeviceEnumerator.DeviceInfo> devicesRemoved = new List<DeviceEnumerator.DeviceInfo>();

            foreach (var devInfo in connectedDevices)
            {
                if (!usbTokens.ContainsKey(devInfo.instanceId))
                {
                    usbTokens.Add(devInfo.instanceId, devInfo.busDescription);
                    devicesAdded.Add(devInfo);
                }
            }

            // Removed devices are collected first and deleted after this loop, because removing
            // from usbTokens while enumerating it would throw.
            foreach (var item in usbTokens)
            {
                var compareItem = new DeviceEnumerator.DeviceInfo() { instanceId = item.Key, busDescription = item.Value };
                if (!connectedDevices.Contains(compareItem)) devicesRemoved.Add(compareItem);
            }

            foreach (var item in devicesRemoved)
            {
                usbTokens.Remove(item.instanceId);
            }

            if (devicesAdded.Count + devicesRemoved.Count > 0 && usbEvent != null)
            {
                usbEvent.DevicesChanged(devicesAdded, devicesRemoved);
            }
        }

        static void ThreadFunc(object data)
        {
            Thread.CurrentThread.Name = "MonitorThread";

            MonitorThread monitor = (MonitorThread)data;
            monitor.ProcessUSBWatch();

            // This call with two empty lists goes out even when the first scan already reported
            // devices, so a callback gets at least one call before ready is set.
            if (monitor.usbEvent != null)
                monitor.usbEvent.DevicesChanged(new List<DeviceEnumerator.DeviceInfo>(), new List<DeviceEnumerator.DeviceInfo>());
            monitor.ready = true;

            System.Diagnostics.Stopwatch usbTimer = new System.Diagnostics.Stopwatch();
            usbTimer.Start();

            bool stopNow = false;
            while (!stopNow)
            {
                Event e;
                if (monitor.queue.TryTake(out e, 100))
                {
                    switch (e.Kind)
                    {
                        case EventType.EVENT_STOP:
                            stopNow = true;
                            break;

                        case EventType.EVENT_DEVICE:
                            List<String> usbDevices = monitor.GetDevices();
                            e.Result = usbDevices;
                            break;
                    }
                }
                else
                {
                    // Rescans happen only on the timeout branch. Example: if events keep arriving
                    // every 50 ms, TryTake keeps succeeding and no rescan runs until the queue
                    // stays empty for 100 ms.
                    if (usbTimer.IsRunning && usbTimer.ElapsedMilliseconds > 500 && monitor.usbEvent != null)
                    {
                        monitor.ProcessUSBWatch();
                        usbTimer.Restart();
                    }
                }
            }
        }

        /*
         * Остановить поток
         */
        public void Stop()
        {
            Shared.Log("stopping monitor thread");
            queue.Add(Event.Stop);
            thread.Join();
            Shared.Log("monitor thread stopped");
        }

        /*
         * Получить список подключенных токенов
         */
        public List<string> GetUSBDevices()
        {
            // A fresh locker per call pairs this caller with its own event. The lock is taken
            // before queuing so that the monitor thread, which must lock the same object to pulse
            // it, cannot pulse until Wait has released the lock. A pulse sent before Wait would
            // otherwise be lost.
            object locker = new Object();
            Event e = new Event(EventType.EVENT_DEVICE, locker);

            lock (locker)
            {
                queue.Add(e);
                System.Threading.Monitor.Wait(locker);
            }
            return (List<string>)e.Result;
        }

        private List<string> GetDevices()
        {
            return new List<string>();
        }
    }
}
