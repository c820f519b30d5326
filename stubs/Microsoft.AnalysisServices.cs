// Stand-in for AMO (Microsoft.AnalysisServices), which no registry here serves, and for Analysis
// Services, which cannot run here: it answers an MDX Execute with the axes of its statement and a
// Discover with its restrictions, and evaluates nothing.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.AnalysisServices
{
	public enum XmlaRequestType { Unspecified, Discover, Execute }

	public class Server
	{
		private string connectionString;

		public bool Connected
		{
			get { return connectionString != null; }
		}

		public void Connect(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public void Disconnect()
		{
			connectionString = null;
		}

		/// <summary>
		/// The answer is built locally from the request, and no connection is needed for it, unlike
		/// AMO, which sends the request to the connected server.
		/// </summary>
		public XmlReader SendXmlaRequest(XmlaRequestType requestType, Stream requestStream)
		{
			XmlDocument request = new XmlDocument();
			request.Load(requestStream);
			XmlNode command = request.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*");
			if (command == null || (command.LocalName != "Execute" && command.LocalName != "Discover"))
				throw new InvalidOperationException("The SOAP body holds no Execute or Discover command.");
			StringWriter response = new StringWriter();
			XmlWriter writer = XmlWriter.Create(response, new XmlWriterSettings { OmitXmlDeclaration = true });
			writer.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
			writer.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
			writer.WriteStartElement(command.LocalName + "Response", "urn:schemas-microsoft-com:xml-analysis");
			writer.WriteStartElement("return");
			if (command.LocalName == "Discover")
			{
				writer.WriteStartElement("root", "urn:schemas-microsoft-com:xml-analysis:rowset");
				writer.WriteStartElement("row");
				foreach (XmlNode restriction in command.SelectNodes("*[local-name()='Restrictions']/*/*"))
					writer.WriteElementString(restriction.LocalName, restriction.InnerText);
			}
			else
			{
				XmlNode statement = command.SelectSingleNode("*[local-name()='Command']/*[local-name()='Statement']");
				string mdx = (statement == null) ? "" : statement.InnerText;
				MatchCollection sets = Regex.Matches(mdx, @"\{([^}]*)\}\s*ON\s", RegexOptions.IgnoreCase);
				Match slicer = Regex.Match(mdx, @"\bWHERE\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
				writer.WriteStartElement("root", "urn:schemas-microsoft-com:xml-analysis:mddataset");
				writer.WriteStartElement("OlapInfo");
				writer.WriteStartElement("AxesInfo");
				for (int i = 0; i <= sets.Count; i++)
				{
					writer.WriteStartElement("AxisInfo");
					writer.WriteAttributeString("name", (i < sets.Count) ? "Axis" + i : "SlicerAxis");
					writer.WriteFullEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteStartElement("Axes");
				for (int i = 0; i < sets.Count; i++)
					WriteAxis(writer, "Axis" + i, sets[i].Groups[1].Value.Split(','));
				WriteAxis(writer, "SlicerAxis", slicer.Success ? new string[] { slicer.Groups[1].Value } : new string[0]);
			}
			writer.WriteEndDocument();
			writer.Close();
			return XmlReader.Create(new StringReader(response.ToString()));
		}

		private static void WriteAxis(XmlWriter writer, string name, string[] tuples)
		{
			writer.WriteStartElement("Axis");
			writer.WriteAttributeString("name", name);
			writer.WriteStartElement("Tuples");
			foreach (string tuple in tuples)
			{
				writer.WriteStartElement("Tuple");
				foreach (string member in tuple.Split(','))
				{
					writer.WriteStartElement("Member");
					writer.WriteElementString("UName", member.Trim());
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			writer.WriteFullEndElement();
			writer.WriteFullEndElement();
		}
	}
}
