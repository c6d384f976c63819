using System;
using System.Collections.Generic;
using System.Configuration;
using NLog;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Management;


namespace TordalorHttpCfg
{
	public class TordalorServiceAdmin
	{
		static Logger log = LogManager.GetCurrentClassLogger();

		static string[] _tordalorServices = null;

		public static void StartStopService(string service, bool start)
		{
			if (_tordalorServices == null)
			{
				string allowedServicesStr = ConfigurationManager.AppSettings["allowedServices"];
				if (allowedServicesStr != null)
				{
					string[] ses = allowedServicesStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					List<string> sesList = new List<string>();
					foreach (var se in ses)
						sesList.Add(se.Trim());

					_tordalorServices = sesList.ToArray();
				}
				else
					_tordalorServices = new[] { "tordalor", "tordalor-switch" };
			}

			if (!_tordalorServices.Contains(service, StringComparer.OrdinalIgnoreCase))
				throw new ArgumentException(string.Format("Invalid service name: '{0}'", service));

			using (ServiceController sc = new ServiceController(service))
			{
				if (start)
				{
					log.Info("Starting service '{0}'...", service);
					sc.Start();
					log.Info("Service '{0}' started", service);
				}
				else
				{
					log.Info("Stopping service '{0}'...", service);
					sc.Stop();
					log.Info("Service '{0}' stopped", service);
				}

				sc.Close();
			}
		}

		public static ServiceStatus[] GetServicesStatus(string[] services, bool detailed)
		{
			List<ServiceStatus> serviceStatusList = new List<ServiceStatus>();
			List<Process> processList = new List<Process>();

			foreach (var service in services)
			{
				using (ServiceController sc = new ServiceController(service))
				{
					var status = new ServiceStatus();
					serviceStatusList.Add(status);

					status.Name = service;
					try
					{
						status.Status = sc.Status.ToString();
					}
					catch (Exception ex)
					{
						status.Status = null;
						status.ErrorStatus = ex.Message;
						continue;
					}

					if (!detailed)
						continue;

					Process process = null;
					try
					{
						process = GetProcessFromServiceName(service);
					}
					catch (Exception ex)
					{
						log.WarnException(String.Format("Error getting process of service '{0}'", service), ex);
					}

					if (process != null)
					{
						ProcessInfo processInfo = new ProcessInfo();
						status.ProcessInfo = processInfo;
						processInfo.StartMeasure(process);

						processList.Add(process);
					}
				}
			}

			if (detailed)
			{
				Thread.Sleep(1000);

				foreach (var serviceStatus in serviceStatusList)
				{
					if (serviceStatus.ProcessInfo != null)
						serviceStatus.ProcessInfo.EndMeasure();
				}

				foreach (var process in processList)
					process.Close();
			}

			return serviceStatusList.ToArray();
		}

		static string EscapeWql(string value)
		{
			if (value == null)
				return null;

			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		static Int32 GetProcessIdFromServiceName(string serviceName)
		{
			string queryString = string.Format("SELECT ProcessId FROM Win32_Service WHERE Name='{0}'", EscapeWql(serviceName));

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", queryString))
			{
				Int32 processId = 0;
				foreach (ManagementObject queryObj in searcher.Get())
				{
					using (queryObj)
					{
						processId = (Int32)(UInt32)queryObj["ProcessId"];
						break;
					}
				}

				return processId;
			}
		}

		static Process GetProcessFromServiceName(string serviceName)
		{
			string queryString = string.Format("SELECT ProcessId FROM Win32_Service WHERE Name='{0}'", EscapeWql(serviceName));

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", queryString))
			{
				Process process = null;
				foreach (ManagementObject queryObj in searcher.Get())
				{
					using (queryObj)
					{
						UInt32 processId = (UInt32)queryObj["ProcessId"];
						if (processId != 0)
							process = Process.GetProcessById((int)processId);
					}
				}

				return process;
			}

		}
	}
}
