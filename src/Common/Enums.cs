namespace BrilaLix.hyperDroid.Common
{
    // Exit codes of the Installer; apart from the literal codes it returns (1, -6 to -11, -17, -18, -30, -33).
    public enum ErrorCodes
    {
        NoAdminAccess = -50,
        PartialUpgradeCancelled = -51,
        CannotRecoverState_Partial_Upgrade = -52,
        UnhandledException = -53,
        UnhandledThreadException = -54
    }

    public enum InstallType
    {
        TI_INSTALL
    }

    public enum InstallStatus
    {
        STARTED,
        COMPLETED,
        FAILED
    }
}
