using NLog;
using System;
using Tordalor;

namespace Tordalor.Recovery
{
	/// <summary>
	/// Immutable copy of one DNS SRV record.
	/// </summary>
	public class RecoveryDbDnsSrvEntry
	{
		public string Name { get; private set; }
		public UInt16 Priority { get; private set; }
		public UInt16 Weight { get; private set; }
		public UInt16 Port { get; private set; }
		public string Target { get; private set; }

		public RecoveryDbDnsSrvEntry(string name, UInt16 priority, UInt16 weight, UInt16 port, string target)
		{
			Name = name;
			Priority = priority;
			Weight = weight;
			Port = port;
			Target = target;
		}

		public override string ToString()
		{
			// Space-separated in SRV record order, for example "name 0 100 5061 host".
			return Name + " " + Priority + " " + Weight + " " + Port + " " + Target;
		}
	}

	/// <summary>
	/// Immutable record of which registrar holds a user's registration. It is written on every
	/// registrar or primary-flag change.
	/// </summary>
	public class RecoveryDbRegistrarEntry
	{
		public string User { get; private set; }
		public string Host { get; private set; }
		public int Port { get; private set; }
		public bool IsPrimary { get; private set; }
		public DateTime RegTime { get; private set; }

		public RecoveryDbRegistrarEntry(string user, string host, int port, bool isPrimary, DateTime regTime)
		{
			User = user;
			Host = host;
			Port = port;
			IsPrimary = isPrimary;
			RegTime = regTime;
		}

		public override string ToString()
		{
			return User + ", " + Host + ":" + Port + ", primary:" + IsPrimary + ", " + RegTime;
		}
	}

}
