// Stand-in for ILMerge (not served by NuGet): hands its ILMerge-style arguments to ILRepack, which
// sits beside it, with /targetplatform's directory pointed at this machine's framework folder.
using System;
using System.IO;
using System.Linq;

namespace ILMerge
{
    static class Program
    {
        static int Main(string[] args)
        {
            var framework = Path.GetDirectoryName(typeof(object).Assembly.Location);
            // Unlike ILMerge, the given directory is replaced.
            var arguments = args.Select(arg => arg.StartsWith("/targetplatform:", StringComparison.OrdinalIgnoreCase) ? arg.Split(',')[0] + "," + framework : arg).ToArray();
            return AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ILRepack.exe"), arguments);
        }
    }
}
