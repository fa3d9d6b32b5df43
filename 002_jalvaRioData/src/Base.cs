/*
 * Declares shared enums for software architecture flags, commands a user interface can issue, and
 * notification kinds.
 */
using System;

namespace jalvaRio.Data
{
    /// <summary>
    /// Specifies an architecture (x86, x64 or both).
    /// </summary>
    [Flags]
    public enum SoftwareArch
    {
        Arch_x86 = 0x1,
        Arch_x64 = 0x2,
        /// <summary>
        /// Combines both bits (1 | 2 = 3), so a flag test for either single architecture matches
        /// it.
        /// </summary>
        Arch_x86_64 = 0x3,
    }

    public enum UICommand
    {
        None,
        UpdateSettings,
        CheckForUpdates,
        InstallUpdates,
        CancelOperation,
    }

    public enum NotificationType
    {
        Success = 0x0,
        Error = 0x1,
        Information = 0x2,
        Question = 0x3,
        Warning = 0x4,
        Trial = 0x5,
    };
}
