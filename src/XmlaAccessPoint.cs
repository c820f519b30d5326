/*
 * Relays an XMLA request from the HTTP body to an Analysis Services server and writes the server's
 * reply back as XML. Page_Load reads the whole request body and connects using the
 * "SSASConnectionString" connection string. It sends the body as Execute, Discover or Unspecified,
 * depending on the SOAPAction header. For replies that are not Discover, it cuts the slicer axis
 * blocks out of the XML. Every failure is written as a SOAP fault built from sFaultTemplate.
 */
using System;
using System.Configuration;
using Microsoft.AnalysisServices;
using System.Security.Principal;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml;

namespace XmlaAccessPoint
{
	public class XmlaAccessPoint : Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{
				// Überprüfen, ob das ExcelSessionTimeoutInMinutes Attribut eine Zahl enthält
				if (ExcelSessionTimeoutInMinutes == -1)
				{
					// The timeout is read only while the static field still holds its -1 sentinel.
					// A missing or non-numeric setting falls back to 60.
					String st = System.Configuration.ConfigurationManager.AppSettings["ExcelSessionTimeoutInMinutes"];
					int tReturn;
					if ((!String.IsNullOrEmpty(st)) && (int.TryParse(st, out tReturn)))
					{
						ExcelSessionTimeoutInMinutes = tReturn;
					}
					else
					{
						ExcelSessionTimeoutInMinutes = 60;
					}
				}
				Response.BinaryWrite(System.Text.Encoding.UTF8.GetPreamble());
				// Kompression wird aktiviert, wenn vom Browser (Excel ?) vorgesehen.
				EnableCompression();
				// An expiry date in the past plus no-cache keeps clients and the server from
				// reusing an earlier XMLA answer.
				HttpContext.Current.Response.ExpiresAbsolute = System.DateTime.Now.AddDays(-1d);
				HttpContext.Current.Response.Cache.SetCacheability(HttpCacheability.NoCache);
				HttpContext.Current.Response.Cache.SetNoServerCaching();
				Response.StatusCode = 200;
				byte[] bXmlaRequest = new byte[Request.InputStream.Length];
				Request.InputStream.Read(bXmlaRequest, 0, bXmlaRequest.Length);
				Microsoft.AnalysisServices.Server server = new Microsoft.AnalysisServices.Server();
				Response.Clear();
				Response.ContentType = "text/xml";

				string XmlHeader = string.Empty;
				IIdentity Identity;
				try
				{
					Identity= HttpContext.Current.User.Identity;
					if (Identity != null)
						XmlHeader = string.Format("User:{0}, AuthenticationType:{1}, IsAuthenticated:{2}",
												Identity.Name, Identity.AuthenticationType, Identity.IsAuthenticated);
				}
				catch {}
				// An empty body gets a SOAP fault and the method returns before any server
				// connection is made. The status stays 200.
				if (bXmlaRequest == null || bXmlaRequest.Length == 0)
				{
					Response.Write(string.Format(sFaultTemplate, string.Format("InputStream is empty.")));
					return;
				}
				if (!server.Connected)
				{
					server.Disconnect();
					server.Connect(System.Configuration.ConfigurationManager.ConnectionStrings["SSASConnectionString"].ToString());
				}

				string strSOAPAction = Request.Headers["SOAPAction"];
				XmlReader reader = null;
				string XmlResponse = "";
				try
				{
					// A SOAPAction ending in "execute", in any letter case, selects Execute. Any
					// other value selects Discover, and a missing header selects Unspecified.
					if (strSOAPAction != null) {
						reader = server.SendXmlaRequest(
							(strSOAPAction.ToLower().EndsWith("execute")) ? XmlaRequestType.Execute : XmlaRequestType.Discover,
							new MemoryStream(bXmlaRequest));
					} else
						reader = server.SendXmlaRequest(XmlaRequestType.Unspecified, new MemoryStream(bXmlaRequest));
					// Only the first node's outer XML is kept. If the reader yields nothing, the
					// reply stays an empty string.
					if (reader.Read())
					{
						XmlResponse = reader.ReadOuterXml();
					}
				}
				finally
				{
					// Runs even when sending fails, so the reader is closed and the connection
					// dropped before the exception reaches the outer catch.
					if (reader != null)
						reader.Close();
					server.Disconnect();
				}

				if ((strSOAPAction != null) && (strSOAPAction.ToLower().EndsWith("discover"))) {
					Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(XmlResponse));
				} else {

					// Each tag is searched only after the previous one, so only the first
					// SlicerAxis AxisInfo block and a later SlicerAxis Axis block are found. If
					// any of the four searches fails, the reply is written unchanged.
					int xAxisInfoStart = XmlResponse.IndexOf(@"<AxisInfo name=""SlicerAxis"">");
					int xAxisInfoEnd = (xAxisInfoStart > -1)
						? XmlResponse.IndexOf(@"</AxisInfo>", xAxisInfoStart + 1)
						: -1;
					int xAxisStart = (xAxisInfoEnd > -1)
						? XmlResponse.IndexOf(@"<Axis name=""SlicerAxis"">", xAxisInfoEnd + 1)
						: -1;
					int xAxisEnd = (xAxisStart > -1)
						? XmlResponse.IndexOf(@"</Axis>", xAxisStart + 1)
						: -1;
					// 11 and 7 are the lengths of "</AxisInfo>" and "</Axis>". Example: if
					// AxisInfo starts at 100 and "</AxisInfo>" at 150, the kept middle part begins
					// at 161. Any text between the two blocks is preserved.
					if ((xAxisInfoStart > -1) && (xAxisInfoEnd > -1) && (xAxisStart > -1) && (xAxisEnd > -1)) {
						// normal Execute
						Response.BinaryWrite(
							System.Text.Encoding.UTF8.GetBytes(
								XmlResponse.Substring(0, xAxisInfoStart) +
								XmlResponse.Substring(xAxisInfoEnd + 11, (xAxisStart - xAxisInfoEnd - 11)) +
								XmlResponse.Substring(xAxisEnd + 7)
							)
						);
					} else {
						Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(XmlResponse));
					}
				}
			}
			catch (Exception throwedException)
			{
				// The message is escaped so it can sit inside faultstring as XML text.
				Response.Write(string.Format(sFaultTemplate, System.Security.SecurityElement.Escape(throwedException.Message)));
			}
		}

		private void EnableCompression()
		{
			HttpRequest request = HttpContext.Current.Request;
			HttpResponse response = HttpContext.Current.Response;
			if (request.Headers["Accept-encoding"] != null)
			{
				// gzip wins when the client accepts both encodings. Contains is a case-sensitive
				// substring test on the header value.
				if (request.Headers["Accept-encoding"].Contains("gzip"))
				{
					response.Filter = new System.IO.Compression.GZipStream(response.Filter, System.IO.Compression.CompressionMode.Compress, true);
					response.AppendHeader("Content-encoding", "gzip");
				}
				else if (request.Headers["Accept-encoding"].Contains("deflate")) {
					response.Filter = new System.IO.Compression.DeflateStream(response.Filter, System.IO.Compression.CompressionMode.Compress, true);
					response.AppendHeader("Content-encoding", "deflate");
				}

			}
		}

		private static string sFaultTemplate
			= @"<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""><soap:Body><soap:Fault xmlns=""http://schemas.xmlsoap.org/soap/envelope/""><faultcode>XMLAnalysisError.0xc10a0023</faultcode><faultstring>{0}</faultstring><detail><Error ErrorCode=""3238658083"" Description="""" Source=""Microsoft SQL Server 2008 Analysis Services"" HelpFile="""" /></detail></soap:Fault></soap:Body></soap:Envelope>";
		/// <summary>
		/// -1 means "not loaded yet". The field is static, so the loaded value is shared by all
		/// requests in the application.
		/// </summary>
		private static int ExcelSessionTimeoutInMinutes = -1;
	}
}
