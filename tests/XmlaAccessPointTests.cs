/*
 * These tests start the web application with the start script and wait until its XmlaAccessPoint
 * page answers, then post SOAP requests over HTTP. The Host fixture is shared by every test in the
 * class, so the page is started once and its process group is killed when the fixture is disposed.
 * The tests expect the page to cut the slicer axis from Execute answers but to pass Discover
 * answers unchanged, to answer failures with a SOAP fault, and to compress answers as the client's
 * Accept-Encoding asks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

public class Host : IDisposable
{
	private readonly HttpClient client = new HttpClient();
	private readonly Process start;

	public Host()
	{
		// Connect only stores the string and opens nothing, unlike AMO, which connects to a
		// server; Connected then means only that Connect ran with a non-null string and Disconnect
		// has not.
		start = Process.Start(new ProcessStartInfo("setsid", "./start") { WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "../../../..") });
		// Polls up to 60 times, a second apart, and refused connections are retried. Startup ends
		// only when an empty POST gets a success status, so the fault that FailuresAnswerWithFault
		// expects for an empty body must come with a 2xx code.
		for (int i = 0; i < 60; i++)
		{
			try
			{
				if (Post(null, "", null).IsSuccessStatusCode)
					return;
			}
			catch (HttpRequestException) { }
			Thread.Sleep(1000);
		}
		throw new TimeoutException("The page did not answer.");
	}

	public HttpResponseMessage Post(string soapAction, string body, string acceptEncoding)
	{
		HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8080/XmlaAccessPoint.aspx");
		request.Content = new StringContent(body, Encoding.UTF8, "text/xml");
		if (soapAction != null)
			request.Headers.Add("SOAPAction", soapAction);
		if (acceptEncoding != null)
			request.Headers.Add("Accept-Encoding", acceptEncoding);
		return client.Send(request);
	}

	public string Answer(string soapAction, string body)
	{
		return Post(soapAction, body, null).Content.ReadAsStringAsync().Result;
	}

	public void Dispose()
	{
		// The negative id after "--" makes kill signal the whole process group led by the setsid
		// process.
		Process.Start("kill", "-- -" + start.Id).WaitForExit();
	}
}

public class XmlaAccessPointTests : IClassFixture<Host>
{
	private const string Envelope = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{0}</soap:Body></soap:Envelope>";
	/// <summary>
	/// The statement has one axis set and a WHERE slicer, so the stub answers with
	/// [Measures].[Sales] on Axis0 and [Store].[North] on SlicerAxis.
	/// </summary>
	private static readonly string Mdx = String.Format(Envelope, "<Execute xmlns=\"urn:schemas-microsoft-com:xml-analysis\"><Command><Statement>SELECT {[Measures].[Sales]} ON COLUMNS FROM [Cube] WHERE ([Store].[North])</Statement></Command></Execute>");
	private readonly Host host;

	public XmlaAccessPointTests(Host host)
	{
		this.host = host;
	}

	[Theory]
	[InlineData("urn:schemas-microsoft-com:xml-analysis:Execute")]
	[InlineData(null)]
	public void ExecuteCutsSlicerAxis(string soapAction)
	{
		string answer = host.Answer(soapAction, Mdx);
		// The page must remove the slicer axis from both AxesInfo and Axes. It must do this both
		// with an Execute SOAPAction and with no header at all.
		Assert.Contains("<Axis name=\"Axis0\"><Tuples><Tuple><Member><UName>[Measures].[Sales]</UName>", answer);
		Assert.DoesNotContain("SlicerAxis", answer);
		Assert.DoesNotContain("[Store].[North]", answer);
		// Throws, and so fails the test, if the cut leaves the answer ill-formed.
		new XmlDocument().LoadXml(answer);
	}

	[Fact]
	public void DiscoverPassesAnswerAsItIs()
	{
		string discover = String.Format(Envelope, "<Discover xmlns=\"urn:schemas-microsoft-com:xml-analysis\"><RequestType>MDSCHEMA_CUBES</RequestType><Restrictions><RestrictionList><CATALOG_NAME>Sales</CATALOG_NAME></RestrictionList></Restrictions></Discover>");
		Assert.Contains("<row><CATALOG_NAME>Sales</CATALOG_NAME></row>", host.Answer("urn:schemas-microsoft-com:xml-analysis:Discover", discover));
		// This sends an Execute body under a differently cased Discover action. The slicer axis
		// must survive, so the SOAPAction header decides the handling, not the body.
		string answer = host.Answer("x:DISCOVER", Mdx);
		Assert.Contains("<AxisInfo name=\"SlicerAxis\"></AxisInfo>", answer);
		Assert.Contains("<Axis name=\"SlicerAxis\"><Tuples><Tuple><Member><UName>[Store].[North]</UName>", answer);
	}

	[Fact]
	public void FailuresAnswerWithFault()
	{
		Assert.Contains("<faultstring>InputStream is empty.</faultstring>", host.Answer(null, ""));
		XmlDocument fault = new XmlDocument();
		// Unclosed XML must yield a well-formed fault that carries the parser's message.
		fault.LoadXml(host.Answer(null, "<a><b>"));
		Assert.Contains("The following elements are not closed: b, a.", fault.GetElementsByTagName("faultstring")[0].InnerText);
	}

	[Fact]
	public void CompressesAsAccepted()
	{
		// For each encoding, the decompressed body must equal the uncompressed answer and carry
		// exactly one Content-Encoding and no-cache. "identity" must get no encoding at all.
		string plain = host.Answer(null, Mdx);
		foreach (string encoding in new string[] { "gzip", "deflate" })
		{
			HttpResponseMessage response = host.Post(null, Mdx, encoding);
			Assert.Equal(encoding, Assert.Single(response.Content.Headers.ContentEncoding));
			Stream body = response.Content.ReadAsStream();
			Stream decompressed = (encoding == "gzip") ? new GZipStream(body, CompressionMode.Decompress) : new DeflateStream(body, CompressionMode.Decompress);
			Assert.Equal(plain, new StreamReader(decompressed).ReadToEnd());
			Assert.True(response.Headers.CacheControl.NoCache);
		}
		HttpResponseMessage identity = host.Post(null, Mdx, "identity");
		Assert.Empty(identity.Content.Headers.ContentEncoding);
		Assert.Equal(plain, identity.Content.ReadAsStringAsync().Result);
	}
}
