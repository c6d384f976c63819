/*
 * Exposes the FreeSwitch-side settings as a .NET configuration section. It supplies defaults for
 * the optional attributes and applies range or pattern validators when the section loads. Only
 * host carries extra logic. When its configured value is empty, the first read replaces it with
 * the first IPv4 address from GetServerIp4Array, or failing that the local DNS host name, and
 * caches the result in _host.
 */
using System;
using System.Configuration;
using System.Net;
using NLog;

namespace Tordalor
{
	public class FreeSwitchEndpointConfig : ConfigurationSection {
		private static readonly Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Cache for the resolved host; it stays null until the getter or setter fills it.
		/// </summary>
		private string _host = null;

		private string GetMyFirstIp4Address()
		{
			// An exception in either lookup yields an empty string. Because IsNullOrEmpty treats
			// that as unset, the host getter retries the lookup on its next read.
			try {
				var hostAddresses = HttpApi.HttpApi.GetServerIp4Array ();
				if (hostAddresses.Length > 0) {
					return hostAddresses [0];
				} else {
					log.Warn("NO IP4 addresses configured??");
					// Dns.GetHostEntry with an empty string resolves the local machine, so this
					// returns its host name rather than an address.
					return Dns.GetHostEntry (string.Empty).HostName;
				}
			} catch (Exception) {
				return string.Empty;
			}
		}

		/// <summary>
		/// Repeats the lookup instead of reading the cache. It is true when host was left empty or
		/// was set explicitly to that same address.
		/// </summary>
		public bool IsDefaultHost() {
			return host == GetMyFirstIp4Address ();
		}

		[ConfigurationProperty("host", IsRequired = false, DefaultValue = "")]
		public string host {
			get {
				if (string.IsNullOrEmpty (_host)) {
					var _h = this ["host"] as string;
					// An omitted attribute reads as the empty DefaultValue, so both missing and
					// blank host end up here.
					if (_h=="") {
						_host = GetMyFirstIp4Address ();
					} else {
						_host = _h;
					}
				}
				return _host;
			}
			set {
				// Updating the cache as well keeps the getter from returning an earlier resolved
				// value.
				_host = value;
				this ["host"] = value;
			}
		}

		[ConfigurationProperty("port", IsRequired = false, DefaultValue = "5080")]
		[IntegerValidator(MinValue = 1, MaxValue = 65535)]
		public int port {
			get {
				return (int)this ["port"];
			}
			set {
				this ["port"] = value;
			}
		}

		[ConfigurationProperty("listenPort", IsRequired = false, DefaultValue = "15060")]
		[IntegerValidator(MinValue = 1, MaxValue = 65535)]
		public int listenPort {
			get {
				return (int)this ["listenPort"];
			}
			set {
				this ["listenPort"] = value;
			}
		}

		[ConfigurationProperty("uri", IsRequired = false, DefaultValue = "sip:FreeSwitch@OCS")]
		[RegexStringValidator("^sip:.+@.+$")]
		public string uri {
			get {
				return this ["uri"] as string;
			}
			set {
				this ["uri"] = value;
			}
		}

		[ConfigurationProperty("eventSocketHost", IsRequired = false, DefaultValue = "localhost")]
		public string eventSocketHost {
			get {
				return this ["eventSocketHost"] as string;
			}
			set {
				this ["eventSocketHost"] = value;
			}
		}

		[ConfigurationProperty("eventSocketPort", IsRequired = false, DefaultValue = "8021")]
		[IntegerValidator(MinValue = 1, MaxValue = 65535)]
		public int eventSocketPort {
			get {
				return (int)this ["eventSocketPort"];
			}
			set {
				this ["eventSocketPort"] = value;
			}
		}

		/// <summary>
		/// Has no default, so loading fails with ConfigurationErrorsException when the attribute is
		/// missing.
		/// </summary>
		[ConfigurationProperty("eventSocketPassword", IsRequired = true)]
		public string eventSocketPassword {
			get {
				return this ["eventSocketPassword"] as string;
			}
			set {
				this ["eventSocketPassword"] = value;
			}
		}

		[ConfigurationProperty("rpidToMsAvailability", IsRequired = false, DefaultValue = "")]
		public string rpidToMsAvailability {
			get {
				return this ["rpidToMsAvailability"] as string;
			}
			set {
				this ["rpidToMsAvailability"] = value;
			}
		}
	}

}
