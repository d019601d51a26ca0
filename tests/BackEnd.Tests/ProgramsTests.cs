/*
 * Runs built executables as child processes in throwaway temp folders and checks their effects on
 * files, ports and captured standard output. Folder copies the needed binaries from the test
 * output directory. Start launches each program with the stubs/bin folder first on PATH and with
 * two environment variables naming the program-files and service-state folders. Output lines are
 * appended to a shared StringBuilder from an event thread, so reads take a lock on it. WaitFor
 * polls that text without failing, which leaves the asserts after it to catch a timeout. A test
 * deletes its folder only when every assert before the delete passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>Runs the built programs under Mono, each from a folder of its own.</summary>
    public class ProgramsTests
    {
        /// <summary>
        /// CallerFilePath fills in this source file's compile-time path. Going up two folders from
        /// tests/BackEnd.Tests gives the folder that holds tests and stubs.
        /// </summary>
        static string Root([CallerFilePath] string file = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));
        }

        static string Folder(params string[] files)
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a new, empty
            // folder name. File.Copy throws if any listed file is missing from the output
            // directory.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in files)
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            return folder;
        }

        static Process Start(string folder, string fileName, string arguments, StringBuilder output, string programFiles = null, string services = null)
        {
            // Standard input is redirected only so it can be closed at once. A program that reads
            // a line, such as after "Press enter to exit", then gets end of input instead of
            // blocking.
            var info = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            info.EnvironmentVariables["ProgramFiles(x86)"] = programFiles;
            info.EnvironmentVariables["SERVICE_CONTROLLER_STATE"] = services;
            // Putting stubs/bin ahead of the inherited PATH means commands the program launches by
            // name resolve there first.
            info.EnvironmentVariables["PATH"] = Path.Combine(Root(), "stubs", "bin") + Path.PathSeparator + info.EnvironmentVariables["PATH"];
            var process = Process.Start(info);
            process.StandardInput.Close();
            // The handler is attached before BeginOutputReadLine, so no line is missed. At end of
            // stream e.Data is null and AppendLine adds an empty line.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        static void WaitFor(StringBuilder output, string text)
        {
            // Polls at most 200 times at 100 ms, about 20 seconds, and then returns whether or not
            // the text appeared.
            for (var i = 0; i < 200 && !output.ToString().Contains(text); i++)
                System.Threading.Thread.Sleep(100);
        }

        [Fact]
        public void RedisServerServiceRunsEachConfigAndSavesOnStop()
        {
            var folder = Folder("RedisServer.exe", "Phoenix.Services.Installer.dll", "redis-server.exe", "redis-cli.exe");
            var port = Loopback.FreePort();
            Directory.CreateDirectory(Path.Combine(folder, "configs"));
            // Each config gives its port and names its dump file after that port, e.g. "port 5000"
            // and "dbfilename 5000.rdb". The second config sits in a subfolder, so the test also
            // covers configs below the top folder.
            File.WriteAllText(Path.Combine(folder, "configs", port + ".conf"), string.Format("port {0}\ndbfilename {0}.rdb\n", port));
            var nested = Loopback.FreePort();
            Directory.CreateDirectory(Path.Combine(folder, "configs", "more"));
            File.WriteAllText(Path.Combine(folder, "configs", "more", nested + ".conf"), string.Format("port {0}\ndbfilename {0}.rdb\n", nested));
            var output = new StringBuilder();
            var lockFile = Path.Combine(folder, "service.lock");

            // --no-daemon keeps the service in the foreground so its output reaches the captured
            // stream. -l makes it write its process id to lockFile, which is read later to send
            // TERM.
            var service = Start(folder, "mono-service", "--no-daemon -l:" + lockFile + " RedisServer.exe PServiceBus.Redis Server", output);
            Loopback.WaitForPort(port);
            Loopback.WaitForPort(nested);
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                // PING as an inline command is answered with the 7 bytes "+PONG\r\n".
                stream.Write(Encoding.ASCII.GetBytes("PING\r\n"), 0, 6);
                var reply = new byte[7];
                Assert.Equal("+PONG\r\n", Encoding.ASCII.GetString(reply, 0, stream.Read(reply, 0, 7)));
            }
            // mono-service hears TERM once OnStart, whose last step is netsh.exe's, has returned
            WaitFor(output, "localport=" + port);
            WaitFor(output, "localport=" + nested);
            // Extra margin after the last expected output line, before the stop signal.
            System.Threading.Thread.Sleep(1000);
            Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
            // WaitForExit returns false if the service is still running after 20 seconds.
            Assert.True(service.WaitForExit(20000));

            // A dump file named after each port shows that every instance saved its data while
            // stopping.
            Assert.True(File.Exists(Path.Combine(folder, port + ".rdb")));
            Assert.True(File.Exists(Path.Combine(folder, nested + ".rdb")));
            // After stopping, nothing listens on the port, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            lock (output)
            {
                Assert.Contains("sc.exe failure PServiceBus.Redis Server", output.ToString());
                Assert.Contains("netsh.exe advfirewall firewall add rule name=RedisServer" + port + " dir=in action=allow protocol=TCP localport=" + port, output.ToString());
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PSBResetRestartsTheServicesAndWipesRedisData()
        {
            var folder = Folder("PSBReset.exe", "ServiceController.dll");
            // Builds a fake install under "Program Files", which Start passes as
            // ProgramFiles(x86), with one existing dump file that the reset should delete.
            var redisFolder = Directory.CreateDirectory(Path.Combine(folder, "Program Files", "PServiceBus", "Redis Server")).FullName;
            File.WriteAllText(Path.Combine(redisFolder, "6379.rdb"), "data");
            // Each file in services stands for one service and holds its state. The folder is
            // passed to the program through SERVICE_CONTROLLER_STATE.
            var services = Directory.CreateDirectory(Path.Combine(folder, "services")).FullName;
            foreach (var service in new[] { "PServiceBus.ServiceMonitor", "PServiceBus.Redis Server", "PServiceBus.Gateway", "PServiceBus.Web" })
                File.WriteAllText(Path.Combine(services, service), "Running");
            var output = new StringBuilder();

            var reset = Start(folder, "mono", "PSBReset.exe", output, Path.Combine(folder, "Program Files"), services);
            // play the monitor: once it runs again, it starts the other services
            WaitFor(output, "Starting PServiceBus.Monitor Service Completed");
            Assert.Equal("Running", File.ReadAllText(Path.Combine(services, "PServiceBus.ServiceMonitor")));
            // By now the reset has stopped Gateway and has not restarted it. Restarting it is left
            // to the monitor that the test plays.
            Assert.Equal("Stopped", File.ReadAllText(Path.Combine(services, "PServiceBus.Gateway")));
            Assert.Equal("Running", File.ReadAllText(Path.Combine(services, "PServiceBus.Redis Server")));
            Assert.Empty(Directory.GetFiles(redisFolder));
            File.WriteAllText(Path.Combine(services, "PServiceBus.Gateway"), "Running");
            // Gateway is running again but Web is not rewritten yet, so the reset is still waiting
            // one second later.
            Assert.False(reset.WaitForExit(1000));
            File.WriteAllText(Path.Combine(services, "PServiceBus.Web"), "Running");

            Assert.True(reset.WaitForExit(10000));
            // After a timed WaitForExit, the asynchronous output handler may still be delivering
            // lines. The parameterless call waits until the output is drained before the text is
            // checked.
            reset.WaitForExit();
            lock (output)
            {
                Assert.Contains("Clearing Redis database files Completed", output.ToString());
                Assert.EndsWith("PServiceBus Reset Successfully. Press enter to exit", output.ToString().Trim());
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PSBResetEndsWhenPServiceBusIsNotInstalled()
        {
            var folder = Folder("PSBReset.exe", "ServiceController.dll");
            var output = new StringBuilder();

            // The empty temp folder is given both as program files and as the service-state
            // folder, so no install is found.
            var reset = Start(folder, "mono", "PSBReset.exe", output, folder, folder);

            Assert.True(reset.WaitForExit(10000));
            reset.WaitForExit();
            lock (output) Assert.Equal("Could not find any installation of PServiceBus on this machine. Press enter to exit", output.ToString().Trim());
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AssemblyMergerMergesBinariesAndKeepsOnlyTheExcludedFiles()
        {
            var folder = Folder("AssemblyMerger.exe", "AssemblyMerger.exe.config", "ILMerge.exe", "ILRepack.exe");
            var binaries = Directory.CreateDirectory(Path.Combine(folder, "Binaries")).FullName;
            var merged = ("PServiceBus.Core Phoenix.ReflectionExtensions PServiceBus.Gateway.Interfaces PServiceBus.Gateway.ZeroMQ PServiceBus.Gateway.Redis PServiceBus.EmailTransport " +
                "PServiceBus.MSMQ PServiceBus.MSSQLTransport PServiceBus.RabbitMQ RabbitMQ.Client PServiceBus.Redis PServiceBus.Cassandra Apache.Cassandra Cassandraemon Thrift " +
                "PServiceBus.Services.Gateway PServiceBus.Services.Web PServiceBus.Tcp PServiceBus.Ftp PServiceBus.Transports PServiceBus.WCF.NetTcpTransport PServiceBus.Workflow.Activities " +
                "Phoenix.ZeroMQConnectors Phoenix.RedisConnectors clrzmq MessageShark ServiceStack.Text ServiceStack.Redis ServiceStack.Interfaces ServiceStack.Common " +
                "PServiceBus.Serializer.Xml PServiceBus.MessageProxy PServiceBus.Client").Split(' ');
            // Emits one small assembly for each name with a single public type, "<name>.Marker",
            // and saves it as <name>.dll in Binaries. Each output's markers then show which inputs
            // it absorbed.
            foreach (var name in merged.Concat(new[] { "PServiceBus.WindowsPhone", "PServiceBus.Silverlight", "Json.WindowsPhone" }))
            {
                var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, binaries);
                assembly.DefineDynamicModule(name, name + ".dll").DefineType(name + ".Marker", TypeAttributes.Public).CreateType();
                assembly.Save(name + ".dll");
            }

            var merger = Start(folder, "mono", "AssemblyMerger.exe", new StringBuilder());
            // The merge gets up to two minutes.
            Assert.True(merger.WaitForExit(120000));

            // Every name in merged must have its marker inside the single merged PServiceBus.dll.
            var types = Assembly.Load(File.ReadAllBytes(Path.Combine(binaries, "PServiceBus.dll"))).GetTypes().Select(type => type.FullName).ToList();
            Assert.All(merged, name => Assert.Contains(name + ".Marker", types));
            foreach (var output in new[] { "PServiceBus.WindowsPhone", "PServiceBus.Silverlight" })
            {
                types = Assembly.Load(File.ReadAllBytes(Path.Combine(binaries, output + ".dll"))).GetTypes().Select(type => type.FullName).ToList();
                // Each of the two platform-specific outputs holds exactly two markers: its own and
                // Json.WindowsPhone's.
                Assert.Equal(new[] { "Json.WindowsPhone.Marker", output + ".Marker" }, types.Where(type => type.EndsWith(".Marker")).OrderBy(type => type));
            }
            // Ordinal order puts "PServiceBus.Silverlight.dll" before
            // "PServiceBus.WindowsPhone.dll" before "PServiceBus.dll", because 'S' (83) < 'W' (87)
            // < 'd' (100). The list holds three outputs plus eight inputs that stay beside them.
            // Every other input, Json.WindowsPhone.dll included, must be gone.
            Assert.Equal(new[] { "Apache.Cassandra.dll", "Cassandraemon.dll", "PServiceBus.Silverlight.dll", "PServiceBus.WindowsPhone.dll", "PServiceBus.dll", "RabbitMQ.Client.dll", "ServiceStack.Common.dll", "ServiceStack.Interfaces.dll", "ServiceStack.Redis.dll", "ServiceStack.Text.dll", "Thrift.dll" },
                Directory.GetFiles(binaries).Select(Path.GetFileName).OrderBy(file => file, StringComparer.Ordinal));
            Directory.Delete(folder, true);
        }
    }
}
