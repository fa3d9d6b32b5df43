namespace jalvaRio.Data.Api
{
  /// <summary>
  /// Provides categorization of security and other updates.
  /// </summary>
  public enum UpdateImportance
  {
    /// <summary>
    /// Significant problems if not installed.
    /// </summary>
    Critical = 0x0,
    /// <summary>
    /// Can expose user data to security threats.
    /// </summary>
    Important = 0x1,
    /// <summary>
    /// Noncritical problems if not installed (UI optional).
    /// </summary>
    Recommended = 0x2,
    /// <summary>
    /// Provide enhancements (UI optional).
    /// </summary>
    Optional = 0x3,
  };

  /// <summary>
  /// Provides available options to detect whether a software has already been installed.
  /// </summary>
  public enum Detection
  {
    /// <summary>
    /// Checks the uninstall registry key for a given entry.
    /// </summary>
    Registry = 0x0,
    /// <summary>
    /// Checks whether a directory with a given path exists.
    /// </summary>
    Folder = 0x1
  };

  /// <summary>
  /// Failures are negative, SUCCESS is zero and INSUFFICIENT_INPUT is the only positive value, so a
  /// "less than zero" test does not catch insufficient input.
  /// </summary>
  public enum ErrorCodes { FAILED_GENERATING_REG_REQUEST = -100, SYSTEM_EXCEPTION = -3, UNKNOWN = -2, SUCCESS = 0, INSUFFICIENT_INPUT = 1 };

  /// <summary>
  /// totalSize is nullable so a download of unknown length can still report progress; sizeDone is
  /// always given and percentProg is an integer percentage.
  /// </summary>
  public delegate void DownloadProgressDelegate(long? totalSize, long sizeDone, int percentProg);
}
