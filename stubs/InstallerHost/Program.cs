// Stand-in for the installer host (the Windows installer that runs the custom action).
// It does the host's part only: it creates SetupCustomAction.Installer, gives it an
// InstallContext whose TargetDir comes from the command line, and runs install, or
// raises OnBeforeUninstall as the host does on uninstall.
// Usage: InstallerHost.exe /TargetDir=DIR/ [/u]
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

namespace InstallerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string targetDir = null;
            bool uninstall = false;
            foreach (string arg in args)
            {
                if (arg.StartsWith("/TargetDir=", StringComparison.OrdinalIgnoreCase))
                    targetDir = arg.Substring("/TargetDir=".Length);
                else if (arg == "/u" || arg == "/uninstall")
                    uninstall = true;
            }
            if (targetDir == null)
            {
                Console.Error.WriteLine("Usage: InstallerHost.exe /TargetDir=DIR/ [/u]");
                return 1;
            }
            Run(targetDir, uninstall);
            return 0;
        }

        public static void Run(string targetDir, bool uninstall)
        {
            var installer = new SetupCustomAction.Installer();
            installer.Context = new InstallContext();
            installer.Context.Parameters["TargetDir"] = targetDir;
            var state = new Hashtable();
            if (uninstall)
                typeof(Installer).GetMethod("OnBeforeUninstall", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(installer, new object[] { state });
            else
                installer.Install(state);
        }
    }
}
