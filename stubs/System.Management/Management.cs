// Stand-in for WMI (System.Management), which Mono ships with every member throwing
// NotImplementedException. Instances live in an XML file named by the environment variable
// WMI_REPOSITORY (default wmi-repository.xml in the working directory); the class of an instance
// is the part of its path after ':'.
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
	public class ManagementClass
	{
		string className;

		public ManagementClass(string path)
		{
			className = path.Substring(path.LastIndexOf(':') + 1);
		}

		public ManagementObject CreateInstance()
		{
			return new ManagementObject(className, null);
		}
	}

	public class ManagementObject
	{
		internal string className;
		internal string id;
		internal Hashtable properties = new Hashtable(StringComparer.OrdinalIgnoreCase);

		internal ManagementObject(string className, string id)
		{
			this.className = className;
			this.id = id;
		}

		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
			set { properties[propertyName] = value; }
		}

		/// <summary>
		/// Stores the new instance under an id of its own.
		/// </summary>
		public void Put()
		{
			XmlDocument repository = Repository.Load();
			// Every Put assigns a new id and appends another instance, so putting the same object
			// twice stores two copies. WMI's Put instead updates an instance that already exists.
			id = Guid.NewGuid().ToString();

			XmlElement instance = repository.CreateElement("instance");
			instance.SetAttribute("class", className);
			instance.SetAttribute("id", id);
			foreach (DictionaryEntry property in properties)
			{
				if (property.Value == null)
					continue;
				XmlElement element = repository.CreateElement("property");
				element.SetAttribute("name", (string)property.Key);
				element.InnerText = property.Value.ToString();
				instance.AppendChild(element);
			}
			repository.DocumentElement.AppendChild(instance);
			Repository.Save(repository);
		}

		public void Delete()
		{
			XmlDocument repository = Repository.Load();
			XmlElement instance = Repository.Find(repository, id);
			if (instance != null)
			{
				repository.DocumentElement.RemoveChild(instance);
				Repository.Save(repository);
			}
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		ArrayList objects;

		internal ManagementObjectCollection(ArrayList objects)
		{
			this.objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}
	}

	public class ManagementObjectSearcher
	{
		string query;

		/// <summary>
		/// This stub ignores the scope and searches the single XML repository. WMI runs the query
		/// in the namespace that scope names.
		/// </summary>
		public ManagementObjectSearcher(string scope, string query)
		{
			this.query = query;
		}

		/// <summary>
		/// Answers SELECT * FROM CLASS [WHERE a="x" AND b="y" ...]; property names are compared
		/// without regard to case, values exactly.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			// This stub accepts only this one query shape and throws ArgumentException for
			// anything else, whereas WMI accepts full WQL.
			Match select = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(\s+WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (!select.Success)
				throw new ArgumentException("Unsupported query: " + query);

			ArrayList found = new ArrayList();
			foreach (XmlElement instance in Repository.Load().DocumentElement.SelectNodes("instance"))
			{
				if (instance.GetAttribute("class") != select.Groups[1].Value)
					continue;

				ManagementObject obj = new ManagementObject(instance.GetAttribute("class"), instance.GetAttribute("id"));
				foreach (XmlElement property in instance.SelectNodes("property"))
					obj.properties[property.GetAttribute("name")] = property.InnerText;

				bool matches = true;
				foreach (Match condition in Regex.Matches(select.Groups[3].Value, "(\\w+)\\s*=\\s*\"([^\"]*)\""))
					matches = matches && condition.Groups[2].Value.Equals(obj[condition.Groups[1].Value]);
				if (matches)
					found.Add(obj);
			}
			return new ManagementObjectCollection(found);
		}
	}

	internal class Repository
	{
		static string Path
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
				return path != null && path.Length > 0 ? path : "wmi-repository.xml";
			}
		}

		internal static XmlDocument Load()
		{
			XmlDocument repository = new XmlDocument();
			if (File.Exists(Path))
				repository.Load(Path);
			else
				repository.LoadXml("<repository/>");
			return repository;
		}

		internal static void Save(XmlDocument repository)
		{
			repository.Save(Path);
		}

		internal static XmlElement Find(XmlDocument repository, string id)
		{
			foreach (XmlElement instance in repository.DocumentElement.SelectNodes("instance"))
				if (instance.GetAttribute("id") == id)
					return instance;
			return null;
		}
	}
}
