/*
 * Defines the driver load states and the setup actions the installer tells apart, as plain
 * enumerations with no behavior of their own.
 */
namespace SarSetup
{
    internal enum DriverState
    {
        Loaded,
        NotLoaded,
        NotRegistered,
        Unknown
    }

    internal enum SetupAction
    {
        InstallSar,
        InstallSarAsio,
        InstallSarHost,
        UninstallSarHost,
        RestoreSarAsio,
        UninstallSar,
        RemoveSarLeftovers,
        RemoveDriverCertificate
    }
}
