using System.ServiceModel;

namespace jalvaRio.Data.IPC
{
  public enum OperationMode
  {
    InstallAll,
    InstallSelected,
    InstallManual
  };

  /// <summary>
  /// None is the default value (0), so an unset state reads as None rather than Idle.
  /// </summary>
  public enum ProcessState
  {
    None,
    Idle,
    CheckingUpdates,
    CheckedUpdates,
    DownloadingUpdates,
    InstallingUpdates,
    RebootRequired,
    /// <summary>
    /// This state corresponds to the permission toggled by AllowSelfUpdate.
    /// </summary>
    WaitingAuthorizeSelfUpdate
  };

  /// <summary>
  /// Every method is a WCF operation, so parameters and return values must be serializable across
  /// the process boundary.
  /// </summary>
  [ServiceContract]
  public interface IControl
  {
    /// <summary>
    /// Registers a software to be updated.
    /// </summary>
    /// <param name="id">Software ID.</param>
    /// <param name="name">Name of software.</param>
    /// <param name="arch">Architecture of software.
    /// For example:
    /// 1 = jalvaRio.Data.SoftwareArch.Arch_x86
    /// 2 = jalvaRio.Data.SoftwareArch.Arch_x64
    /// 3 = jalvaRio.Data.SoftwareArch.Arch_x86_64</param>
    /// <param name="version">Current version.</param>
    /// <param name="installPath">Path where the software was installed.</param>
    [OperationContract]
    void RegisterSoftware(string id, string name, int arch, string version, string installPath);

    /// <summary>
    /// Removes a software from being checked for updates.
    /// </summary>
    /// <param name="id">Software ID.</param>
    [OperationContract]
    void RemoveSoftware(string id);

    /// <summary>
    /// Allows or disallows the service to update itself.
    /// </summary>
    /// <param name="allowed">Allow?</param>
    [OperationContract]
    void AllowSelfUpdate(bool allowed);

    [OperationContract]
    void UIConnected();

    [OperationContract]
    void UIDisconnected();

    /// <summary>
    /// Returns ProcessStatus rather than the ProcessState enum declared here.
    /// </summary>
    [OperationContract]
    ProcessStatus GetProcessState();

    [OperationContract]
    void UpdateSettings();

    [OperationContract]
    void CheckForUpdates();

    [OperationContract]
    void InstallUpdates();

    [OperationContract]
    void CancelOperation();
  }
}
