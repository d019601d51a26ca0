using System;
using System.Collections;              // For IDictionary
using System.Configuration.Install;    // For Installer
using System.ServiceProcess;           // For ServiceProcessInstaller, ServiceInstaller
using System.ComponentModel;           // For IContainer
using Microsoft.Win32;                 // For Registry

namespace Phoenix.Services.Installer {
  public class BaseInstaller : System.Configuration.Install.Installer {
    // Derived classes will inherit both of the objects below.  They hold the process settings and 
    // service settings for a server service.
    private ServiceProcessInstaller processInstaller;
    private ServiceInstaller serviceInstaller;

    protected override void Dispose(bool disposing) {
      if (disposing && components != null) components.Dispose();
      base.Dispose(disposing);
    }

    // Required designer variable.
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Constructor which creates the process and service objects.
    /// </summary>
    public BaseInstaller() {
      processInstaller = new ServiceProcessInstaller();
      serviceInstaller = new ServiceInstaller();

      Installers.Add(serviceInstaller);
      Installers.Add(processInstaller);
    }

    protected override void OnBeforeInstall(IDictionary savedState) {
      base.OnBeforeInstall(savedState);

      // We get the service's name, display name, and description from the install parameters.
      string service = GetContextParameter("name");
      string displayName = GetContextParameter("displayname");
      string description = GetContextParameter("description");

      // We get the service account and credentials from the install parameters.
      string username = GetContextParameter("username");
      string password = GetContextParameter("password");
      // Missing parameters come back as empty strings, so username is never null here.
      string account = username.ToLower();

      string startMode = GetContextParameter("startmode");
      string dependOn = GetContextParameter("dependon");

      if (startMode == string.Empty)
        startMode = "Automatic";

      // A user account needs both username and password; otherwise the username picks a built-in
      // account, and anything else, including empty, falls back to NetworkService.
      if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password)) {
        processInstaller.Account = ServiceAccount.User;
        processInstaller.Username = username;
        processInstaller.Password = password;
      } else if (account == "localsystem") {
        processInstaller.Account = ServiceAccount.LocalSystem;
      } else if (account == "localservice") {
        processInstaller.Account = ServiceAccount.LocalService;
      } else {
        processInstaller.Account = ServiceAccount.NetworkService;
      }

      if (!string.IsNullOrWhiteSpace(dependOn))
        serviceInstaller.ServicesDependedOn = new string[] { dependOn };

      // Store this into the registry
      serviceInstaller.ServiceName = service;
      serviceInstaller.DisplayName = displayName;
      serviceInstaller.Description = description;
      // Parsing ignores case, so "manual" works; any unrecognised start mode throws and stops the
      // install.
      serviceInstaller.StartType = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), startMode, true);
    }

    public string GetContextParameter(string key) {
      return Context.Parameters.ContainsKey(key)
        ? Context.Parameters[key] : string.Empty;
    }

    /// <summary>
    /// Install performs the installation of the service executable.  Added here is
    /// the setup of registry after the install is done so that the service is
    /// installed correctly.
    /// </summary>
    public override void Install(IDictionary stateServer) {
      // The base install runs first so the service's registry key and ImagePath exist before they
      // are read.
      base.Install(stateServer);

      // We add the id to the image path so that the service can tell which server to
      // display.
      string key = string.Format(@"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\{0}", serviceInstaller.ServiceName);
      string id = GetContextParameter("id");
      string path = Registry.GetValue(key, "ImagePath", "") as string;
      // Quotes are stripped and the whole path is re-quoted so a path with spaces stays one token,
      // then the id follows as an argument; for example, C:\Svc\a.exe with id 3 becomes
      // "C:/Svc/a.exe" 3.
      path = "\"" + path.Replace("\\", "/").Replace("\"", "") + "\"";
      path = path + " " + id;
      Registry.SetValue(key, "ImagePath", path);
    }

    protected override void OnBeforeUninstall(IDictionary savedState) {
      base.OnBeforeUninstall(savedState);

      // The uninstall must be given the same name, because that name selects which service is
      // removed.
      serviceInstaller.ServiceName = GetContextParameter("name");
    }
  }
}
