/*
 * Switches the backplane named in configuration files under the application folder, then cycles
 * the Windows services whose names start with "PServiceBus.". Window_Loaded reads the current
 * backplane name from the config file in the ESB folder and fills the combo box from file names of
 * the form app.X.xml. applySetting_Click rewrites file references from the old name to the
 * selected one, stores the new name in _currentName, and runs Reset on a background task. Reset
 * stops the monitor and the other services, handles the Redis service when the new backplane is
 * redis, then starts the monitor and waits for the others, reporting progress through
 * UpdateStatus.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ServiceProcess;

namespace PSBUtil
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Backplane name the config files currently reference, used as the search text for every
        /// replacement, so it must match their text exactly; e.g. filename="app.redis.xml" in the
        /// ESB config gives "redis".
        /// </summary>
        private string _currentName;

        public MainWindow()
        {
            InitializeComponent();
            // The file searches in Window_Loaded and applySetting_Click scan from the current
            // directory, so it is pinned to the executable's folder whatever the launch directory
            // was.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        private void applySetting_Click(object sender, RoutedEventArgs e)
        {
            var shouldWipe = wipeData.IsChecked ?? false;
            if (backplanes.SelectedIndex < 0)
            {
                MessageBox.Show("Please select backplane");
                return;
            }
            var newBackplane = ((ComboBoxItem)backplanes.SelectedItem).Content as String;
            // Items are shown capitalised ("Redis"), so lowering restores the form used in file
            // names ("redis").
            newBackplane = newBackplane.ToLower();
            string fileContent;
            var fileList = Directory.GetFiles(Environment.CurrentDirectory, "*.config", SearchOption.AllDirectories);
            foreach (string cfile in fileList)
            {
                fileContent = File.ReadAllText(cfile);
                // Plain text replacement: with _currentName "redis" and selection "Foo", every
                // "app.redis.xml" becomes "app.foo.xml"; files without the old text are rewritten
                // unchanged.
                fileContent = fileContent.Replace(string.Format("app.{0}.xml", _currentName), string.Format("app.{0}.xml", newBackplane));
                File.WriteAllText(cfile, fileContent);
            }
            fileList = Directory.GetFiles(Environment.CurrentDirectory, "*configurations.xml", SearchOption.AllDirectories);
            foreach (string cfile in fileList)
            {
                fileContent = File.ReadAllText(cfile);
                fileContent = fileContent.Replace(string.Format("configurations.{0}.xml", _currentName), string.Format("configurations.{0}.xml", newBackplane));
                File.WriteAllText(cfile, fileContent);
            }
            fileList = Directory.GetFiles(Environment.CurrentDirectory, "*services.xml", SearchOption.AllDirectories);
            foreach (string cfile in fileList)
            {
                fileContent = File.ReadAllText(cfile);
                fileContent = fileContent.Replace(string.Format("services.{0}.xml", _currentName), string.Format("services.{0}.xml", newBackplane));
                File.WriteAllText(cfile, fileContent);
            }

            // Set before Reset starts, so Reset's redis check sees the newly selected backplane
            // rather than the old one.
            _currentName = newBackplane;

            // Reset runs off the UI thread; the continuation shows the inner exception message if
            // it faulted, success text if it returned true, or the last status text when it
            // returned false. t.Result is read only when the task did not fault.
            Task.Factory.StartNew(() => Reset(shouldWipe)).ContinueWith(t => Dispatcher.Invoke(new Action(() => MessageBox.Show(t.IsFaulted ? t.Exception.InnerException.Message : t.Result ? "Successfully switched backplane" : statusBarText.Text))));
        }

        private void UpdateStatus(string message)
        {
            // Invoke blocks the calling background thread until the status bar is updated.
            Dispatcher.Invoke(new Action(() => statusBarText.Text = message));
        }

        private bool Reset(bool wipe)
        {
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            // Takes the first directory under Program Files (x86) whose full path contains
            // "PServiceBus" case-insensitively, at any position after the first character.
            var psbDirectory = Directory.GetDirectories(programFiles).FirstOrDefault(x => x.IndexOf("PServiceBus", StringComparison.OrdinalIgnoreCase) > 0);
            if (String.IsNullOrWhiteSpace(psbDirectory))
            {
                UpdateStatus("Could not find any installation of PServiceBus on this machine. Press exit application");
                return false;
            }
            var allServices = ServiceController.GetServices();
            var monitor = allServices.FirstOrDefault(x => x.ServiceName.IndexOf("PServiceBus.ServiceMonitor", StringComparison.OrdinalIgnoreCase) >= 0);
            var redisServer = allServices.FirstOrDefault(x => x.ServiceName.IndexOf("PServiceBus.Redis Server", StringComparison.OrdinalIgnoreCase) >= 0);
            // Remaining services: names starting with "PServiceBus." (case-sensitive) that contain
            // neither the monitor nor the Redis name.
            var normalServices = allServices.Where(x => x.ServiceName.IndexOf("PServiceBus.ServiceMonitor", StringComparison.OrdinalIgnoreCase) < 0
                && x.ServiceName.IndexOf("PServiceBus.Redis Server", StringComparison.OrdinalIgnoreCase) < 0 && x.ServiceName.StartsWith("PServiceBus.")).ToList();

            UpdateStatus("Stopping PServiceBus.Monitor Service");
            // The monitor is stopped before the other services; WaitForStatus has no timeout, so a
            // service that never stops blocks Reset.
            if (monitor.Status != ServiceControllerStatus.Stopped)
                monitor.Stop();
            monitor.WaitForStatus(ServiceControllerStatus.Stopped);
            UpdateStatus("Stopping PServiceBus.Monitor Service Completed");


            UpdateStatus("Stopping all PServiceBus Services");
            // Stops services in parallel; ForAll returns only after every one has reached Stopped.
            normalServices.AsParallel().ForAll(x =>
            {
                if (x.Status != ServiceControllerStatus.Stopped)
                    x.Stop();
                x.WaitForStatus(ServiceControllerStatus.Stopped);
            });
            UpdateStatus("Stopping PServiceBus Services Completed");

            // Redis is cycled only when the new backplane is redis and a Redis Server folder
            // exists under the install directory.
            if (_currentName.Equals("redis", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(String.Format("{0}/Redis Server/", psbDirectory)))
            {
                UpdateStatus("Stopping PServiceBus.Redis Server");
                if (redisServer.Status != ServiceControllerStatus.Stopped)
                    redisServer.Stop();
                redisServer.WaitForStatus(ServiceControllerStatus.Stopped);
                UpdateStatus("Stopping PServiceBus.Redis Server Completed");

                if (wipe)
                {
                    UpdateStatus("Clearing Redis database files");
                    var files = Directory.GetFiles(String.Format("{0}/Redis Server/", psbDirectory), "*.rdb", SearchOption.TopDirectoryOnly).ToList();
                    files.ForEach(x =>
                    {
                        // A file that cannot be deleted is skipped so the reset continues.
                        try { File.Delete(x); }
                        catch { }
                    });
                    UpdateStatus("Clearing Redis database files Completed");
                }

                UpdateStatus("Starting PServiceBus.Redis Server");
                if (redisServer.Status != ServiceControllerStatus.Running)
                    redisServer.Start();
                redisServer.WaitForStatus(ServiceControllerStatus.Running);
                UpdateStatus("Starting PServiceBus.Redis Server Completed");
            }

            UpdateStatus("Starting PServiceBus.Monitor Service");
            if (monitor.Status != ServiceControllerStatus.Running)
                monitor.Start();
            monitor.WaitForStatus(ServiceControllerStatus.Running);
            UpdateStatus("Starting PServiceBus.Monitor Service Completed");

            UpdateStatus("Waiting for all PServiceBus Services to Start");
            // These services are not started here; the loop only waits, without timeout, until
            // each reaches Running.
            normalServices.AsParallel().ForAll(x =>
            {
                x.WaitForStatus(ServiceControllerStatus.Running);
            });
            UpdateStatus("PServiceBus Reset Successfully.");
            return true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var rootDir = new DirectoryInfo(Environment.CurrentDirectory);
            var allConfigFiles = rootDir.GetFiles("*", SearchOption.AllDirectories).Where(x => Regex.IsMatch(x.Name, @"app.([^.]+).xml"));
            // First throws if no .config file sits in a folder named ESB, stopping the load.
            var esbConfigFile = rootDir.GetFiles("*.config", SearchOption.AllDirectories).First(x => x.Directory.Name == "ESB").FullName;
            var configContent = File.ReadAllText(esbConfigFile);
            // The second dot-separated part of the filename attribute: "app.redis.xml" split on
            // '.' gives "redis".
            _currentName = Regex.Match(configContent, "filename=\"(?<Name>[^\"]+)\"").Groups["Name"].Value.Split('.')[1];


            // The same file name can occur in several folders, so duplicates are removed to give
            // one item per backplane.
            var allFiles = allConfigFiles.Select(x => x.Name).Distinct();
            foreach (var file in allFiles)
            {
                var name = file.Split('.')[1];
                // Capitalises the first letter, e.g. "redis" to "Redis"; the case-insensitive
                // comparison below preselects the item for the current backplane.
                var displayName = name[0].ToString().ToUpper() + name.Substring(1);
                backplanes.Items.Add(new ComboBoxItem
                {
                    Content = displayName,
                    Tag = file,
                    IsSelected = displayName.Equals(_currentName, StringComparison.OrdinalIgnoreCase)
                });
            }
        }
    }
}
