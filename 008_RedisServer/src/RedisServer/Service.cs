/*
 * Runs as a Windows service that starts one redis-server.exe process for each .conf file under the
 * configs folder, and stops them on service stop or system shutdown. Main builds the service name
 * from its arguments before the service object exists, because the constructor copies it into
 * ServiceName. OnStart first sets the service's failure policy, then starts each server with a
 * thread that waits on it and sets a firewall rule named from the config file name. Each started
 * server is recorded in a shared list, and StopRedisServer walks that list to SAVE each server's
 * data before killing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Phoenix.Services.Installer;

namespace RedisServer
{
    public class Service : ServiceBase
    {
        /// <summary>
        /// Static so Main can set it before the instance is built; it stays empty until then.
        /// </summary>
        private static string _serviceName = string.Empty;
        /// <summary>
        /// Holds each started process, the thread waiting on it and the config name segment used as
        /// its port; StartRedisServer appends and StopRedisServer reads.
        /// </summary>
        private List<Tuple<Process, Thread, string>> _redisProcesses = new List<Tuple<Process, Thread, string>>();

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "Service1";
        }

        private IContainer components = null;

        public Service()
        {
            InitializeComponent();

            ServiceName = _serviceName;
            // The configs folder, the exe names and the text files are all relative paths, so they
            // need the working directory to be the executable's folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Appends one line to "&lt;configName&gt;.txt" in the working directory, creating the file
        /// if it is absent.
        /// </summary>
        private void Write(string configName, string data)
        {
            var fileName = string.Format("{0}.txt", configName);
            using (var fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Write))
            {
                using (var sw = new StreamWriter(fs))
                {
                    sw.WriteLine(data);
                    sw.Flush();
                }
            }
        }

        private static string EscapeArgument(string value)
        {
            // Keeps a value inside a quoted argument: a"b becomes a\"b, and null becomes empty.
            return (value ?? string.Empty).Replace("\"", "\\\"");
        }

        private void StartRedisServer(string configFileName)
        {
            var path = new FileInfo("redis-server.exe").FullName;
            var startInfo = new ProcessStartInfo(path)
                {
                    Arguments = "configs/" + configFileName,
                    UseShellExecute = true,
                    RedirectStandardError = false,
                    RedirectStandardInput = false,
                    RedirectStandardOutput = false,
                    CreateNoWindow = true,
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Normal
                };

            var process = Process.Start(startInfo);
            var processWaitThread = new Thread(() => process.WaitForExit());

            // The text before the first dot of the file name, e.g. sub\6380.conf gives 6380.
            var port = Path.GetFileName(configFileName).Split('.')[0];
            var ruleName = "RedisServer" + port;

            processWaitThread.SetApartmentState(ApartmentState.STA);
            processWaitThread.Start();
            // Deleting first stops repeated starts from piling up rules with the same name.
            ExecuteFile("netsh.exe", string.Format("advfirewall firewall delete rule name=\"{0}\"", EscapeArgument(ruleName)));
            // A name that is not all digits, e.g. main.conf, gets its old rule removed but no new
            // one added.
            if (port.All(char.IsDigit))
                ExecuteFile("netsh.exe", string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow protocol=TCP localport={1}", EscapeArgument(ruleName), port));

            _redisProcesses.Add(Tuple.Create(process, processWaitThread, port));
        }

        private void BackUpRedisServer(string portName)
        {
            // SAVE makes the server write its data to disk, and ExecuteFile waits for redis-cli to
            // exit.
            ExecuteFile("redis-cli.exe", string.Format("-p {0} SAVE", portName));
            try
            {
                EventLog.WriteEntry(this.ServiceName, "Successfully backup PServiceBus.RedisServer");
            }
            catch { }
        }

        private void ExecuteFile(string filename, string arguments)
        {
            var startInfo = new ProcessStartInfo(filename)
                {
                    Arguments = arguments,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

            // Blocking here keeps each command finished before the next step runs.
            using (var process = Process.Start(startInfo))
                process.WaitForExit();
        }

        protected override void OnShutdown()
        {
            StopRedisServer();
            base.OnShutdown();
        }

        protected override void OnStart(string[] args)
        {
            // Sets the failure actions to restart, then run, then reboot, each after 1000 ms, with
            // reset= 0 for the failure count.
            ExecuteFile("sc.exe", string.Format("failure \"{0}\" reset= 0 actions= restart/1000/run/1000/reboot/1000", EscapeArgument(_serviceName)));

            var configs = new DirectoryInfo("configs").GetFiles("*.conf", SearchOption.AllDirectories).ToList();
            // Cuts the full configs path and its separator, e.g. C:\svc\configs\a\6379.conf
            // becomes a\6379.conf.
            configs.ForEach(config => StartRedisServer(config.FullName.Substring(Path.GetFullPath("configs").Length + 1)));
        }

        protected override void OnStop()
        {
            StopRedisServer();
        }

        private void StopRedisServer()
        {
            foreach (var tuple in _redisProcesses)
            {
                var process = tuple.Item1;
                var processWaitThread = tuple.Item2;
                var portName = tuple.Item3;

                // Saving comes before the kill so the data reaches disk while the server still
                // runs.
                BackUpRedisServer(portName);

                if (processWaitThread != null)
                {
                    try
                    {
                        processWaitThread.Abort();
                    }
                    catch
                    {
                        Thread.ResetAbort();
                    }
                }

                // Kill errors are swallowed so the remaining servers still get stopped.
                if (process != null && !process.HasExited)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch { }

                }

            }
        }

        static void Main(string[] args)
        {
            // Arguments "Redis" and "Server" give the name "Redis Server".
            _serviceName = string.Join(" ", args);

            var servicesToRun = new ServiceBase[]
			{ 
				new Service() 
			};
            ServiceBase.Run(servicesToRun);
        }
    }

}
