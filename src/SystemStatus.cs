/*
 * Holds the probe results as plain settable properties, which StatusText turns into text. A
 * nullable bool marks a probe that could not decide, and a companion error or detail string
 * explains why. Three computed properties combine fields into summary checks on SAR and SarHost.
 */
using System.Collections.Generic;

namespace SarSetup
{
    internal enum SarAsioKind
    {
        Missing,          // SarAsio_x64.dll is not installed
        Official,
        ModifiedSame,
        ModifiedOther,
        /// <summary>
        /// StatusText reports this kind the same way as Unrecognized, using SarAsioDetail.
        /// </summary>
        ForkEvidence,
        Unrecognized
    }

    internal sealed class SystemStatus
    {
        /// <summary>
        /// The lists start empty rather than null, so callers can read Count and Join without null
        /// checks.
        /// </summary>
        public List<string> SarLeftoverFiles { get; set; } = new List<string>();
        public bool IsElevated { get; set; }

        public bool DriverFileExists { get; set; }
        public bool? DriverIsOfficial { get; set; }
        public string DriverError { get; set; }
        public DriverState DriverState { get; set; }
        public bool? SecureBootEnabled { get; set; }
        public bool SarProductInstalled { get; set; }
        public bool? DriverCertificateTrusted { get; set; }
        public string DriverCertificateError { get; set; }
        public bool SarDirectoryEmpty { get; set; }

        public string SarAsioPath { get; set; }
        public bool AsioRegistered { get; set; }
        public SarAsioKind SarAsioKind { get; set; }
        public string SarAsioDetail { get; set; }
        public string SarAsioVersion { get; set; }
        public string ReleaseSarAsioVersion { get; set; }
        public bool BackupExists { get; set; }

        public string SarHostExe { get; set; }
        public bool SarHostInstalled { get; set; }
        public bool? SarHostSameAsRelease { get; set; }
        public string SarHostVersion { get; set; }
        public string ReleaseSarHostVersion { get; set; }
        public bool AutostartRegistered { get; set; }
        public bool SarHostRunning { get; set; }
        public string OtherSarHost { get; set; }
        public bool SarConfigExists { get; set; }
        public string SarConfigSummary { get; set; }
        public string IdentityWarning { get; set; }

        public List<string> SarAsioUsers { get; set; } = new List<string>();
        public List<string> MissingReleaseFiles { get; set; } = new List<string>();

        /// <summary>
        /// Requires the driver file, any SarAsio kind other than Missing, and the ASIO registry
        /// entry; driver load state and official status are not considered.
        /// </summary>
        public bool SarInstalled
        {
            get { return DriverFileExists && SarAsioKind != SarAsioKind.Missing && AsioRegistered; }
        }

        /// <summary>
        /// True if any trace of SarHost exists: installed, autostart entry, running, or another
        /// copy running.
        /// </summary>
        public bool SarHostPresent
        {
            get { return SarHostInstalled || AutostartRegistered || SarHostRunning || OtherSarHost != null; }
        }

        public bool SarHostComplete
        {
            // All four must hold; a null SarHostSameAsRelease makes this false.
            get
            {
                return SarHostInstalled && SarHostSameAsRelease == true
                    && AutostartRegistered && SarHostRunning;
            }
        }
    }
}
