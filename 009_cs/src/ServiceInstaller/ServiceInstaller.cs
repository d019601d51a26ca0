/*
 * Loads the assembly named by the first argument and finds its first type that implements
 * IServiceInstaller. It then runs InstallUtil once for each service that type lists, installing
 * when the second argument is "install" and uninstalling otherwise. An optional "services=a,b"
 * argument limits the run to those names. Main sets the static installer and name fields before
 * Install or UnInstall reads them through Services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phoenix.Installer;
using System.Reflection;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ServiceInstaller
{
    class Program
    {
        const string INSTALL_UTIL_FILENAME = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\InstallUtil.exe";
        static IServiceInstaller _serviceInstaller;
        static string[] _serviceNames = new string[0];        

        /// <summary>
        /// Captures everything after "services=" to the end of the space-joined argument line, so
        /// any later argument also becomes part of the list.
        /// </summary>
        static Regex serviceRegex = new Regex(@"services=(?<Services>.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);        

        static void Main(string[] args)
        {
            // Makes a relative assembly path in args[0] resolve against this executable's folder
            // instead of the caller's.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            var line = string.Join(" ", args);
            var assemblyName = args[0];
            var install = args.Length > 1 && args[1] == "install";
            var match = serviceRegex.Match(line);

            var assembly = Assembly.LoadFrom(assemblyName);

            var serviceType = typeof(IServiceInstaller);

            var type = assembly.GetTypes()
                               .Where(x => serviceType.IsAssignableFrom(x))
                               .FirstOrDefault();

            if (type == null) return;
            
            _serviceInstaller = Activator.CreateInstance(type) as IServiceInstaller;
            if (match.Success)
                _serviceNames = match.Groups["Services"].Value.Split(',');

            if (install)
                Install();
            else
                UnInstall();
        }

        static IEnumerable<ServiceInstallerInfo> Services
        {
            get
            {
                var services = _serviceInstaller.Services;

                // With no names given, every service is kept; otherwise a name must match exactly
                // and case-sensitively, so services=A,B keeps only A and B.
                services = _serviceNames.Length > 0 ? services.Where(serviceInfo => _serviceNames.Any(service => serviceInfo.Name == service)) : services;

                return services;

            }
        }

        static string QuoteValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            // Doubles any backslashes before a quote and escapes the quote, so a\"b becomes a\\\"b
            // and survives inside the quotes the format strings add.
            var escaped = Regex.Replace(value, @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            // Doubles trailing backslashes so they cannot escape the closing quote that follows
            // the value.
            return Regex.Replace(escaped, @"(\\+)$", m => m.Groups[1].Value + m.Groups[1].Value);
        }

        static void ExecuteFile(string filename, string arguments)
        {

            var info = new ProcessStartInfo(filename);
            info.Arguments = arguments;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.ErrorDialog = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;


            // Waiting here runs InstallUtil for one service at a time, in list order.
            using (var process = Process.Start(info))
                process.WaitForExit();
        }

        static void UnInstall()
        {
            Services.ToList().ForEach(service => ExecuteFile(INSTALL_UTIL_FILENAME, string.Format("/u /name=\"{0}\" \"{1}\"", QuoteValue(service.Name), QuoteValue(service.ExeFileName))));
        }

        static void Install()
        {
            // The service name fills the name, display name and id switches alike.
            Services.ToList().ForEach(service => ExecuteFile(INSTALL_UTIL_FILENAME,string.Format("/name=\"{0}\" /username=\"localsystem\" /password=\"\" /displayname=\"{0}\" /dependon=\"{2}\" /description=\"{1}\" /id=\"{0}\" \"{3}\"", QuoteValue(service.Name), QuoteValue(service.Description), QuoteValue(service.DependOn), QuoteValue(service.ExeFileName))));
        }
    }
}
