/*
 * Two enums classify how a file copy was attempted and how it ended.
 */
namespace BetterAutoBackup.Services;

public enum CopyStrategy { Direct, Retried }
public enum CopyOutcome  { Copied, Locked, Failed }
