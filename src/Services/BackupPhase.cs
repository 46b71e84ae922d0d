/*
 * Names five backup stages; Idle comes first, so it is the enum's default value.
 */
namespace BetterAutoBackup.Services;

public enum BackupPhase { Idle, Scanning, Comparing, Copying, Finishing }
