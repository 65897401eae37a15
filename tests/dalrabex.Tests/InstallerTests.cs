/*
 * Runs InstallUtil.Main on the assembly holding ReflectionHandler, with WMI_REPOSITORY pointing at
 * a fresh temporary XML file, then reads that file to check which registration entries the install
 * and uninstall left behind.
 */
using System;
using System.IO;
using System.Xml;
using dalrabex.Web.Services;
using Xunit;

namespace dalrabex.Tests
{
	public class InstallerTests
	{
		static XmlNodeList Entries(string repository, string type)
		{
			XmlDocument document = new XmlDocument();
			document.Load(repository);
			// Selects instance elements whose property named type equals the assembly-qualified
			// type name; the name is placed inside a quoted XPath literal.
			return document.SelectNodes("/repository/instance[property[@name='type']='" + type + "']");
		}

		[Fact]
		public void InstallRegistersBothHandlersAndUninstallRemovesThem()
		{
			string repository = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N") + ".xml");
			string assembly = typeof(ReflectionHandler).Assembly.Location;
			// The variable is set for the whole process, so InstallUtil sees the temporary
			// repository.
			Environment.SetEnvironmentVariable("WMI_REPOSITORY", repository);

			Assert.Equal(0, InstallUtil.Main(new string[] { assembly }));
			XmlNodeList reflectors = Entries(repository, typeof(ReflectionHandler).AssemblyQualifiedName);
			XmlNodeList importers = Entries(repository, typeof(ImportHandler).AssemblyQualifiedName);
			Assert.Equal(1, reflectors.Count);
			Assert.Equal(1, importers.Count);
			Assert.Equal("soapExtensionReflectorTypes", ((XmlElement)reflectors[0]).GetAttribute("class"));
			Assert.Equal("soapExtensionImporterTypes", ((XmlElement)importers[0]).GetAttribute("class"));
			Assert.Equal("config://localhost", reflectors[0].SelectSingleNode("property[@name='Selector']").InnerText);

			// A second install runs before the uninstall, and one uninstall is expected to leave
			// no entry of either type.
			Assert.Equal(0, InstallUtil.Main(new string[] { assembly }));
			Assert.Equal(0, InstallUtil.Main(new string[] { "/u", assembly }));
			Assert.Equal(0, Entries(repository, typeof(ReflectionHandler).AssemblyQualifiedName).Count);
			Assert.Equal(0, Entries(repository, typeof(ImportHandler).AssemblyQualifiedName).Count);
			File.Delete(repository);
		}
	}
}
