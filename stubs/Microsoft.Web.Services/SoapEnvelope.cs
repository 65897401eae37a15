// Stand-in for the SOAP envelope of the WSE-style SOAP filter library (Microsoft.Web.Services),
// which no package registry serves: an XmlDocument holding one SOAP message plus a keyed context
// that the filters of one message share.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;

namespace Microsoft.Web.Services.Messaging
{
	public class SoapEnvelope : XmlDocument
	{
		Hashtable context = new Hashtable();

		/// <summary>
		/// Add throws for a key that is already there; the indexer reads and sets.
		/// </summary>
		public Hashtable Context
		{
			get { return context; }
		}

		internal SoapEnvelope(Stream stream)
		{
			Load(stream);
		}

		/// <summary>
		/// Writes the message as UTF-8 without a byte order mark.
		/// </summary>
		internal void Write(Stream stream)
		{
			XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding(false));
			WriteTo(writer);
			writer.Flush();
		}
	}
}
