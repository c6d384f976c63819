using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Management;
using NLog;


namespace TordalorHttpCfg
{
	[Serializable]
	public class ServiceStatus
	{
		[XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
		public string Name;

		[XmlAttribute("status", Form = XmlSchemaForm.Unqualified)]
		public string Status;

		[XmlAttribute("errorStatus", Form = XmlSchemaForm.Unqualified)]
		public string ErrorStatus;

		[XmlElement("ProcessInfo", Form = XmlSchemaForm.Unqualified)]
		public ProcessInfo ProcessInfo;
	}

	[Serializable]
	public class ProcessInfo
	{
		static Logger logger = LogManager.GetCurrentClassLogger();

		Process _process;

		long _startTicks;
		long _startTotalCpuTime;
		long _startUserCpuTime;

		[XmlAttribute("startTime", Form = XmlSchemaForm.Unqualified)]
		public string StartTime;

		[XmlAttribute("handleCount", Form = XmlSchemaForm.Unqualified)]
		public int HandleCount;

		[XmlAttribute("threadCount", Form = XmlSchemaForm.Unqualified)]
		public int ThreadCount;

		[XmlAttribute("workingSet", Form = XmlSchemaForm.Unqualified)]
		public Int64 WorkingSet64;

		[XmlAttribute("privateMemorySize", Form = XmlSchemaForm.Unqualified)]
		public Int64 PrivateMemorySize64;

		[XmlAttribute("totalCpuUsagePercent", Form = XmlSchemaForm.Unqualified)]
		public int TotalCpuUsagePercent;

		[XmlAttribute("userCpuUsagePercent", Form = XmlSchemaForm.Unqualified)]
		public int UserCpuUsagePercent;

		public void StartMeasure(Process process)
		{
			_process = process;

			_process.Refresh();

			_startTicks = DateTime.UtcNow.Ticks;
			_startTotalCpuTime = process.TotalProcessorTime.Ticks;
			_startUserCpuTime = process.UserProcessorTime.Ticks;
		}

		public void EndMeasure()
		{
			_process.Refresh();

			Int64 elapsedTicks = DateTime.UtcNow.Ticks - _startTicks;
			Int64 totalCpuTime = _process.TotalProcessorTime.Ticks - _startTotalCpuTime;
			Int64 userCpuTime = _process.UserProcessorTime.Ticks - _startUserCpuTime;

			if (Environment.ProcessorCount != 0)
			{
				totalCpuTime /= Environment.ProcessorCount;
				userCpuTime /= Environment.ProcessorCount;
			}

			TotalCpuUsagePercent = (int)(100L * totalCpuTime / elapsedTicks);
			UserCpuUsagePercent = (int)(100L * userCpuTime / elapsedTicks);

			SetCounters();
		}

		void SetCounters()
		{
			if (_process != null)
			{
				try
				{
					StartTime = _process.StartTime.ToUniversalTime().ToString("u");
					HandleCount = _process.HandleCount;
					ThreadCount = _process.Threads.Count;
					WorkingSet64 = _process.WorkingSet64;
					PrivateMemorySize64 = _process.PrivateMemorySize64;
				}
				catch (Exception ex)
				{
					logger.WarnException("Error reading process counters", ex);
				}
			}

		}
	}
}
