// Stand-in for installutil. Mono's installutil.exe creates the [RunInstaller(true)] installers,
// but Mono's Installer.Install and Uninstall are empty, so the installers nested in them never
// run. This one loads the assembly, creates each public type marked [RunInstaller(true)] and runs
// Install, or Uninstall with /u, on each installer in its Installers.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

public class InstallUtil
{
	public static int Main(string[] args)
	{
		bool uninstall = args.Length == 2 && args[0] == "/u";
		if (args.Length != (uninstall ? 2 : 1))
		{
			Console.WriteLine("usage: installutil [/u] ASSEMBLY");
			return 2;
		}

		try
		{
			Assembly assembly = Assembly.LoadFrom(args[args.Length - 1]);
			foreach (Type type in assembly.GetExportedTypes())
			{
				RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (run == null || !run.RunInstaller)
					continue;

				Installer installer = (Installer)Activator.CreateInstance(type);
				foreach (Installer nested in installer.Installers)
				{
					Console.WriteLine("{0} {1} ({2})", uninstall ? "Uninstall" : "Install", nested.GetType().FullName, type.FullName);
					if (uninstall)
						nested.Uninstall(new Hashtable());
					else
						nested.Install(new Hashtable());
				}
			}
			return 0;
		}
		catch (Exception e)
		{
			Console.WriteLine(e);
			return 1;
		}
	}
}
