/*
 * Loads a help system's main XML file and then, recursively, every .mcwebhelp file in each
 * AutoMerge subfolder, which builds a tree of subsystems. Each AutoMerge call walks that tree
 * depth-first, this system before its subsystems, and reads the file named by the root attribute
 * of the same name. It rewrites every Link in that file relative to the top system's folder and
 * appends the root's children into one document. That document is saved in a temporary folder,
 * created on first need and deleted by Dispose. Load must run first, because every other member
 * depends on mFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using B3.CoreKit;
using B3.XmlKit;

namespace B3.HelpViewerKit
{
	/// <summary>
	/// A help system loaded from its .mcwebhelp file, with the subsystems found under its AutoMerge folder.
	/// </summary>
	public class HelpSystem
		: IDisposable
	{
		public XmlElement Root
		{
			get
			{
				return (mDocument.DocumentElement);
			}
		}

		public SearchFilterSetFile SearchFilterSetFile
		{
			get
			{
				return (mSearchFilterSetFile);
			}
		}

		/// <summary>
		/// Each subsystem runs Load itself, so nested AutoMerge folders become subsystems of
		/// subsystems. Folders and files come in ordinal order, and a folder holding two .mcwebhelp
		/// files gives two subsystems.
		/// </summary>
		public void Load(IUrl url)
		{
			XmlDocumentWrapper.Load(mDocument, url);
			// For "h/Main.mcwebhelp", mFolder becomes "h/".
			mFolder = url.ToFolder();
			foreach (IUrl _Folder in FileSystem.Shared.CollectFolders(mFolder.AddFolder("AutoMerge")))
			{
				foreach (IUrl _File in FileSystem.Shared.CollectFiles(_Folder, "*.mcwebhelp"))
				{
					HelpSystem _Subsystem = (new HelpSystem());
					_Subsystem.Load(_File);
					mSubsystems.Add(_Subsystem);
				}
			}
		}

		public IUrl AutoMergeToc()
		{
			return (AutoMerge("Toc"));
		}

		public IUrl AutoMergeIndex()
		{
			return (AutoMerge("Index"));
		}

		public IUrl AutoMergeSearch()
		{
			return (AutoMerge("Search"));
		}

		public IUrl AutoMergeSearchFilters()
		{
			return (AutoMerge("SearchFilters"));
		}

		public IUrl AutoMergeGlossary()
		{
			return (AutoMerge("Glossary"));
		}

		public IUrl AutoMergeConcepts()
		{
			return (AutoMerge("Concepts"));
		}

		public IUrl AutoMergeBrowseSequences()
		{
			return (AutoMerge("BrowseSequences"));
		}

		/// <summary>
		/// If no system names an existing Concepts file, AutoMerge gives null, the document stays
		/// empty and the result is empty. The merged Links are already relative to mFolder, so
		/// AddFile on mFolder rebuilds them.
		/// </summary>
		public UrlList CollectTopicsForAutoMergedConcepts(StringList concepts)
		{
			XmlDocument _Document = (new XmlDocument());
			XmlDocumentWrapper.Load(_Document, AutoMergeConcepts());

			UrlList _Result = (new UrlList());
			foreach (XmlNode _Topic in _Document.SelectNodes("/Concepts/Concept/Topic"))
			{
				// One url is added per matching Topic, so a topic listed under two requested
				// concepts comes back twice.
				if (concepts.Contains(XmlNodeWrapper.GetAttributeString(_Topic.ParentNode, "Term", null)))
				{
					_Result.Add(mFolder.AddFile(XmlNodeWrapper.GetAttributeString(_Topic, "Link", "")));
				}
			}

			return (_Result);
		}

		public UrlList GetExternalSearchFolders()
		{
			IUrl _File = mFolder.AddFolder("AutoSearch").AddFile("SearchFolders.xml");
			XmlDocument _Document = (new XmlDocument());
			// When the file is missing, a null url leaves the document empty, so the result is an
			// empty list.
			XmlDocumentWrapper.Load(_Document, (_File.DoesFileExist() ? _File : null));

			UrlList _Result = (new UrlList());
			foreach (XmlNode _Source in _Document.SelectNodes("/SearchFolders/Url/@Source"))
			{
				_Result.Add(new Url(_Source.Value, UrlParseOptions.None, UriKind.Relative));
			}

			return (_Result);
		}

		public void Dispose()
		{
			// Nulling the field makes a second Dispose do nothing.
			if (mTempFolder != null)
			{
				Directory.Delete(mTempFolder.ToFileSystemPath(), true);
				mTempFolder = null;
			}
		}

		/// <summary>
		/// Appends the children of the named file of this system, then of each subsystem, to the first
		/// file found, saves the result in this system's temporary folder and returns its url.
		/// </summary>
		private IUrl AutoMerge(string name)
		{
			XmlDocument _Result = null;
			// _Result stays null when neither this system nor any subsystem names a file that
			// exists.
			Merge(name, mFolder, ref _Result);
			if (_Result == null)
			{
				return (null);
			}

			if (mTempFolder == null)
			{
				// The GUID gives each system its own folder, and the trailing "/" makes the url a
				// folder.
				mTempFolder = (new Url(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/", UrlParseOptions.None, UriKind.Absolute));
				Directory.CreateDirectory(mTempFolder.ToFileSystemPath());
			}

			// A repeated call with the same name overwrites the file from the earlier call.
			IUrl _FileName = mTempFolder.AddFile(name + ".xml");
			_Result.Save(_FileName.ToFileSystemPath());

			return (_FileName);
		}

		/// <summary>
		/// masterFolder is passed down unchanged, so nested Links end up relative to the top
		/// folder: "Content/Api.htm" in "h/AutoMerge/Api/" becomes "AutoMerge/Api/Content/Api.htm"
		/// relative to "h/".
		/// </summary>
		private void Merge(string name, IUrl masterFolder, ref XmlDocument result)
		{
			string _Link = XmlNodeWrapper.GetAttributeString(Root, name, null);
			IUrl _File = ((_Link == null) ? null : mFolder.AddFile(_Link));
			// A missing file is skipped, but the subsystems below are still merged.
			if ((_File != null) && _File.DoesFileExist())
			{
				XmlDocument _Document = (new XmlDocument());
				XmlDocumentWrapper.Load(_Document, _File);
				// "//@Link" matches Link attributes at any depth.
				foreach (XmlNode _Attribute in _Document.SelectNodes("//@Link"))
				{
					_Attribute.Value = (mFolder.AddFile(_Attribute.Value).ToRelative(masterFolder).ToString());
				}

				if (result == null)
				{
					// The first file found supplies the root element and its attributes; later
					// files add only children.
					result = (_Document);
				}
				else
				{
					foreach (XmlNode _Node in _Document.DocumentElement.ChildNodes)
					{
						// ImportNode is needed because the nodes belong to another document.
						result.DocumentElement.AppendChild(result.ImportNode(_Node, true));
					}
				}
			}

			foreach (HelpSystem _Subsystem in mSubsystems)
			{
				_Subsystem.Merge(name, masterFolder, ref result);
			}
		}

		private XmlDocument mDocument = (new XmlDocument());
		private IUrl mFolder;
		private IUrl mTempFolder;
		private List<HelpSystem> mSubsystems = (new List<HelpSystem>());
		private SearchFilterSetFile mSearchFilterSetFile = (new SearchFilterSetFile());
	}

	/// <summary>
	/// The search filters file: each SearchFilter's Name and its Concepts, separated by ";".
	/// </summary>
	public class SearchFilterSetFile
	{
		/// <summary>
		/// Until Load runs, GetConcepts gives null for every name.
		/// </summary>
		public void Load(IUrl url)
		{
			mDocument = (new XmlDocument());
			XmlDocumentWrapper.Load(mDocument, url);
		}

		public StringList GetConcepts(string name)
		{
			if (mDocument != null)
			{
				foreach (XmlNode _Filter in mDocument.SelectNodes("/SearchFilters/SearchFilter"))
				{
					// The first filter whose Name matches exactly, with case counting, wins.
					if (XmlNodeWrapper.GetAttributeString(_Filter, "Name", null) == name)
					{
						// "First;Second" gives "First" and "Second"; a filter with no Concepts
						// gives an empty list.
						return (new StringList(XmlNodeWrapper.GetAttributeString(_Filter, "Concepts", ""), ';', false));
					}
				}
			}

			// Null separates an unknown filter from a filter that has no concepts.
			return (null);
		}

		private XmlDocument mDocument;
	}
}
