/*
 * Exposes a BaseInstaller subclass that installer tooling finds through RunInstaller(true).
 */
using System.ComponentModel;
using Phoenix.Services.Installer;

namespace RedisServer
{
    [RunInstaller(true)]
    public class ProjectInstaller : BaseInstaller
    {
        public ProjectInstaller(): base()
        {
        }
    }
}
