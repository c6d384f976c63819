using System;
using System.Xml.Serialization;
using System.Xml.Schema;



namespace Tordalor.XmlResponderErrors
{
	public static class XmlTordalorRespErrors
	{
		public static int IvalidHostAddUdpLogTarget = 401;
		public static int InvalidPortAddUdpLogTarget = 402;
		public static int AddingTargetAddUdpLogTarget = 403;
		public static int IvalidHostAddLog4jTarget = 404;
		public static int InvalidPortAddLog4jTarget = 405;
		public static int AddingTargetAddLog4jTarget = 406;
		public static int InvalidPortRemoveTarget = 407;
		public static int FailOnRemoveTargetRemoveLogTarget = 408;
		public static int FailOnGetApplicaionDetailsGetAppDetails = 409;
		public static int FailOnGetConfigurationGetAllConfigData = 410;
		public static int MissingNumberSetConfigData = 411;
		public static int MissingSectionSetConfigData = 412;
		public static int TooManySectionsSetConfigData = 413;
		public static int InvalidSectionSetConfigData = 414;
		public static int InvalidPropertySetConfigData = 415;
		public static int FailOnSetConfigData = 416;
		public static int FailOnGetLicenseInfoGetLicenseSessionInfo = 417;
		public static int FailOnGetIPAddressesGetServerIp4List = 418;
		public static int MissingParamBindAddrSetBindAddress = 419;
		public static int FailOnGetIPAddressesSetBindAddress = 420;
		public static int IllegalBindAddressesSetBindAddress = 421;
		public static int FailOnFindNodeSetBindAddress = 422;
		public static int FailOnSetBindAddressSetBindAddress = 423;
		public static int FailOnSavingConfigurationSetBindAddress = 424;
		public static int InvalidParamStopWaitSecsSetStopParams = 425;
		public static int InvalidParamBlockIncomingCallsSetStopParams = 426;
		public static int MissingParamIDTerminateCall = 427;
		public static int InvalidParamIDTerminateCall = 428;
		public static int FailOnTerminatingByHTTPTerminateCall = 429;
		public static int CallNotFoundTerminateCall = 430;
		public static int MissingParamUserTerminateTordalorUser = 431;
		public static int UserNotFoundTerminateTordalorUser = 432;
		public static int InvalidArgumentStopWaitSecsGracefulShutdown = 433;
		public static int FailOnAlreadyInProgressGracefulShutdown = 434;
		public static int InvalidLicenseGetTordalorLicenseInfo = 435;
		public static int WrongXmppUsersKeys = 436;
		public static int InvalidPresenceObject = 437;
		public static int MissingParamUserVerifyPin = 438;
		public static int UserNotFoundVerifyPin = 439;
		public static int FailBeginVerifyPinLyncQuery = 441;
		public static int FailEndVerifyPinLyncQuery = 442;
		public static int ApplicationEndpointNotInitJet = 443;
		public static int FailTimeoutVerifyPinLyncQuery = 444;
		public static int RejectVerifyPinOverMaxNumber = 445;
		public static int IncorrectPin = 500;
		public static int MissingParamsGetContactList = 646;
		public static int FailGetContactList = 647;
		public static int UserNotFoundGetContactList = 648;
		public static int MissingParamsGetPresenceHandler = 649;
		public static int InvalidTargetGetPresenceHandler = 650;
		public static int FailGetPresenceHandle = 651;
		public static int MissingParamUserSetLock = 652;
		public static int MissingParamsGetContactInfo = 653;
		public static int FailGetContactInfo = 654;
		public static int FailOnGetLicenseInfoGetLicenseSessionInfoWithRemainTime = 655;
		public static int InvalidTestLicenseParametr = 656;
		public static int ErrorEstablishingUser = 660;
		public static int ErrorMissingUser = 661;
		public static int MutualExclusiveParams = 670;
		public static int MissingParams = 671;
		public static int InvalidParamsCombination = 672;
		public static int PortNotInt = 673;
	}


}


namespace TordalorHttpCfg
{
	public enum TordalorSystemType
	{
		[XmlEnum("unknown")]
		Unknown = 0,
		[XmlEnum("TordalorOcs2007R2")]
		TordalorOcs2007R2 = 1,
		[XmlEnum("TordalorLync")]
		tordalorLync = 2
	}
}
