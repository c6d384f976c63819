/*
 * Works out at startup how many users the program may serve and keeps the license data for the
 * rest of the run. A single process-wide instance is built under a lock. Its constructor creates
 * and logs in to the license object, then encrypts the license XML and saves it next to the
 * assembly. If that cannot be done, it first checks a stored expiry date and then loads the
 * previously saved encrypted license file. The maxUsers parameter from the parsed license becomes
 * MaxUsers, which OkToAddUser compares with the current endpoint count. The expiry date is kept in
 * a second encrypted file and cached in a static field.
 */
using System;
using Tordalor.Utils;
using System.IO;
using NLog;
using System.Globalization;
using System.Reflection;
using TordalorLicense;

namespace Tordalor.LicenseMgr
{
    /// <summary>
    /// TORDALOR license checking
    /// 
    /// When program is started, checks for TORDALOR license. If no license found, maximum users
    /// is set to 2.
    /// 
    /// </summary>
    public sealed class TordalorLicenseMgr
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The field is volatile so that a thread skipping the lock in the double-checked getters
        /// sees a fully built instance.
        /// </summary>
        static volatile TordalorLicenseMgr _instance = null;
        static object _syncRoot = new Object();

        TordalorLicense.License _license;

        public string LicenseXml { get => _licenseXml; }
        public string LastLicenseError { get => _lastLicenseError; }

        string _licenseXml;
        string _lastLicenseError;

        string LicFileFullName
        {
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tmp1.xml"); }
        }

        string ExpireDateFileFullName
        {
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tmp2.dat"); }
        }

        TordalorLicenseInfo _tordalorLicenseInfo;
        public TordalorLicenseInfo TordalorLicenseInfo { get => _tordalorLicenseInfo; }

        const string _maxUsersStr = "maxUsers";
        int _maxUsers;
        public int MaxUsers { get => _maxUsers; }

        bool _realLicenseUsed;
        public bool RealLicenseUsed { get => _realLicenseUsed; }

        private static string _p = "<encryption-passphrase>";

        // static for performance reason.
        private static string _regLicenseAutonomicExpireDateData = null;
        public string RegLicenseAutonomicExpireDateData { get => _regLicenseAutonomicExpireDateData; }

        public string RemainRunTimeStr { get; set; }

        public string GetLicenseAutonomicExpireDate()
        {
            // The file is read only while the cache is null. A missing file leaves the cache null,
            // so the next call checks the file again. Read or decrypt errors are logged and
            // rethrown.
            if (_regLicenseAutonomicExpireDateData == null)
            {
                try
                {
                    if (File.Exists(ExpireDateFileFullName))
                    {
                        _regLicenseAutonomicExpireDateData = EncDec.Decrypt(File.ReadAllText(ExpireDateFileFullName), _p);
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("Error reading file", ex);
                    throw;
                }
            }

            return _regLicenseAutonomicExpireDateData;
        }

        public void SetLicenseAutonomicExpireDate(string newValue)
        {
            // The cache is updated before the encrypted write. If writing the file fails, this
            // process still uses the new value while the file keeps the old one.
            _regLicenseAutonomicExpireDateData = newValue;

            try
            {
                string cipher = EncDec.Encrypt(_regLicenseAutonomicExpireDateData, _p);
                File.WriteAllText(ExpireDateFileFullName, cipher);
            }
            catch (Exception ex)
            {
                log.WarnException("Error saving into file", ex);
                throw;
            }
        }

        public string GetLicenseSessionKeyInfo()
        {
            if (_license == null)
            {
                return "No license";
            }
            else
            {
                return _license.GetLicenseSessionKeyInfo();
            }
        }

        public string GetLicenseSessionSessionInfo()
        {
            if (_license == null)
            {
                return "No license";
            }
            else
            {
                return _license.GetLicenseSessionSessionInfo();
            }
        }

        public string GetLicenseSessionUpdateInfo()
        {
            if (_license == null)
            {
                return "No license";
            }
            else
            {
                return _license.GetLicenseSessionUpdateInfo();
            }
        }

        public bool OkToAddUser(string userSipUri)
        {
            // A new user is accepted while there is room. A user already in the dictionary is
            // always accepted, even at the limit. For example, with MaxUsers 5 and 5 endpoints, a
            // new URI gets false and a registered URI gets true.
            if (TordalorUserEndpointDict.Instance.Count < _maxUsers)
            {
                return true;
            }
            else if (TordalorUserEndpointDict.Instance.ContainsKey(userSipUri))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static TordalorLicenseMgr Instance
        {
            get
            {
                // The first access through this property builds the instance with doThrow false,
                // so a failed license login falls back to the saved file instead of being
                // rethrown.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                            _instance = new TordalorLicenseMgr(false);
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// So that program can exit gracefully
        /// </summary>
        public static TordalorLicenseMgr GetInstance()
        {
            // This is the same lazy creation as Instance but with doThrow true. Whichever accessor
            // runs first decides how a login failure during construction is handled.
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                        _instance = new TordalorLicenseMgr(true);
                }
            }
            return _instance;
        }

        public void Terminate()
        {
            try
            {
                // With no license object there is nothing to log out of. Any logout error is
                // reported as fatal but not rethrown, so shutdown can go on.
                if (_license != null)
                {
                    _license.Logout();
                }
            }
            catch (Exception ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseException,
                    "Error terminating license : '{0}'", ex);
            }
        }

        public void CleanTordalorLicenseMgr()
        {
            if (_license != null)
            {
                _license.CleanLicense();
            }

            if (_instance != null)
            {
                // Clearing the static makes the next Instance or GetInstance call construct and
                // log in again.
                _instance = null;
            }
        }

        
        public void CheckExpiration()
        {
            if (_license != null)
            {
                // Only ReLogin is called here. What it does about expiry is up to the license
                // library.
                _license.ReLogin();
            }
        }

        public void LoginToLicense()
        {
            _license.Login();
        }


        public DateTime GetExpireTime()
        {
            // When no expiry date is stored, the current time is returned and no expiry check is
            // made.
            DateTime retVal = DateTime.Now;
            try
            {
                string sLicenseAutonomicExpireDate = GetLicenseAutonomicExpireDate();
                if (sLicenseAutonomicExpireDate != null)
                {
                    // The stored text must match this exact invariant-culture pattern, with a
                    // literal T between date and time. Anything else makes ParseExact throw.
                    retVal = DateTime.ParseExact(
                            sLicenseAutonomicExpireDate, "yyyy'-'MM'-'dd'T'HH':'mm':'ss",
                            CultureInfo.InvariantCulture);
                    log.Debug("licenseAutonomicExpireDate is '{0}'", retVal);

                    // The date counts as expired as soon as the current local time reaches it.
                    if ((DateTime.Now >= retVal) || (retVal <= DateTime.MinValue))
                    {
                        string msg = "License expired. Terminating";
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseExpired, msg);
                        throw new TordalorLicenseException(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = "Can not read / decode LicenseAutonomicExpireDate.";
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseExpired, msg, ex);
                throw new TordalorLicenseException(msg);
            }

            return retVal;
        }

        /// <summary>
        /// Any failure along the way is rethrown or turned into TordalorLicenseException, so a
        /// constructed instance always has a parsed license and a positive MaxUsers.
        /// </summary>
        private TordalorLicenseMgr(bool doThrow)
        {
            log.Info("Initializing license");
            bool bNoLicense = false;

            try
            {
                _license = new TordalorLicense.License();
            }
            catch (Exception ex)
            {
                bNoLicense = true;
                _lastLicenseError = ex.Message;
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.LicenseException, ex,
                    "Failed to initialize license");
            }

            if (!bNoLicense)
            {
                log.Info("Trying to login to license");
                try
                {
                    // The online path needs both the construction above and this login to succeed.
                    // Either failure switches to the file fallback below.
                    _license.Login();
                    log.Info("License login OK");
                }
                catch (Exception ex)
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.LicenseException,
                        "Failed to login to license");
                    _lastLicenseError = ex.Message;
                    bNoLicense = true;

                    // Only GetInstance passes true here. For it, a login failure propagates
                    // instead of falling back.
                    if (doThrow)
                    {
                        throw;
                    }
                }
            }

            if (bNoLicense)
            {
                // check if the expiration date has passed, if it is, stop
                // it also reads the current date
                GetExpireTime();

                // not logged-in, just load a license file
                try
                {
                    // The fallback runs the expiry check above first. Once that passes, the
                    // license comes from the file saved by the last successful online start, and a
                    // missing or unreadable file ends construction with the exception.
                    string cipher = File.ReadAllText(LicFileFullName);
                    _licenseXml = EncDec.Decrypt(cipher, _p);
                    _tordalorLicenseInfo = new TordalorLicenseInfo(_licenseXml);
                    bNoLicense = false;
                }
                catch (Exception ex)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseException,
                        String.Format("Error reading TORDALOR license from file '{0}'", LicFileFullName), ex);
                    _lastLicenseError = ex.Message;
                    throw;
                }
            }
            else
            {
                try
                {
                    // After a successful login the license XML is saved encrypted, so a later
                    // start that cannot log in can load it from the file.
                    _licenseXml = _license.GetLicenseXml();
                    _tordalorLicenseInfo = new TordalorLicenseInfo(_licenseXml);
                    string cipher = EncDec.Encrypt(_licenseXml, _p);
                    File.WriteAllText(LicFileFullName, cipher);
                }
                catch (Exception ex)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseException,
                        ex, "Error getting TORDALOR license file");
                    _lastLicenseError = ex.Message;
                    throw;
                }
            }

            if (bNoLicense)
            {
                _maxUsers = 2;
                _licenseXml = string.Empty;
                log.Warn("No valid license found. Maximum users limited to {0}!", _maxUsers);
            }
            else
            {
                _maxUsers = GetIntParam(_maxUsersStr);
                // A missing maxUsers parameter makes GetIntParam return -1, which is rejected here
                // together with zero.
                if (_maxUsers <= 0)
                {
                    throw new TordalorLicenseException(String.Format("Error getting '{0}'", _maxUsersStr));
                }
                _realLicenseUsed = true;
            }
        }

        /// <summary>
        /// Read license integer parameter
        /// </summary>
        /// <param name="paramName"></param>
        /// <returns></returns>
        private int GetIntParam(string paramName)
        {
            // -1 is returned when no parameter has the given name.
            int retVal = -1;

            foreach (var lp in _tordalorLicenseInfo.LicenseParams)
            {
                if (lp.Name == paramName)
                {
                    // Only the first parameter with the given name is used. If its value is not an
                    // integer, the method throws rather than returning a default.
                    if (!int.TryParse(lp.Value, out retVal))
                    {
                        throw new TordalorLicenseException(String.Format("Invalid '{0}': '{1}'", paramName, lp.Value));
                    }

                    log.Info("Got license '{0}': {1}", lp.Description, retVal);
                    break;
                }
            }

            return retVal;
        }
    }
}
