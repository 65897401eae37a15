/*
 * Registers the assembly's reflection and import handlers with the local machine's web services
 * configuration through WMI on install, and removes them on uninstall. Install creates one
 * instance in each of two WMI classes and names each handler by its assembly-qualified type.
 * Uninstall queries both classes for entries with the same selector and type and deletes every
 * match.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Web.Services.Configuration;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Management;
using Microsoft.Web.Services;

namespace dalrabex.Web.Services
{
	public class Installer : System.Configuration.Install.Installer
	{
		private System.ComponentModel.Container components = null;

		public Installer()
		{
			InitializeComponent();
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion


		public override void Install(IDictionary mySavedState)
		{
			base.Install(mySavedState);

			// The dot in the path stands for the local machine, and the class follows the
			// namespace after the colon; the new instance is stored only when Put runs.
			ManagementClass newslot = new ManagementClass("\\\\.\\root\\NetFrameworkV1:soapExtensionReflectorTypes");
			ManagementObject slot = newslot.CreateInstance();
			
			slot["type"] = typeof(ReflectionHandler).AssemblyQualifiedName;
			slot["primary"] = null;
            slot["Directive"] = 0;
			slot["Selector"] = "config://localhost";

			slot.Put();

			newslot = new ManagementClass("\\\\.\\root\\NetFrameworkV1:soapExtensionImporterTypes");
			slot = newslot.CreateInstance();
			
			slot["type"] = typeof(ImportHandler).AssemblyQualifiedName;
			slot["primary"] = null;
			slot["Directive"] = 0;
			slot["Selector"] = "config://localhost";

			slot.Put();
		}

		

		public override void Uninstall(IDictionary mySavedState)
		{
			ManagementObjectSearcher searcher;
			ManagementObjectCollection objs;
            // Entries are matched on both selector and type, so an entry with the same type but
            // another selector stays in place.
            string query = "SELECT * from {0} WHERE selector=\"config://localhost\" AND type=\"{1}\"";

			searcher = new ManagementObjectSearcher("\\\\.\\root\\NetFrameworkV1:webServices",
				String.Format(query, "soapExtensionReflectorTypes", typeof(ReflectionHandler).AssemblyQualifiedName));

			objs = searcher.Get();

			foreach(ManagementObject obj in objs)
				obj.Delete();

			
			searcher = new ManagementObjectSearcher("\\\\.\\root\\NetFrameworkV1:webServices",
				String.Format(query, "soapExtensionImporterTypes", typeof(ImportHandler).AssemblyQualifiedName));

			objs = searcher.Get();

			foreach(ManagementObject obj in objs)
				obj.Delete();

			// The base uninstall runs last, after both WMI searches have deleted their matches.
			base.Uninstall(mySavedState);
		}
	
	}
}
