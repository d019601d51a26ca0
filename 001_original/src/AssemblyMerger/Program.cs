/*
 * Combines the assemblies in the Binaries folder by running ILMerge three times: once for full
 * .NET 4, once for a Windows Phone profile and once for a Silverlight profile. The merges run one
 * after another, and each waits for ILMerge to finish. A non-zero exit code throws, which stops
 * the later merges and the cleanup. When the DeleteMergedFiles setting is true, the program then
 * deletes every file in Binaries except those named in the exclude list.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace AssemblyMerger
{
    internal class Program
    {
        /// <summary>
        /// File names kept during cleanup, including the three merged outputs. Contains compares
        /// each name exactly and case-sensitively.
        /// </summary>
        private static readonly string[] _excludeList = new[]
                                                            {
                                                                "Newtonsoft.Json.dll", 
                                                                "RabbitMQ.Client.dll", 
                                                                "ServiceStack.Redis.dll",
                                                                "ServiceStack.Text.dll",
                                                                "ServiceStack.Interfaces.dll",
                                                                "ServiceStack.Common.dll",
                                                                "Thrift.dll",
                                                                "Apache.Cassandra.dll",
                                                                "Cassandraemon.dll",
                                                                "PServiceBus.WindowsPhone.dll",
                                                                "PServiceBus.Silverlight.dll",
                                                                "PServiceBus.dll",
                                                                "BookSleeve.dll"
                                                            };

        /// <summary>
        /// Read once when the class is first used. A missing value, or text other than true or
        /// false, makes bool.Parse throw, so Main never runs.
        /// </summary>
        private static readonly bool _deleteMergedFiles = bool.Parse(ConfigurationManager.AppSettings["DeleteMergedFiles"]);

        private static void Main(string[] args)
        {
            // Makes the relative Binaries paths resolve against the executable's folder, wherever
            // the program was launched from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // Targets the installed .NET 4 framework. /allowDup lets duplicate PoweredByAttribute
            // types from several inputs coexist in the single PServiceBus.dll.
            InvokeILMerge("/targetplatform:v4,c:\\Windows\\Microsoft.NET\\Framework\\v4.0.30319 /allowDup:PoweredByAttribute /out:Binaries/PServiceBus.dll Binaries/PServiceBus.Core.dll Binaries/Phoenix.ReflectionExtensions.dll Binaries/PServiceBus.Gateway.Interfaces.dll Binaries/PServiceBus.Gateway.ZeroMQ.dll Binaries/PServiceBus.Gateway.Redis.dll Binaries/PServiceBus.EmailTransport.dll Binaries/PServiceBus.MSMQ.dll Binaries/PServiceBus.MSSQLTransport.dll Binaries/PServiceBus.RabbitMQ.dll Binaries/RabbitMQ.Client.dll Binaries/PServiceBus.Redis.dll Binaries/PServiceBus.Cassandra.dll Binaries/Apache.Cassandra.dll Binaries/Cassandraemon.dll Binaries/Thrift.dll Binaries/PServiceBus.Services.Gateway.dll Binaries/PServiceBus.Services.Web.dll Binaries/PServiceBus.Tcp.dll Binaries/PServiceBus.Ftp.dll Binaries/PServiceBus.Transports.dll Binaries/PServiceBus.WCF.NetTcpTransport.dll Binaries/PServiceBus.Workflow.Activities.dll Binaries/Phoenix.ZeroMQConnectors.dll Binaries/Phoenix.RedisConnectors.dll Binaries/clrzmq.dll Binaries/MessageShark.dll Binaries/ServiceStack.Text.dll Binaries/ServiceStack.Redis.dll Binaries/ServiceStack.Interfaces.dll Binaries/ServiceStack.Common.dll Binaries/PServiceBus.Serializer.Xml.dll Binaries/PServiceBus.MessageProxy.dll Binaries/PServiceBus.Client.dll");

            // The output has the same name as the first input, so PServiceBus.WindowsPhone.dll is
            // replaced by a copy with Json.WindowsPhone.dll merged in. %ProgramFiles(x86)% is
            // expanded by InvokeILMerge.
            InvokeILMerge("/targetplatform:v4,\"%ProgramFiles(x86)%\\Reference Assemblies\\Microsoft\\Framework\\Silverlight\\v4.0\\Profile\\WindowsPhone71\" /allowDup:PoweredByAttribute /out:Binaries/PServiceBus.WindowsPhone.dll Binaries/PServiceBus.WindowsPhone.dll Binaries/Json.WindowsPhone.dll");

            InvokeILMerge("/targetplatform:v4,\"%ProgramFiles(x86)%\\Reference Assemblies\\Microsoft\\Framework\\Silverlight\\v4.0\" /allowDup:PoweredByAttribute /out:Binaries/PServiceBus.Silverlight.dll Binaries/PServiceBus.Silverlight.dll Binaries/Json.WindowsPhone.dll");

            // Reached only if all three merges succeeded, since any failure throws out of Main
            // first.
            if (_deleteMergedFiles)
            {
                var directoryInfo = new DirectoryInfo("Binaries");
                // GetFiles lists only the top level of Binaries, so subfolders and their contents
                // are left alone.
                var fileEntries =
                    directoryInfo.GetFiles().Where(file => !_excludeList.Contains(file.Name)).ToList();
                try
                {
                    // ForEach stops at the first file that can't be deleted. The empty catch hides
                    // that error, so the remaining files stay in place.
                    fileEntries.ForEach(file => file.Delete());
                }
                catch
                {
                }
            }
        }

        private static void InvokeILMerge(string arguments)
        {
            // Environment variables are expanded only in the text passed to ILMerge. The exception
            // message below shows the unexpanded arguments.
            var process = Process.Start(new ProcessStartInfo
                                            {
                                                Arguments = Environment.ExpandEnvironmentVariables(arguments),
                                                FileName = "ILMerge.exe",
                                                UseShellExecute = false,
                                                CreateNoWindow = true,
                                                WindowStyle = ProcessWindowStyle.Hidden,
                                                RedirectStandardOutput = true
                                            });
            // Blocking here keeps the merges strictly sequential.
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException(string.Format("ILMerge exited with code {0}: {1}", process.ExitCode, arguments));
        }
    }
}
