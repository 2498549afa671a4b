/*
 * Starts the service through start.sh on a free port, reads the base url from the script's first
 * output line and retries GetToc until the service answers. Through IClassFixture, xUnit shares
 * one Host among Service's tests and disposes it after them. Each test calls a service method by
 * HTTP GET and compares the values selected by an XPath with values expected from the test help
 * system.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs start.sh on a free port until the tests end.
	/// </summary>
	public class Host
		: IDisposable
	{
		public Host()
		{
			// Port 0 lets the OS choose a free port; the listener is stopped so that the script
			// can bind that port.
			TcpListener _Listener = (new TcpListener(IPAddress.Loopback, 0));
			_Listener.Start();
			int _Port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
			_Listener.Stop();

			mProcess = Process.Start(new ProcessStartInfo("bash", "../../../../start.sh " + _Port) { UseShellExecute = false, RedirectStandardOutput = true });
			// The "/" is appended so that mUrl + method gives base/method.
			mUrl = (mProcess.StandardOutput.ReadLine() + "/");
			// The first request compiles the service.
			for (int _Try = 0; ; _Try++)
			{
				// Each failure waits one second. The filter stops catching once _Try reaches 60,
				// so the 61st failure escapes from the constructor.
				try
				{
					Call("GetToc");
					break;
				}
				catch (WebException) when (_Try < 60)
				{
					Thread.Sleep(1000);
				}
			}
		}

		public XmlDocument Call(string method)
		{
			XmlDocument _Result = (new XmlDocument());
			// A response that is not XML makes LoadXml throw.
			_Result.LoadXml(new WebClient().DownloadString(mUrl + method));

			return (_Result);
		}

		public void Dispose()
		{
			// TERM is sent through kill, and the bash process is then awaited.
			Process.Start("kill", "-TERM " + mProcess.Id).WaitForExit();
			mProcess.WaitForExit();
		}

		private Process mProcess;
		private string mUrl;
	}

	public class Service
		: IClassFixture<Host>
	{
		public Service(Host host)
		{
			mHost = host;
		}

		private string[] Select(string method, string xpath)
		{
			// For attribute XPaths, Value gives the attribute text.
			return (mHost.Call(method).SelectNodes(xpath).Cast<XmlNode>().Select(_Node => _Node.Value).ToArray());
		}

		[Fact]
		public void GetTocMergesSubsystemsWithOutputRelativeLinks()
		{
			// The main system's entries come first, then the subsystems' entries, with links
			// relative to the main folder.
			Assert.Equal(new[] { "Content/Welcome.htm", "Content/Install.htm", "AutoMerge/Api/Content/Api.htm", "AutoMerge/Guide/Content/Guide.htm" }, Select("GetToc", "/Toc/Entry/@Link"));
		}

		[Theory]
		[InlineData("GetIndex", "/Index/Entry/@Term", "widget")]
		[InlineData("GetGlossary", "/Glossary/Term/@Name", "Widget")]
		[InlineData("GetConcepts", "/Concepts/Concept/@Term", "First Second")]
		[InlineData("GetBrowseSequences", "/BrowseSequences/Sequence/@Name", "Start")]
		[InlineData("GetSearchFilters", "/SearchFilters/SearchFilter/@Concepts", "First;Second")]
		public void MergedDocument(string method, string xpath, string expected)
		{
			// Values are joined with spaces, so "First Second" stands for two nodes.
			Assert.Equal(expected, string.Join(" ", Select(method, xpath)));
		}

		[Fact]
		public void GetTopicsForConceptsGivesOutputRelativeUrls()
		{
			// Install.htm is expected twice, one url per matching Topic, with duplicates kept.
			Assert.Equal(new[] { "Content/Welcome.htm", "Content/Install.htm", "Content/Install.htm" }, Select("GetTopicsForConcepts?concepts=FirstKSecond", "/Topics/Urls/Url/@Source"));
			Assert.Empty(Select("GetTopicsForConcepts?concepts=Unknown", "/Topics/Urls/Url"));
		}

		[Fact]
		public void GetSubsystemsFollowsSortOrderThenTheRest()
		{
			// Guide is expected before Api, the reverse of the ordinal order in which Load
			// collects the folders.
			Assert.Equal(new[] { "AutoMerge/Guide/Guide.mcwebhelp", "AutoMerge/Api/Api.mcwebhelp" }, Select("GetSubsystems", "/HelpSystem/Subsystems/Url/@Source"));
		}

		[Fact]
		public void GetSearchResultsRanksTopicsWithAbstracts()
		{
			XmlNodeList _Results = mHost.Call("GetSearchResults?searchString=widget&filterName=").SelectNodes("/SearchResults/Result");
			XmlElement _First = (XmlElement)_Results[0];
			// Rank is compared as text, and AbstractText arrives in escape form, with %20 for a
			// space and %26 for "&".
			Assert.Equal(new[] { "3", "Install.htm", "/Content/Install.htm", "Install", "How%20to%20install%20a%20widget%20%26%20more" }, new[] { "Rank", "Filename", "Link", "Title", "AbstractText" }.Select(_First.GetAttribute));
			// Results are expected in descending Rank.
			Assert.Equal(new[] { "3", "2", "1", "1" }, _Results.Cast<XmlElement>().Select(_Result => _Result.GetAttribute("Rank")));
			Assert.Equal("Guide%20A%20guide%20to%20each%20widget%20and%20widget%20set.", ((XmlElement)_Results[1]).GetAttribute("AbstractText"));
		}

		[Fact]
		public void GetSearchResultsRules()
		{
			string _Results = "/SearchResults/Result/@Link";
			// Resources and unsearchable topics stay out; a subsystem's and the external folder's come back.
			Assert.Equal(new[] { "/AutoMerge/Guide/Content/Guide.htm", "/Content/Install.htm", "/Content/Welcome.htm", "/Extra/Extra.htm" }, Select("GetSearchResults?searchString=widget&filterName=null", _Results).OrderBy(_Link => _Link));
			Assert.Equal(new[] { "/Content/Install.htm" }, Select("GetSearchResults?searchString=widget&filterName=Both", _Results));
			// A word found nowhere gives no Result elements.
			Assert.Empty(Select("GetSearchResults?searchString=nowhere&filterName=", _Results));
		}

		private Host mHost;
	}
}
