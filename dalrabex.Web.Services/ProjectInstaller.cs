using System.ComponentModel;
using System.Configuration.Install;

/// <summary>
/// Required as the name suggests for the installutil tool to work.
/// </summary>
[RunInstaller(true)]
public class ProjectInstaller : Installer
{
	/// <summary>
	/// installutil finds this class through RunInstaller and runs the nested installer.
	/// </summary>
	public ProjectInstaller()
	{
		Installers.Add( new dalrabex.Web.Services.Installer() );
	}
}
