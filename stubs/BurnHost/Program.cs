// Stand-in for Burn, the WiX bundle engine, which is a Windows program and not rebuilt here. Like
// Burn's managed host, it builds the Command from its arguments, creates the bootstrapper application
// through BootstrapperApplicationFactory in an AppDomain configured by BootstrapperCore.config, calls
// OnStartup and then runs the engine's work until the application quits, then ends the process.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var engine = new HostEngine(Path.Combine(folder, "BootstrapperApplicationData.xml"));
            var command = BuildCommand(args);
            try
            {
                var domain = AppDomain.CreateDomain("BootstrapperApplication", null, new AppDomainSetup
                {
                    ApplicationBase = folder,
                    ConfigurationFile = Path.Combine(folder, "BootstrapperCore.config")
                });
                // Burn talks to the application through COM, which has no leases: keep the remote
                // objects alive however long a wizard page stays open.
                domain.DoCallBack(() => LifetimeServices.LeaseTime = TimeSpan.Zero);
                var factory = (BootstrapperApplicationFactory)domain.CreateInstanceAndUnwrap(
                    typeof(BootstrapperApplicationFactory).Assembly.FullName, typeof(BootstrapperApplicationFactory).FullName);
                engine.Application = factory.Create(engine, ref command);
                Console.WriteLine("Created the bootstrapper application: " + command.Action + ", display " + command.Display);
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not create the bootstrapper application: " + e);
                return 1;
            }

            engine.Application.OnStartup();
            // Burn ends its process after OnShutdown, whatever threads the application still runs.
            Environment.Exit(engine.Run());
            return 0;
        }

        /// <summary>
        /// The switches that Burn reads itself set the action and display; the rest is the
        /// application's command line.
        /// </summary>
        private static Command BuildCommand(string[] args)
        {
            var burnSwitches = new[] { "uninstall", "layout", "quiet", "passive" };
            string SwitchName(string arg) => arg.TrimStart('-', '/').ToLowerInvariant();
            bool Has(string name) => args.Any(a => SwitchName(a) == name);
            object command = new Command();
            void Set(string field, object value) =>
                typeof(Command).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, value);

            Set("action", Has("uninstall") ? LaunchAction.Uninstall : Has("layout") ? LaunchAction.Layout : LaunchAction.Install);
            Set("display", Has("quiet") ? Display.None : Has("passive") ? Display.Passive : Display.Full);
            Set("wzCommandLine", string.Join(" ", args.Where(a => !burnSwitches.Contains(SwitchName(a)))));
            return (Command)command;
        }
    }
}
