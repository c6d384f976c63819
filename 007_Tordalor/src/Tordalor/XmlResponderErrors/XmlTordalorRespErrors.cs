/*
 * Holds the numeric error codes returned for failed requests, grouped by the operation they belong
 * to. The groups cover log targets, configuration, license, bind address, shutdown and
 * termination, PIN checks, contacts, presence and log forwarding. Codes run from 401 to 445 with
 * 440 unassigned, then 500, 646 to 656, 660, 661 and 670 to 673.
 */
namespace Tordalor.XmlResponderErrors
{
    /// <summary>
    /// The codes are plain static fields rather than constants, so callers read their current
    /// values at run time.
    /// </summary>
    public static class XmlTordalorRespErrors
    {
        // UDP Error Diagnosids
        public static int IvalidHostAddUdpLogTarget = 401;
        /// <summary>
        /// UDP (401 to 403) and Log4j (404 to 406) targets use the same three-step order: host,
        /// then port, then adding the target.
        /// </summary>
        public static int InvalidPortAddUdpLogTarget = 402;
        public static int AddingTargetAddUdpLogTarget = 403;

        // Log4J Error Diagnosids
        public static int IvalidHostAddLog4jTarget = 404;
        public static int InvalidPortAddLog4jTarget = 405;
        public static int AddingTargetAddLog4jTarget = 406;

        // Remove Error Diagnosids
        public static int InvalidPortRemoveTarget = 407;
        public static int FailOnRemoveTargetRemoveLogTarget = 408;

        // Application details Error Diagnosids
        public static int FailOnGetApplicaionDetailsGetAppDetails = 409;

        // Config params Error Diagnosids
        public static int FailOnGetConfigurationGetAllConfigData = 410;

        // Set config params Error Diagnosids
        public static int MissingNumberSetConfigData = 411;
        /// <summary>
        /// Codes 411 to 416 cover set-config validation. They run from missing input through
        /// section and property checks to the final write failure.
        /// </summary>
        public static int MissingSectionSetConfigData = 412;
        public static int TooManySectionsSetConfigData = 413;
        public static int InvalidSectionSetConfigData = 414;
        public static int InvalidPropertySetConfigData = 415;
        public static int FailOnSetConfigData = 416;

        // License Error Diagnosids
        public static int FailOnGetLicenseInfoGetLicenseSessionInfo = 417;

        // Ip address Error Diagnosids
        public static int FailOnGetIPAddressesGetServerIp4List = 418;
        public static int MissingParamBindAddrSetBindAddress = 419;
        public static int FailOnGetIPAddressesSetBindAddress = 420;
        public static int IllegalBindAddressesSetBindAddress = 421;
        public static int FailOnFindNodeSetBindAddress = 422;
        public static int FailOnSetBindAddressSetBindAddress = 423;
        public static int FailOnSavingConfigurationSetBindAddress = 424;

        // Graceful Shutdown  Error Diagnosids
        public static int InvalidParamStopWaitSecsSetStopParams = 425;
        public static int InvalidParamBlockIncomingCallsSetStopParams = 426;

        // Terminate  Error Diagnosids
        public static int MissingParamIDTerminateCall = 427;
        public static int InvalidParamIDTerminateCall = 428;
        public static int FailOnTerminatingByHTTPTerminateCall = 429;
        public static int CallNotFoundTerminateCall = 430;
        /// <summary>
        /// Codes 431 and 432 cover terminating a user rather than a call, and 433 and 434 cover
        /// graceful shutdown requests.
        /// </summary>
        public static int MissingParamUserTerminateTordalorUser = 431;
        public static int UserNotFoundTerminateTordalorUser = 432;
        public static int InvalidArgumentStopWaitSecsGracefulShutdown = 433;
        public static int FailOnAlreadyInProgressGracefulShutdown = 434;

        // Status Diagnostic Dialog Error
        public static int InvalidLicenseGetTordalorLicenseInfo = 435;

        // Wrong parameters
        public static int WrongXmppUsersKeys = 436;

        // Presence
        public static int InvalidPresenceObject = 437;

        // Pin
        public static int MissingParamUserVerifyPin = 438;
        public static int UserNotFoundVerifyPin = 439;
        /// <summary>
        /// The PIN codes skip 440 and continue at 441.
        /// </summary>
        public static int FailBeginVerifyPinLyncQuery = 441;
        public static int FailEndVerifyPinLyncQuery = 442;
        public static int ApplicationEndpointNotInitJet = 443;
        public static int FailTimeoutVerifyPinLyncQuery = 444;
        public static int RejectVerifyPinOverMaxNumber = 445;
        /// <summary>
        /// 500 stands apart from the 4xx run used by the codes above it.
        /// </summary>
        public static int IncorrectPin = 500;

        // GetContactList
        public static int MissingParamsGetContactList = 646;
        /// <summary>
        /// Codes resume at 646 for contact list requests.
        /// </summary>
        public static int FailGetContactList = 647;
        public static int UserNotFoundGetContactList = 648;

        // Presence
        public static int MissingParamsGetPresenceHandler = 649;
        public static int InvalidTargetGetPresenceHandler = 650;
        public static int FailGetPresenceHandle = 651;

        // Lock & Unlock
        public static int MissingParamUserSetLock = 652;

        // GetContactInfoHandle
        public static int MissingParamsGetContactInfo = 653;
        public static int FailGetContactInfo = 654;

        // Get License Params
        public static int FailOnGetLicenseInfoGetLicenseSessionInfoWithRemainTime = 655;
        public static int InvalidTestLicenseParametr = 656;

        // Establish / not Establish
        public static int ErrorEstablishingUser = 660;

        // Errors relating to MissingParamLinePoolPersonal
        public static int ErrorMissingUser = 661;

        // Errors relating to forwarding logs
        public static int MutualExclusiveParams = 670;
        /// <summary>
        /// Codes 670 to 673 belong to log forwarding requests.
        /// </summary>
        public static int MissingParams = 671;
        public static int InvalidParamsCombination = 672;
        public static int PortNotInt = 673;
    }
}
