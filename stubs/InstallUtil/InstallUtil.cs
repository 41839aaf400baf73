// Stand-in for the installer host (installutil). The one in Debian's mono-devel (6.8) runs Install
// also when asked to uninstall (/u), and Mono's AssemblyInstaller and TransactedInstaller run
// nothing, so this host runs the installers of an assembly (public classes marked
// [RunInstaller(true)]) itself:
//   mono bin/InstallUtil.exe ASSEMBLY       Install, then Commit (Rollback on failure)
//   mono bin/InstallUtil.exe /u ASSEMBLY    Uninstall
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace Synopsis.Stubs
{
    public static class InstallUtil
    {
        public static int Main(string[] args)
        {
            bool uninstall = args.Length > 1 && (args[0] == "/u" || args[0] == "-u");
            foreach (Type t in Assembly.LoadFrom(args[args.Length - 1]).GetExportedTypes())
            {
                var run = (RunInstallerAttribute)Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(t))
                    continue;
                var installer = (Installer)Activator.CreateInstance(t);
                installer.Context = new InstallContext();
                var state = new Hashtable();
                try
                {
                    if (uninstall)
                        installer.Uninstall(state);
                    else
                    {
                        installer.Install(state);
                        installer.Commit(state);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(t.FullName + ": " + e.Message);
                    if (!uninstall)
                        installer.Rollback(state);
                    return 1;
                }
                Console.WriteLine(t.FullName + (uninstall ? ": uninstalled" : ": installed"));
            }
            return 0;
        }
    }
}
