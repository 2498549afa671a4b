/*
 * Serves a help system's navigation and search data as web methods, each returning an XmlDocument.
 * The constructor works out the output folder in both physical and virtual form from the current
 * request and loads the first *.mcwebhelp file there into mHelpSystem, which every web method then
 * reads. Most methods ask the help system to auto-merge one kind of file and load the merged file
 * into a new document. Search goes to a Windows Search SQL query on Vista or later, otherwise to
 * an indexing-service query built with the Cisso classes. Both search paths add external search
 * folders and filter concepts, and emit <Result> elements whose abstract can be replaced from the
 * merged search index database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Data.Common;
using System.Xml;
using System.Xml.XPath;
using B3.CoreKit;
using B3.HelpViewerKit;
using B3.IndexingBaseKit;
using B3.WebServiceKit;
using B3.XmlKit;
using Cisso;
using Microsoft.JScript;
using OrderedHashSetOfString = B3.CoreKit.OrderedHashSet<string>;

namespace Service.WebHelpPlus
{
	[WebService(Namespace = "http://madcapsoftware.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	public class WebHelpPlus
		: DualWebService
	{
		public override string Title
		{
			get
			{
				return ("Service.WebHelpPlus");
			}
		}

		public override string Company
		{
			get
			{
				return ("TorbeTra Software");
			}
		}

		/// <summary>
		/// Needs an active HTTP request, because Context.Request supplies the paths the folders are
		/// derived from.
		/// </summary>
		public WebHelpPlus()
			: base()
		{
			// ToFolder is applied twice to the physical path here and likewise to the virtual path
			// below, so the two fields name the same folder in both address spaces; Windows Search
			// results depend on that pairing to turn indexed file paths back into virtual links.
			mOutputFolder
				= (new Url
				(
				Context.Request.PhysicalPath, UrlParseOptions.None, UriKind.RelativeOrAbsolute
				)).ToFolder().ToFolder();
			mOutputFolderVirtualPath
				= (new Url
				(
				Context.Request.FilePath, UrlParseOptions.None, UriKind.RelativeOrAbsolute
				)).ToFolder().ToFolder();

			// If several help files are found, only the first is loaded; if none is found,
			// mHelpSystem is left as constructed and every web method still calls into it.
			UrlList _Files = FileSystem.Shared.CollectFiles
				(mOutputFolder, "*.mcwebhelp");
			if (_Files.Count
				> 0)
			{
				mHelpSystem.Load(_Files[0]);
			}
		}

		/// <summary>
		/// Nulling mHelpSystem after disposing it makes a second Dispose(true) skip the release.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (mHelpSystem
					!= null)
				{
					mHelpSystem.Dispose();
					mHelpSystem = null;
				}
			}

			base.Dispose(disposing);
		}

		[WebMethod]
		public XmlDocument GetToc()
		{
			// AutoMergeToc yields the URL of a merged file, which is loaded into a fresh document;
			// the index, glossary, concepts and browse sequence methods follow the same pattern.
			IUrl _FileName = mHelpSystem.AutoMergeToc();

			XmlDocument _Result = (new XmlDocument());
			XmlDocumentWrapper.Load(_Result, _FileName);

			return (_Result);
		}

		[WebMethod]
		public XmlDocument GetIndex()
		{
			IUrl _FileName = mHelpSystem.AutoMergeIndex();

			XmlDocument _Result = (new XmlDocument());
			XmlDocumentWrapper.Load(_Result, _FileName);

			return (_Result);
		}

		[WebMethod]
		public XmlDocument GetSearchResults(string searchString,
			  				    string filterName)
		{
			// The platform check alone picks the back end; both produce the same <SearchResults>
			// shape, so callers see no difference.
			if (GlobalVariables.IsWindowsVistaOrUp)
			{
				return (GetSearchResultsWindowsSearch(searchString, filterName));
			}
			else
			{
				return (GetSearchResultsIndexingService(searchString, filterName));
			}
		}

		private XmlDocument GetSearchResultsIndexingService(string searchString,
			    					string filterName)
		{
			IUrl _IndexFileName = mHelpSystem.AutoMergeSearch();
			IndexDatabase _IndexDatabase = (new IndexDatabase());
			_IndexDatabase.Load(_IndexFileName);

			// The filter set is loaded into the shared SearchFilterSetFile before GetConcepts is
			// called below; when there is no filters file, GetConcepts reads whatever that object
			// already holds.
			IUrl _SearchFiltersFileName = mHelpSystem.AutoMergeSearchFilters();
			if (_SearchFiltersFileName != null)
			{
				mHelpSystem.SearchFilterSetFile.Load(_SearchFiltersFileName);
			}

			XmlDocument _Result = new XmlDocument();
			_Result.InnerXml = ("<SearchResults />");
			XmlNode _SearchResults = _Result.DocumentElement;

			using (OleDbDataAdapter _DataAdapter = new OleDbDataAdapter())
			using (DataSet _DataSet = (new DataSet("IndexServerResults")))
			{
				// Get a collection of the supplementary (i.e. external) search folders
				UrlList _ExternalSearchFolders = mHelpSystem.GetExternalSearchFolders();

				CissoQueryClass _Query = (new CissoQueryClass());

				StringBuilder _QuerySB = new StringBuilder();
				// Exclusion terms come first, so support files, resources, glossary files and the
				// SearchFolders list never appear in results even if they match.
				_QuerySB.Append
				("(NOT #TorbeTraSearchable false) ");
				_QuerySB.Append
				("AND (NOT #VPath *\\content\\skinsupport\\*)");
				_QuerySB.Append
				("AND (NOT #VPath *\\content\\resources\\*)");
				_QuerySB.Append
				("AND (NOT #VPath *\\content\\glossary.xml)");
				_QuerySB.Append
				("AND (NOT #VPath *\\content\\glossary.js)");
				_QuerySB.Append
				("AND (NOT #VPath *\\autosearch\\SearchFolders.xml)");

				// This clause opens a parenthesis that is closed only after the external folders
				// are appended, so each folder adds an OR alternative inside the same group; for
				// an external folder /Docs/Extra the text becomes " OR (#VPath *\Docs\Extra\*)".
				_QuerySB.Append
				("AND ((#VPath *\\content\\*) OR (#VPath *\\autosearch\\*)");

				if (_ExternalSearchFolders.Count
					    > 0)
				{
					foreach (IUrl _ExternalSearchFolder in _ExternalSearchFolders)
					{
						_QuerySB.AppendFormat
						(" OR (#VPath *{0}\\*)", _ExternalSearchFolder.ToString().Replace('/', '\\'));
					}
				}

				_QuerySB.Append
				(")");

				// A filter name of the literal string "null" is treated like no filter. Each
				// concept adds its own AND term, so a result must carry every concept of the
				// filter.
				if (!(string.IsNullOrEmpty(filterName))
					    && (filterName
					    != "null"))
				{
					StringList _Concepts = mHelpSystem.SearchFilterSetFile.GetConcepts(filterName);
					if (_Concepts
						   != null)
					{
						foreach (string _Concept in _Concepts)
						{
							_QuerySB.AppendFormat
							(" AND (@TorbeTraConcept {0})", _Concept);
						}
					}
				}

				// The user text goes in last as a free-text contents restriction, ANDed with
				// everything built above.
				_QuerySB.AppendFormat
				(" AND ({0})", ToIndexingServiceFreeText(searchString));
				_Query.Query = (_QuerySB.ToString());
				// These column definitions register the two property names the query string refers
				// to, so the query can filter on them.
				_Query.DefineColumn
				("TorbeTraSearchable = d1b5d3f0-c0b3-11cf-9a92-00a0c908dbf1 TorbeTraSearchable");
				_Query.DefineColumn
				("TorbeTraConcept = d1b5d3f0-c0b3-11cf-9a92-00a0c908dbf1 TorbeTraConcept");
				// The catalog name comes from the CatalogName attribute of the help system root,
				// defaulting to "Web".
				_Query.Catalog = XmlNodeWrapper.GetAttributeString
				(mHelpSystem.Root, "CatalogName", "Web");
				_Query.SortBy = ("Rank[d]");
				_Query.Columns = ("Rank, FileName, Path, VPath, DocTitle, Characterization");

				CissoUtilClass _Util = (new CissoUtilClass());

				// Include <OutputFolder>\content
				_Util.AddScopeToQuery(_Query, mOutputFolder.AddFolder("Content").ToFileSystemPath(), "deep");

				// Include <OutputFolder>\automerge
				_Util.AddScopeToQuery(_Query, mOutputFolder.AddFolder("AutoMerge").ToFileSystemPath(), "deep");

				// Include <OutputFolder>\autosearch
				_Util.AddScopeToQuery(_Query, mOutputFolder.AddFolder("AutoSearch").ToFileSystemPath(), "deep");

				// Include <OutputFolder>\subsystems
				_Util.AddScopeToQuery(_Query, mOutputFolder.AddFolder("Subsystems").ToFileSystemPath(), "deep");

				// Include any locations that are referenced in the additional search locations file.
				foreach (IUrl _ExternalSearchFolder in _ExternalSearchFolders)
				{
					string _FullPath = Server.MapPath(_ExternalSearchFolder.ToString());
					_Util.AddScopeToQuery(_Query, _FullPath, "deep");
				}

				// The recordset is filled into the data set under the name "IndexServerResults";
				// Tables[0] below is that single table.
				Object _Recordset = _Query.CreateRecordset("nonsequential");

				_DataAdapter.Fill(_DataSet, _Recordset, "IndexServerResults");

				foreach (DataRow _DataRow in _DataSet.Tables[0].Rows)
				{
					// A missing or unreadable rank becomes -1 rather than failing the row.
					int _Rank = Value.GetIntValue(_DataRow["Rank"], -1);
					String _Title = Value.GetStringValue(_DataRow["DocTitle"]);
					String _Abstract = Value.GetStringValue(_DataRow["Characterization"]);

					String _FileName = Value.GetStringValue(_DataRow["FileName"]);

					// This is the full file system location of the result
					String _Path = Value.GetStringValue(_DataRow["Path"]);

					String _VPath = Value.GetStringValue(_DataRow["VPath"]);
					// The Link attribute is built from the virtual path converted to file system
					// form, not from the physical Path column.
					String _FileSystemPath = (new Url(_VPath, UrlParseOptions.None, UriKind.RelativeOrAbsolute)).ToFileSystemPath();

					// The physical path made relative to the output folder and prefixed with "/"
					// is the key into the index database; if ToRelative yields Content/a.htm, the
					// lookup key is /Content/a.htm.
					IUrl _Url = (new Url(_Path, UrlParseOptions.None, UriKind.RelativeOrAbsolute)).ToRelative(mOutputFolder);

					IUrl _AbstractLookupUrl = (new Url("/" + _Url.ToString(),
						UrlParseOptions.None, UriKind.RelativeOrAbsolute));

					// An abstract from the index database takes precedence over the
					// characterization returned by the query; null leaves the query's text in
					// place.
					String _NewAbstract = _IndexDatabase.GetAbstractText(_AbstractLookupUrl);
					if (_NewAbstract
						   != null)
					{
						_Abstract = (_NewAbstract);
					}

					XmlNode _SearchResult = XmlNodeWrapper.AddChild(_SearchResults, "Result", false);
					XmlNodeWrapper.SetAttribute(_SearchResult, "Rank", _Rank);
					XmlNodeWrapper.SetAttributeString(_SearchResult, "Filename", _FileName);
					// Link and abstract are passed through the JScript escape function, and empty
					// values are written as empty strings instead of being escaped.
					XmlNodeWrapper.SetAttributeString(_SearchResult, "Link",
							  (String.IsNullOrEmpty(_FileSystemPath) ?
						      string.Empty
						    : GlobalObject.escape(_FileSystemPath)));
					XmlNodeWrapper.SetAttributeString(_SearchResult, "Title", _Title);
					XmlNodeWrapper.SetAttributeString(_SearchResult, "AbstractText",
						  (String.IsNullOrEmpty(_Abstract) ?
						  string.Empty
						    : GlobalObject.escape(_Abstract)));
				}
			}

			return (_Result);
		}

		private XmlDocument GetSearchResultsWindowsSearch(string searchString, string filterName)
		{
			IUrl _IndexFileName = mHelpSystem.AutoMergeSearch();

			IndexDatabase _IndexDatabase = (new IndexDatabase());
			
			_IndexDatabase.Load(_IndexFileName);

			IUrl _SearchFiltersFileName = mHelpSystem.AutoMergeSearchFilters();
			if (_SearchFiltersFileName != null)
			{
				mHelpSystem.SearchFilterSetFile.Load(_SearchFiltersFileName);
			}

			XmlDocument _Result = (new XmlDocument());
			_Result.InnerXml = ("<SearchResults />");
			XmlNode _SearchResults = _Result.DocumentElement;

			// Opens the Windows Search OLE DB provider; connection and command are disposed by the
			// using blocks even when the query throws.
			using (OleDbConnection _Connection = (new OleDbConnection("provider=Search.CollatorDSO.1;EXTENDED PROPERTIES=\"Application=Windows\"")))
			{
				_Connection.Open();

				using (OleDbCommand _Command = _Connection.CreateCommand())
				{
					// Placeholders: {0} is the escaped search text, {1} to {4} the four fixed
					// folder scopes, {5} extra SCOPE alternatives, {6} extra path alternatives and
					// {7} the concept terms; fragments left null format as empty strings.
					string _Template =
					@"
SELECT System.Title, System.FileName, System.ItemPathDisplay, System.Search.Rank, System.Search.AutoSummary
FROM SystemIndex
WHERE FREETEXT('{0}')
    AND (SCOPE='{1}' OR SCOPE='{2}' OR SCOPE='{3}' OR SCOPE='{4}' {5})
    AND (CONTAINS(System.ItemPathDisplay, '\\Content\\') OR CONTAINS(System.ItemPathDisplay, '\\AutoSearch\\') {6})
    AND NOT CONTAINS(System.ItemPathDisplay, '\\Content\\SkinSupport\\') AND NOT CONTAINS(System.ItemPathDisplay, '\\Content\\Resources\\') AND NOT CONTAINS(System.ItemPathDisplay, '\\Content\\Glossary.xml') AND NOT CONTAINS(System.ItemPathDisplay, '\\Content\\Glossary.js') AND NOT CONTAINS(System.ItemPathDisplay, '\\AutoSearch\\SearchFolders.xml')
    {7}
ORDER BY System.Search.Rank DESC
";

					// Scopes use the file: form with forward slashes, so a folder
					// C:\site\Help\Content becomes file:C:/site/Help/Content.
					string _Content = "file:" + mOutputFolder.AddFolder("Content").ToFileSystemPath().Replace('\\', '/');
					string _AutoMerge = "file:" + mOutputFolder.AddFolder("AutoMerge").ToFileSystemPath().Replace('\\', '/');
					string _AutoSearch = "file:" + mOutputFolder.AddFolder("AutoSearch").ToFileSystemPath().Replace('\\', '/');
					string _Subsystems = "file:" + mOutputFolder.AddFolder("Subsystems").ToFileSystemPath().Replace('\\', '/');

					string _ScopeFragment = null;
					string _PathFragment = null;

					UrlList _ExternalSearchFolders = mHelpSystem.GetExternalSearchFolders();

					Dictionary<IUrl, IUrl> _ExternalFolders = new Dictionary<IUrl, IUrl>();

					if (_ExternalSearchFolders.Count
						    > 0)
					{
						StringBuilder _ScopeFragments = new StringBuilder();
						StringBuilder _PathFragments = new StringBuilder();

						foreach (IUrl _ExternalSearchFolder in _ExternalSearchFolders)
						{
							// Build a plain old string path to the folder
							string _FullPath = Server.MapPath(_ExternalSearchFolder.ToString());
							// The trailing backslash limits the LIKE prefix to paths inside the
							// folder; for /Docs/Extra mapped to D:\Docs\Extra the fragments become
							// SCOPE='file:D:/Docs/Extra/' and LIKE 'D:\Docs\Extra\%'.
							_FullPath
								+= ("\\");

							// Build a Windows Search formatted string path to the folder
							string _FullWindowsSearchPath = "file:" + _FullPath.Replace('\\', '/');

							// Add to both our query fragments
							_ScopeFragments.AppendFormat
							(" OR SCOPE='{0}'", _FullWindowsSearchPath);
							_PathFragments.AppendFormat
							(" OR System.ItemPathDisplay LIKE '{0}%'", _FullPath);

							// Record this folder and its corresponding virtual URL in our dictionary
							_ExternalFolders.Add(new Url(_FullPath, UrlParseOptions.None, UriKind.RelativeOrAbsolute), _ExternalSearchFolder);
						}

						_ScopeFragment = _ScopeFragments.ToString();
						_PathFragment = _PathFragments.ToString();
					}

					string _ConceptsPart = null;

					if (!(string.IsNullOrEmpty(filterName))
						    && (filterName
						    != "null"))
					{
						// Each concept of the filter becomes an ANDed equality test on
						// System.Keywords.
						StringList _Concepts = mHelpSystem.SearchFilterSetFile.GetConcepts(filterName);
						if (_Concepts
							   != null)
						{
							StringBuilder _ConceptsPartBuilder = new StringBuilder();

							foreach (string _Concept in _Concepts)
							{
								_ConceptsPartBuilder.AppendFormat
								(" AND (System.Keywords='{0}')", _Concept);
							}

							_ConceptsPart = _ConceptsPartBuilder.ToString();
						}
					}

					// Only the search text passes through EscapeQueryLiteral; its quotes are
					// doubled so it cannot close the FREETEXT literal.
					string _FullQuery = string.Format(_Template,
						EscapeQueryLiteral(searchString), _Content, _AutoMerge, _AutoSearch, _Subsystems, _ScopeFragment, _PathFragment, _ConceptsPart);
					_Command.CommandText = _FullQuery;

					using (OleDbDataReader _Reader = _Command.ExecuteReader())
					{
						while (_Reader.Read())
						{
							int _Rank = _Reader.GetInt32(_Reader.GetOrdinal("System.Search.Rank"));
							String _FileName = _Reader.GetString(_Reader.GetOrdinal("System.FileName"));
							// Using "as String" turns a DBNull summary into null instead of
							// throwing.
							String _Abstract = _Reader.GetValue(_Reader.GetOrdinal("System.Search.AutoSummary")) as String;

							IUrl _AbsoluteResultPath = new Url(_Reader.GetString(_Reader.GetOrdinal("System.ItemPathDisplay")),
								UrlParseOptions.None, UriKind.RelativeOrAbsolute);

							IUrl _OutputFolderRelativeVirtualUrl = null;
							// Results under the output folder are rebased onto the virtual output
							// folder and may get their abstract from the index database; all other
							// results are mapped through the external folder table.
							if (mOutputFolder.IsPrefixOf(_AbsoluteResultPath))
							{
								// We answered with something relative to our folder.  Because we're inside a Web Service, we need to
								// emit fully-qualified virtual URLs so they don't become mangled, so we need to convert the path
								// back relative and then make it virtual.
								IUrl _OutputFolderRelativePath
									= _AbsoluteResultPath.ToRelative(mOutputFolder);

								// Combining the virtual output folder with the relative path gives
								// a rooted virtual URL, so a link does not depend on the service's
								// own location.
								_OutputFolderRelativeVirtualUrl
									= new Url(mOutputFolderVirtualPath,
									_OutputFolderRelativePath);

								// Same lookup key form as the indexing-service path: "/" plus the
								// path relative to the output folder.
								IUrl _AbstractLookupUrl = new Url("/" + _OutputFolderRelativePath.ToString(),
									UrlParseOptions.None, UriKind.RelativeOrAbsolute);

								string _NewAbstract = _IndexDatabase.GetAbstractText(_AbstractLookupUrl);
								if (_NewAbstract
									   != null)
								{
									_Abstract = _NewAbstract;
								}
							}
							else
							{
								// This is from an external folder.  Find the corresponding virtual URL by mapping the
								// correct result.
								foreach (KeyValuePair<IUrl, IUrl> _Pair in _ExternalFolders)
								{
									IUrl _PathBase = _Pair.Key;
									IUrl _UrlBase = _Pair.Value;

									if (_PathBase.IsPrefixOf(_AbsoluteResultPath))
									{
										// Found it
										IUrl _RelativePath
											= _AbsoluteResultPath.ToRelative(_PathBase);
										_OutputFolderRelativeVirtualUrl
											= new Url(_UrlBase, _RelativePath);
										break;
									}
								}
							}

							string _Link = _OutputFolderRelativeVirtualUrl.ToString();
							string _Title = null;

							// A DBNull title leaves _Title null.
							if (!(_Reader.IsDBNull(_Reader.GetOrdinal("System.Title"))))
							{
								_Title = _Reader.GetString(_Reader.GetOrdinal("System.Title"));
							}

							XmlNode _SearchResult = XmlNodeWrapper.AddChild(_SearchResults, "Result", false);
							XmlNodeWrapper.SetAttribute(_SearchResult, "Rank", _Rank);
							XmlNodeWrapper.SetAttributeString(_SearchResult, "Filename", _FileName);
							XmlNodeWrapper.SetAttributeString(_SearchResult, "Link",
								  (String.IsNullOrEmpty(_Link) ?
							      string.Empty
							    : GlobalObject.escape(_Link)));
							XmlNodeWrapper.SetAttributeString(_SearchResult, "Title", _Title);
							XmlNodeWrapper.SetAttributeString(_SearchResult, "AbstractText",
								  (String.IsNullOrEmpty(_Abstract) ?
								  string.Empty
								    : GlobalObject.escape(_Abstract)));
						}
					}
				}
			}

			return (_Result);
		}

		/// <summary>
		/// Wraps the text in a quoted $contents phrase with inner quotes doubled: he said "hi"
		/// becomes $contents "he said ""hi""", and null becomes $contents "".
		/// </summary>
		private static string ToIndexingServiceFreeText(string value)
		{
			return ("$contents \""
				+ (value ?? string.Empty).Replace("\"", "\"\"")
				+ "\"");
		}

		/// <summary>
		/// Doubles single quotes for SQL literals, so O'Brien becomes O''Brien; null stays null,
		/// which string.Format renders as an empty string.
		/// </summary>
		private static string EscapeQueryLiteral(string value)
		{
			return (value == null
				? null
				: value.Replace("'", "''"));
		}

		[WebMethod]
		public XmlDocument GetGlossary()
		{
			IUrl _FileName = mHelpSystem.AutoMergeGlossary();

			XmlDocument _File = (new XmlDocument());
			XmlDocumentWrapper.Load(_File, _FileName);

			return (_File);
		}

		[WebMethod]
		public XmlDocument GetConcepts()
		{
			IUrl _FileName = mHelpSystem.AutoMergeConcepts();

			XmlDocument _File = (new XmlDocument());
			XmlDocumentWrapper.Load(_File, _FileName);

			return (_File);
		}

		[WebMethod]
		public XmlDocument GetTopicsForConcepts(String concepts)
		{
			// The concepts argument is turned into a StringList with the constructor arguments
			// shown, and the topics collected for those concepts are written under <Topics> as a
			// "Urls" list, with mOutputFolder passed to SetUrlList.
			StringList _Concepts = (new StringList(concepts, 'K', false));

			UrlList _Topics = mHelpSystem.CollectTopicsForAutoMergedConcepts(_Concepts);

			XmlDocument _Result = (new XmlDocument
			()
			  {
				InnerXml = ("<Topics />")
			  }
			);
			XmlNodeWrapper.SetUrlList
			(_Result.DocumentElement, _Topics, "Urls", mOutputFolder);

			return (_Result);
		}

		[WebMethod]
		public XmlDocument GetSearchFilters()
		{
			// Returns null when the help system has no search filters file, so callers must handle
			// an empty response.
			IUrl _FileName = mHelpSystem.AutoMergeSearchFilters();
			if (_FileName
				   == null)
			{
				return (null);
			}

			XmlDocument _File = (new XmlDocument());
			XmlDocumentWrapper.Load(_File, _FileName);

			return (_File);
		}

		[WebMethod]
		public XmlDocument GetBrowseSequences()
		{
			IUrl _FileName = mHelpSystem.AutoMergeBrowseSequences();

			XmlDocument _File = (new XmlDocument());
			XmlDocumentWrapper.Load(_File, _FileName);

			return (_File);
		}

		[WebMethod]
		public XmlDocument GetSubsystems()
		{
			IUrl _FileSystemAutoMergeFolderUrl = mOutputFolder.AddFolder("AutoMerge");
			IUrl _FileSystemAutoMergeSortOrderUrl = _FileSystemAutoMergeFolderUrl.AddFile("SortOrder.xml");

			// Every subfolder of AutoMerge is a candidate subsystem, identified by its folder
			// name.
			OrderedHashSetOfString _FoundFolders = (new OrderedHashSetOfString(FileSystem.Shared.CollectFolders
			(_FileSystemAutoMergeFolderUrl).ToFileNameStringList()));
			OrderedHashSetOfString _SortOrder = (new OrderedHashSetOfString());

			if (_FileSystemAutoMergeSortOrderUrl.DoesFileExist())
			{
				XPathDocument _File = new XPathDocument
				(_FileSystemAutoMergeSortOrderUrl.ToString());
				foreach (XPathNavigator _Item in _File.CreateNavigator().Select("/SortOrder/Item"))
				{
					_SortOrder.Add(_Item.Value);
				}

				// Items named in SortOrder.xml that have no matching folder are dropped here, so
				// the order file cannot add subsystems.
				_SortOrder.IntersectWith(_FoundFolders);
			}

			// Folders not named in SortOrder.xml are added after the listed ones; with no order
			// file, the found folders are used as collected. For items B, X, A and folders A, B,
			// C, X is dropped and C is added after B and A.
			_SortOrder.UnionWith(_FoundFolders);

			UrlList _Files = (new UrlList());
			foreach (string _Subsystem in _SortOrder)
			{
				// Each subsystem folder may contribute any number of help files, including none.
				_Files.AddRange(FileSystem.Shared.CollectFiles
				(_FileSystemAutoMergeFolderUrl.AddFolder(_Subsystem), "*.mcwebhelp"));
			}

			XmlDocument _Result = (new XmlDocument(){InnerXml = ("<HelpSystem />")});
			XmlNodeWrapper.SetUrlList
			(_Result.DocumentElement, _Files, "Subsystems", mOutputFolder);

			return (_Result);
		}
		
		/// <summary>
		/// Created with the service instance; the constructor loads it and Dispose releases it.
		/// </summary>
		private HelpSystem mHelpSystem = (new HelpSystem());
		/// <summary>
		/// Physical output folder: the base for search scopes, relative result paths and the
		/// AutoMerge folder.
		/// </summary>
		private IUrl mOutputFolder;
		/// <summary>
		/// Virtual counterpart of mOutputFolder, used to build links for Windows Search results.
		/// </summary>
		private IUrl mOutputFolderVirtualPath;
	}
}
