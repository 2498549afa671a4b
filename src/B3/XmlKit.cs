using System.Globalization;
using System.Xml;
using B3.CoreKit;

namespace B3.XmlKit
{
	public static class XmlDocumentWrapper
	{
		/// <summary>
		/// Loads the file into the document. A null url leaves the document empty.
		/// </summary>
		public static void Load(XmlDocument document, IUrl url)
		{
			if (url != null)
			{
				document.Load(url.ToFileSystemPath());
			}
		}
	}

	public static class XmlNodeWrapper
	{
		public static string GetAttributeString(XmlNode node, string name, string defaultValue)
		{
			XmlAttribute _Attribute = ((node == null) ? null : node.Attributes[name]);

			return ((_Attribute == null) ? defaultValue : _Attribute.Value);
		}

		public static XmlNode AddChild(XmlNode parent, string name, bool prepend)
		{
			XmlNode _Child = parent.OwnerDocument.CreateElement(name);

			return (prepend ? parent.PrependChild(_Child) : parent.AppendChild(_Child));
		}

		public static void SetAttribute(XmlNode node, string name, int value)
		{
			SetAttributeString(node, name, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void SetAttributeString(XmlNode node, string name, string value)
		{
			((XmlElement)node).SetAttribute(name, value);
		}

		/// <summary>
		/// Appends an element with one Url child for each url, its Source made relative to relativeTo.
		/// </summary>
		public static void SetUrlList(XmlNode node, UrlList urls, string name, IUrl relativeTo)
		{
			XmlNode _List = AddChild(node, name, false);
			foreach (IUrl _Url in urls)
			{
				SetAttributeString(AddChild(_List, "Url", false), "Source", _Url.ToRelative(relativeTo).ToString());
			}
		}
	}
}
