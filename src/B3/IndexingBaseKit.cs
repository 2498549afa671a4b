using System;
using System.Collections.Generic;
using System.Xml;
using B3.CoreKit;
using B3.XmlKit;

namespace B3.IndexingBaseKit
{
	/// <summary>
	/// The search database: the abstract text of each topic, keyed by "/" and the topic's Link.
	/// </summary>
	public class IndexDatabase
	{
		public void Load(IUrl url)
		{
			XmlDocument _Document = (new XmlDocument());
			XmlDocumentWrapper.Load(_Document, url);
			foreach (XmlNode _Topic in _Document.SelectNodes("/Search/Topic"))
			{
				mAbstracts["/" + XmlNodeWrapper.GetAttributeString(_Topic, "Link", "")] = XmlNodeWrapper.GetAttributeString(_Topic, "AbstractText", null);
			}
		}

		public string GetAbstractText(IUrl url)
		{
			string _Result;

			return (mAbstracts.TryGetValue(url.ToString(), out _Result) ? _Result : null);
		}

		private Dictionary<string, string> mAbstracts = (new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
	}
}
