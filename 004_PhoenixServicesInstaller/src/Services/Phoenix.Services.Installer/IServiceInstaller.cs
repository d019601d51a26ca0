using System.Collections.Generic;

namespace Phoenix.Installer {
  // Implemented by the assembly that ServiceInstaller loads: it lists the services to install.
  public interface IServiceInstaller {
    IEnumerable<ServiceInstallerInfo> Services { get; }
  }

  /// <summary>
  /// ServiceInstaller quotes each value before it goes on the InstallUtil command line.
  /// </summary>
  public class ServiceInstallerInfo {
    public string Name { get; set; }
    public string Description { get; set; }
    public string DependOn { get; set; }
    public string ExeFileName { get; set; }
  }
}
