/*
 * Shared enumerations for configuration choices, event log failure descriptions, presence timer
 * states, call direction and call method. Every member has an explicit number, so a value stored
 * or logged as a number keeps its meaning only while those numbers stay as written.
 */
namespace Tordalor
{
    /// <summary>
    /// Three-way setting whose default zero value is auto, so an unset field reads as auto.
    /// </summary>
    public enum AutoYesNo
    {
        auto = 0,
        yes = 1,
        no = 2
    }

    /// <summary>
    /// Numbered from 1 with no member for 0, so a default-initialized value is not a named member;
    /// 26 and 36 are skipped, so a member's number cannot be derived from its position.
    /// </summary>
    public enum EventLogFailureDesc
    {
        DnsLocalhostError = 1,
        CollabPlatformFailure = 2,
        ApplicationEndpointFailure = 3,
        CertificateFailure = 4,
        SearchRootInitFailure = 5,
        RemotePresenceViewInitFailure = 6,
        SubscribingRemotePresenceFailure = 7,
        RpidNoteToMsPresenceFailure = 8,
        SqlCreateTableFailure = 9,
        SqlDbVerificationFailure = 10,
        ConfigError = 11,
        UnExpectedSchemaVersion = 12,
        DbIntegrityFailure = 13,
        DbUpgradeFailure = 14,
        SqlReadingVersionError = 15,
        SqlUpgradeFailure = 16,
        DeletingDbFileFailure = 17,
        InitRecoveryDbFailure = 18,
        SqlOpenConnectionFailure = 19,
        InitUserEndpointFailure = 20,
        AddTargetUriFailure = 21,
        ParsingFailure = 22,
        InitServerPaltformSettingsFailure = 23,
        LoadingInfoFailure = 24,
        UnhandledException = 25,
        LockTimeOutException = 27,
        LicenseException = 28,
        CompilationFailure = 29,
        StartUnsubscribingToPresentitiesFailure = 30,
        InitRegexFailure = 31,
        PageModeMessagingFailure = 32,
        InvalidOperationException = 33,
        UriFormatException = 34,
        AdminUserFailure = 35,
        TlsNegotiationFailure = 37,
        UcmaFileVersionFailure = 38,
        ProvisionedSettingsFailure = 39,
        NotFoundInitiUserEndpointInDict = 40,
        NotFoundCachedPresenceEntry = 41,
        DirectMediaEntryNotFoundInDict = 42,
        NullHandler = 43,
        AssemblyNotFound = 44,
        NotFoundTordalorUserEndpointFromEndpoint = 45,
        RecoverEndpointExpectNullAppContext = 46,
        RemoveTordalorUserEndpointFromDictFailure = 47,
        LoadingTemplateFileFailure = 48,
        LicenseExpired = 49,
        InstanceAlreadyRunning = 50,
        DBVerCheckFailure = 51,
        FSAuthenticationFailed = 52,
        FSCommandFailed = 53,
        NoMatchingInAvCallForOutAvCall = 54,
        ConstructingSIPUriFailure = 55,
        ListenToEventsFailure = 56,
        FSEventPayloadLength = 57,
        MultipleServicesError = 58,
        GetEndpointIDFailure = 59,
        NoMatchingFSAndOCSCall = 60,
        UnknownConfSession = 61,
        UnknownConversationState = 62,
        DirectMediaFsCallHandlerNotSet = 63,
        MWIFailure = 64,
        GetMsgWaitingFailure = 65,
        GetVoiceMailCount = 66,
        AdminApiAuthenticationDetailsError = 67,
        MediaRelayUnexpectedFlow = 68,
        UnexpectedToneController = 69,
        TimeoutPlatformShutdownFailure = 70,
        PresenceFailure = 71,
        DnsServerEntriesFailure = 72,
        CouldNotFindTORDALORCall = 73,
        NotFoundAVCall = 74,
        InvalidNullValue = 75,
        InconsistentSizeOfArrays = 76,
        UnexpectedFSProcessId = 77,
        FSCpuExceededThreshold = 78,
        FSServiceStatusStuck = 79,
        FSProcessFailure = 80,
        FSBytesExceededThreshold = 81,
        FSHandlesExceededThreshold = 82,
        FSThreadExceededThreshold = 83,
        CPULoadExceededThreshold = 84,
        FSErrorsReachedThreshold = 85,
        FSExitError = 86,
        WeakReferenceList = 87,
        SelfWDBytesExceedThreshold = 88,
        SelfWDHandlesExceededThreshold = 89,
        RemoveFromDicFailure = 90,
        UcmaUnhandledException = 91,
        TordalorServiceStop = 92,
        HttpListenerFailure = 93,
        FreeLicenseThersHold1Error = 94,
        FreeLicenseThersHold2Fatal = 95
    }

    /// <summary>
    /// Zero is None, so a default-initialized timer state reads as None rather than Init.
    /// </summary>
    public enum PresenceTimerStates
    {
        None = 0,
        Init = 1,
        Available = 2,
        Inactive = 3,
        Away = 4,
        Terminated = 5
    }

    /// <summary>
    /// Only two directions; the default zero is FromOcs, so an unset direction reads as FromOcs.
    /// </summary>
    public enum TordalorCallDirection
    {
        FromOcs = 0,
        ToOcs = 1
    }

    /// <summary>
    /// The default zero is B2B, so an unset call method reads as B2B rather than MediaRelay.
    /// </summary>
    public enum TordalorCallMethod
    {
        B2B = 0,
        MediaRelay = 1
    }
}
