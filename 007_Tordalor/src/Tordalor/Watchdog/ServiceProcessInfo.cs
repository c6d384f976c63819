/*
 * Takes a one-time snapshot of a Windows service and its process. The constructor reads the
 * service status and looks up the process id through WMI. If a process is running, two WMI queries
 * then read its name, CPU times, thread and handle counts, and private bytes. The values never
 * refresh, and TimeStamp records when the snapshot was taken. Every process property throws
 * InvalidOperationException when the service had no process id, so callers should check ProcessId
 * first.
 */
using Microsoft.Rtc.Signaling;
using System;
using System.Management;
using System.ServiceProcess;

namespace Tordalor.Watchdog
{
    class ServiceProcessInfo
    {
        string _processName;
        ulong _kernelModeTime;
        ulong _userModeTime;
        uint _threadCount;
        uint _handleCount;
        ulong _privateBytes;

        public string ServiceName { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public ServiceControllerStatus ServiceStatus { get; private set; }
        public uint ProcessId { get; private set; }

        public ServiceProcessInfo(string serviceName)
        {
            ServiceName = serviceName;
            // Local time at which the snapshot was taken.
            TimeStamp = DateTime.Now;
            ServiceStatus = GetServiceStatus(serviceName);
            // A value of 0 means no process was found; the WMI detail queries are then skipped and
            // the process fields keep their defaults.
            ProcessId = GetProcessIdFromServiceName(serviceName);
            if (ProcessId != 0)
            {
                GetProcessInfoFromWmi();
            }
        }

        public string ProcessName
        {
            get
            {
                ThrowIfNoProcess();
                return _processName;
            }
        }

        public TimeSpan KernelModeTime
        {
            get
            {
                ThrowIfNoProcess();
                // convert from 100 nanosecond units to milliseconds
                return TimeSpan.FromMilliseconds(_kernelModeTime / 10000);
            }
        }
        public TimeSpan UserModeTime
        {
            get
            {
                ThrowIfNoProcess();
                // Integer division drops the sub-millisecond remainder. Example: 25,000,005 units
                // of 100 ns become 2,500 ms.
                return TimeSpan.FromMilliseconds(_userModeTime / 10000);
            }
        }

        public uint ThreadCount
        {
            get
            {
                ThrowIfNoProcess();
                return _threadCount;
            }
        }
        public uint HandleCount
        {
            get
            {
                ThrowIfNoProcess();
                return _handleCount;
            }
        }
        public ulong PrivateBytes
        {
            get
            {
                ThrowIfNoProcess();
                return _privateBytes;
            }
        }

        static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                return service.Status;
            }
        }

        public static uint GetProcessIdFromServiceName(string serviceName)
        {
            // Backslashes and single quotes are escaped so the name fits inside the quoted WQL
            // string.
            string escapedName = serviceName == null ? null : serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
            string queryString = string.Format("SELECT ProcessId FROM Win32_Service WHERE Name='{0}'", escapedName);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", queryString))
            {
                int count = 0;
                uint id = 0;
                // Win32_Service reports ProcessId 0 for a stopped service, and no row at all
                // leaves id at 0, so both cases mean no process.
                foreach (ManagementObject mo in searcher.Get())
                {
                    using (mo)
                    {
                        id = (uint)mo["ProcessId"];
                        // The check runs after the read, so a second row throws, while a single
                        // row returns its id.
                        if (count++ > 0)
                        {
                            throw new OperationFailureException(string.Format("Multiple processes found for service name '{0}'", serviceName));
                        }
                    }
                }
                return id;
            }
        }
        void GetProcessInfoFromWmi()
        {
            // The first query fills in name, times and counts. If the process has ended in the
            // meantime, no row comes back and the fields stay at their defaults.
            string queryString = string.Format("SELECT Name,KernelModeTime,UserModeTime,ThreadCount,HandleCount FROM Win32_Process WHERE ProcessId={0}", ProcessId);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", queryString))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    using (mo)
                    {
                        _processName = (string)mo["Name"];
                        _kernelModeTime = (ulong)mo["KernelModeTime"];
                        _userModeTime = (ulong)mo["UserModeTime"];
                        _threadCount = (uint)mo["ThreadCount"];
                        _handleCount = (uint)mo["HandleCount"];
                    }
                }
            }

            // Private bytes come from the formatted performance-counter class, which is matched on
            // IDProcess instead of ProcessId.
            queryString = string.Format("SELECT * FROM Win32_PerfFormattedData_PerfProc_Process WHERE IDProcess={0}", ProcessId);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", queryString))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    using (mo)
                    {
                        _privateBytes = (ulong)mo["PrivateBytes"];
                    }
                }
            }
        }
        /// <summary>
        /// Guard called by each process property getter before it returns a stored value.
        /// </summary>
        void ThrowIfNoProcess()
        {
            if (ProcessId == 0)
            {
                throw new InvalidOperationException("Cannot get process information for non running process");
            }
        }

    }
}
