using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Collections.Specialized;

using System.Linq;
using System.Reflection;

using HttpUtils;
using NLog;
using Tordalor.XmlResponderErrors;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;



namespace TordalorHttpCfg
{
	class TordalorHttpHandler
	{
		static Logger log = LogManager.GetCurrentClassLogger();

		string              _listenUrl;
		XmlResponder        _xmlResponder;

		public TordalorHttpHandler()
		{
		}

		public void Start()
		{
			string user = ConfigurationManager.AppSettings["User"];
			string password = ConfigurationManager.AppSettings["Password"];

			if (String.IsNullOrEmpty(user) && !String.IsNullOrEmpty(password) ||
				!String.IsNullOrEmpty(user) && String.IsNullOrEmpty(password))
			{
				log.Fatal("Only one of 'User' and 'Password' specified");
				throw new ConfigurationErrorsException("Only one of 'User' and 'Password' specified");
			}

			_listenUrl = ConfigurationManager.AppSettings["ListenUrl"];
			if (String.IsNullOrEmpty(_listenUrl))
				_listenUrl = "http://127.0.0.1:5556/spscfg/";

			_xmlResponder = new XmlResponder(_listenUrl, user, password, "method");

			_xmlResponder.AddHandler("ping", PingHandler);
			_xmlResponder.AddHandler("adSearch", AdSearchHandler);

			_xmlResponder.AddHandler("startService", StartServiceHandler);
			_xmlResponder.AddHandler("stopService", StopServiceHandler);
			_xmlResponder.AddHandler("serviceStatus", ServiceStatusHandler);

			_xmlResponder.AddHandler("runFile", RunFileHandler);
			_xmlResponder.AddHandler("stopProcess", StopProcessHandler);

			_xmlResponder.AddHandler("getAppDetails", GetAppDetails);

			_xmlResponder.AddHandler("getTordalorSwitchPaths", GetTordalorSwitchPaths);

			_xmlResponder.AddHandler("getHaspLicenseInfo", GetHaspLicenseInfo);

			_xmlResponder.AddHandler("getTordalorVersionInfo", GetTordalorVersionInfo);

			((HttpHandler)_xmlResponder).Start();
		}

		public void Stop()
		{
			((HttpHandler)_xmlResponder).Stop();
		}

		void SendErrorWithoutBody(HttpListenerContext context, HttpStatusCode code, string text)
		{
			using (var response = context.Response)
			{
				response.ContentLength64 = 0;
				response.StatusCode = (int)code;

				response.Close();
			}
		}

		void PingHandler(HttpListenerContext context, NameValueCollection queryParams)
		{
			Ping ping = new Ping();
			ping.Result = "I'm alive";

			TordalorCfgResponse resp = new TordalorCfgResponse();
			resp.Status = ResponseStatus.OK;
			resp.Ping = ping;

			XmlResponder.SendResponse(context, resp);
		}

		void AdSearchHandler(HttpListenerContext context, NameValueCollection queryParams)
		{
			ActiveDirectoryEntries adEntries = new ActiveDirectoryEntries();

			try
			{
				adEntries.Search(queryParams);
			}
			catch (Exception ex)
			{
				log.WarnException("AdSearchHandler exception", ex);

				XmlResponder.SendErrResponse(context, 2, ex.Message);
				return;
			}

			TordalorCfgResponse resp = new TordalorCfgResponse();
			resp.Status = ResponseStatus.OK;
			resp.AdResults = adEntries;

			XmlResponder.SendResponse(context, resp);
		}

		void StartServiceHandler(HttpListenerContext context, NameValueCollection queryParams)
		{
			StartStopServiceHandler(context, queryParams, true);
		}

		void StopServiceHandler(HttpListenerContext context, NameValueCollection queryParams)
		{
			StartStopServiceHandler(context, queryParams, false);
		}

		void StartStopServiceHandler(HttpListenerContext context, NameValueCollection queryParams, bool start)
		{
			string service = HttpHandler.GetSingleVal(queryParams, "service");
			if (String.IsNullOrEmpty(service))
			{
				XmlResponder.SendErrResponse(context, 1, "Missing mandatory 'service' argument");
				return;
			}

			try
			{
				TordalorServiceAdmin.StartStopService(service, start);
			}
			catch (Exception ex)
			{
				log.WarnException("Start/StopServiceHandler exception", ex);
				XmlResponder.SendErrResponse(context, 2, ex.Message);
				return;
			}

			XmlResponder.SendEmptySuccessResponse(context);
		}

		void ServiceStatusHandler(HttpListenerContext context, NameValueCollection queryParams)
		{
			string[] serviceNames = queryParams.GetValues("service");
			bool detailed = HttpHandler.GetSingleValOrDefault(queryParams, "detailed", "0") == "1";
			if (serviceNames == null)
			{
				XmlResponder.SendErrResponse(context, 1, "Missing mandatory 'service' argument");
				return;
			}

			ServiceStatus[] status;
			try
			{
				status = TordalorServiceAdmin.GetServicesStatus(serviceNames, detailed);
			}
			catch (Exception ex)
			{
				log.WarnException("ServiceStatusHandler exception", ex);
				XmlResponder.SendErrResponse(context, 2, ex.Message);
				return;
			}

			TordalorCfgResponse resp = new TordalorCfgResponse();
			resp.Status = ResponseStatus.OK;
			resp.serviceStatusList = status;

			XmlResponder.SendResponse(context, resp);
		}

		void RunFileHandler(HttpListenerContext context, NameValueCollection queryParams)
		{
			string name = HttpHandler.GetSingleVal(queryParams, "name");
			if (String.IsNullOrEmpty(name))
			{
				XmlResponder.SendErrResponse(context, 1, "Missing mandatory 'name' argument");
				return;
			}

			string args = HttpHandler.GetSingleVal(queryParams, "args");

			string maxWaitSecsStr = HttpHandler.GetSingleVal(queryParams, "maxWaitSecs");
			if (String.IsNullOrEmpty(maxWaitSecsStr))
			{
				XmlResponder.SendErrResponse(context, 1, "Missing mandatory 'maxWaitSecs' argument");
				return;
			}

			int maxWaitSecs = 0;
			if (!String.IsNullOrEmpty(maxWaitSecsStr) && !Int32.TryParse(maxWaitSecsStr, out maxWaitSecs))
			{
				XmlResponder.SendErrResponse(context, 1, "Invalid argument 'maxWaitSecsStr'");
				return;
			}

			try
			{
				RunFile runFile = new RunFile();
				RunResult runResult = runFile.Start(name, args, maxWaitSecs);

				TordalorCfgResponse resp = new TordalorCfgResponse();
				resp.Status = ResponseStatus.OK;
				resp.RunResult = runResult;

				XmlResponder.SendResponse(context, resp);
			}
			catch (Exception ex)
			{
				log.WarnException("RunFileHandler exception", ex);
				XmlResponder.SendErrResponse(context, 2, ex.Message);
			}
		}

		void StopProcessHandler(HttpListenerContext context, NameValueCollection queryParams)
		{
			string id_ = HttpHandler.GetSingleVal(queryParams, "id");
			if (String.IsNullOrEmpty(id_))
			{
				XmlResponder.SendErrResponse(context, 1, "Missing mandatory 'id' argument");
				return;
			}

			Int32 id;
			if (!Int32.TryParse(id_, out id))
			{
				XmlResponder.SendErrResponse(context, 1, "Invalid 'id'");
				return;
			}

			string key = HttpHandler.GetSingleVal(queryParams, "key");
			if (String.IsNullOrEmpty(key))
			{
				XmlResponder.SendErrResponse(context, 1, "Missing mandatory 'key' argument");
				return;
			}

			try
			{
				RunResult runResult = RunFile.Stop(id, key);

				TordalorCfgResponse resp = new TordalorCfgResponse();
				resp.Status = ResponseStatus.OK;
				resp.RunResult = runResult;

				XmlResponder.SendResponse(context, resp);
			}
			catch (Exception ex)
			{
				log.WarnException("StopProcessHandler exception", ex);
				XmlResponder.SendErrResponse(context, 2, ex.Message);
			}
		}

		void GetAppDetails(HttpListenerContext context, NameValueCollection queryParams)
		{
			var detailsContainer = new TordalorCfgResponse();
			detailsContainer.Status = ResponseStatus.OK;

			AppDetails appDetails = new AppDetails();
			detailsContainer.AppDetails = appDetails;

			try
			{
				AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(
					Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute));
				AssemblyDescriptionAttribute descriptionAttribute = (AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(
					Assembly.GetExecutingAssembly(), typeof(AssemblyDescriptionAttribute));
				string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

				appDetails.Name = productAttribute.Product;
				appDetails.Description = descriptionAttribute.Description;
				appDetails.Version = version;
				appDetails.TordalorSystemType = TordalorSystemType.tordalorLync;
			}
			catch (Exception ex)
			{
				XmlResponder.SendErrResponse(context, 2, ex.Message);
				return;
			}

			XmlResponder.SendResponse(context, detailsContainer);
		}

		void GetTordalorSwitchPaths(HttpListenerContext context, NameValueCollection queryParams)
		{
			var response = new TordalorCfgResponse();
			response.Status = ResponseStatus.OK;

			FsPaths fsPaths = new FsPaths();
			response.FsPaths = fsPaths;

			try
			{
				fsPaths.RootDir = FsAdmin.GetInstallDir();
				if (fsPaths.RootDir == null)
				{
					XmlResponder.SendErrResponse(context, 2, "Cannot find TORDALOR Switch");
					return;
				}
				if (!Directory.Exists(fsPaths.RootDir))
				{
					XmlResponder.SendErrResponse(context, 2, String.Format("TORDALOR Switch root directory '{0}' doesn't exist", fsPaths.RootDir));
					return;
				}

				fsPaths.UsersDir = FsAdmin.GetUsersDirectoryPath();
				if (fsPaths.UsersDir == null)
				{
					XmlResponder.SendErrResponse(context, 2, "Cannot find TORDALOR Switch users directory");
					return;
				}
				if (!Directory.Exists(fsPaths.UsersDir))
				{
					XmlResponder.SendErrResponse(context, 2, String.Format("TORDALOR Switch users directory '{0}' doesn't exist", fsPaths.UsersDir));
					return;
				}
			}
			catch (Exception ex)
			{
				XmlResponder.SendErrResponse(context, 2, ex.Message);
				return;
			}

			XmlResponder.SendResponse(context, response);
		}

		void GetTordalorVersionInfo(HttpListenerContext context, NameValueCollection queryParams)
		{
			var response = new TordalorCfgResponse();
			response.Status = ResponseStatus.OK;

			SystemVersionInfo systemVersionInfo = new SystemVersionInfo();
			response.SystemVersionInfo = systemVersionInfo;

			List<ComponentVersionInfo> componentInfoVersionList = new List<ComponentVersionInfo>();

			const string baseKey32 = @"SOFTWARE\Dorbevio\TORDALOR";
			const string baseKey64 = @"SOFTWARE\Wow6432Node\Dorbevio\TORDALOR";

			try
			{
				string baseKey = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + baseKey32 + @"\TORDALOR Core", "Version", null) != null
					? baseKey32 : baseKey64;

				using (RegistryKey regkey = Registry.LocalMachine)
				using (var dorbevioKey = regkey.OpenSubKey(baseKey))
				{
					if (dorbevioKey == null)
					{
						XmlResponder.SendErrResponse(context, 3, String.Format("Key '{0}' not found", baseKey));
						return;
					}

					foreach (string subkeyName in dorbevioKey.GetSubKeyNames())
					{
						using (var subkey = dorbevioKey.OpenSubKey(subkeyName))
						{
							if (subkey == null)
								continue;

							string versionNo = (string)subkey.GetValue("Version");
							if (versionNo != null)
							{
								ComponentVersionInfo componentInfo = new ComponentVersionInfo();
								componentInfo.Name = subkeyName;
								componentInfo.Version = versionNo;
								componentInfoVersionList.Add(componentInfo);
							}
							else
							{
								log.Warn("No 'Version' value found for sub key '{0}'", subkeyName);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				XmlResponder.SendErrResponse(context, 2, ex.Message);
				return;
			}

			systemVersionInfo.compVersionList = componentInfoVersionList.ToArray();

			XmlResponder.SendResponse(context, response);
		}

		static void GetHaspLicenseInfo(HttpListenerContext context, NameValueCollection queryParams)
		{
			var response = new TordalorCfgResponse();
			response.Status = ResponseStatus.OK;

			HaspLicenseInfo licenseInfo = new HaspLicenseInfo();
			response.HaspLicenseInfo = licenseInfo;

			try
			{
				licenseInfo.RawXml = TordalorLicense.License.GetHaspLicenseInfo();
			}
			catch (Exception ex)
			{
				XmlResponder.SendErrResponseFormatEx(context, XmlTordalorRespErrors.InvalidLicenseGetTordalorLicenseInfo, ex, "Error getting license info");
				return;
			}

			XmlResponder.SendResponse(context, response);
		}
	}
}
