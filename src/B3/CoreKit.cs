/*
 * Keeps file and folder locations as "/"-separated text, where a folder's text ends with "/", and
 * builds new locations by joining and trimming that text. ToFileSystemPath turns a location back
 * into a platform path for the File and Directory calls. FileSystem lists a folder's files or
 * subfolders in ordinal order and wraps each one as a Url; folders get a trailing "/" so that
 * AddFile lands inside them. OrderedHashSet pairs a HashSet, which decides membership, with a
 * List, which keeps the order in which items were first added. Value converts loosely typed values
 * to int or string, falling back to a default or null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace B3.CoreKit
{
	public enum UrlParseOptions
	{
		None = 0
	}

	public interface IUrl
	{
		IUrl ToFolder();
		IUrl AddFolder(string name);
		IUrl AddFile(string name);
		string ToFileSystemPath();
		IUrl ToRelative(IUrl baseUrl);
		bool IsPrefixOf(IUrl url);
		bool DoesFileExist();
	}

	/// <summary>
	/// A file or folder location kept with "/" separators. A folder ends with "/".
	/// </summary>
	public class Url
		: IUrl
	{
		/// <summary>
		/// Only the text is kept, and options and kind do not affect the result; backslashes become
		/// "/", so "a\b\" becomes "a/b/".
		/// </summary>
		public Url(string url, UrlParseOptions options, UriKind kind)
		{
			mText = (url.Replace('\\', '/'));
		}

		/// <summary>
		/// Exactly one "/" joins the two parts whether or not the base ends with one: "h" or "h/"
		/// joined with "x.htm" both give "h/x.htm".
		/// </summary>
		public Url(IUrl baseUrl, IUrl relativeUrl)
			: this(baseUrl.ToString().TrimEnd('/') + "/" + relativeUrl, UrlParseOptions.None, UriKind.RelativeOrAbsolute)
		{
		}

		public IUrl ToFolder()
		{
			// Trimming first makes a folder give its parent: "a/b/c.htm" gives "a/b/" and "a/b/"
			// gives "a/". Text with no "/" gives "", because LastIndexOf returns -1 and -1 + 1 is
			// 0.
			string _Text = mText.TrimEnd('/');

			return (new Url(_Text.Substring(0, _Text.LastIndexOf('/') + 1), UrlParseOptions.None, UriKind.RelativeOrAbsolute));
		}

		public IUrl AddFolder(string name)
		{
			// The appended "/" marks the result as a folder, so a later AddFile goes inside it.
			return (AddFile(name + "/"));
		}

		public IUrl AddFile(string name)
		{
			return (new Url(this, new Url(name, UrlParseOptions.None, UriKind.Relative)));
		}

		public string ToFileSystemPath()
		{
			// The trailing "/" is dropped, so "a/b/" becomes "a\b" on Windows.
			return (mText.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
		}

		public IUrl ToRelative(IUrl baseUrl)
		{
			// The base's length is cut off only when the base is a prefix; otherwise this url
			// comes back unchanged. With base "/h/", "/h/Content/A.htm" gives "Content/A.htm";
			// with base "/h", it gives "/Content/A.htm".
			return (baseUrl.IsPrefixOf(this) ? new Url(mText.Substring(baseUrl.ToString().Length), UrlParseOptions.None, UriKind.Relative) : this);
		}

		public bool IsPrefixOf(IUrl url)
		{
			// This is a plain case-insensitive text prefix test, not a path-segment test: "/h/a"
			// is a prefix of "/h/ab".
			return (url.ToString().StartsWith(mText, StringComparison.OrdinalIgnoreCase));
		}

		public bool DoesFileExist()
		{
			return (File.Exists(ToFileSystemPath()));
		}

		public override string ToString()
		{
			return (mText);
		}

		private string mText;
	}

	public class UrlList
		: List<IUrl>
	{
		public StringList ToFileNameStringList()
		{
			StringList _Result = (new StringList());
			foreach (IUrl _Url in this)
			{
				// Trimming makes a folder url give its own name: "x/Api/" gives "Api".
				string _Text = _Url.ToString().TrimEnd('/');
				_Result.Add(_Text.Substring(_Text.LastIndexOf('/') + 1));
			}

			return (_Result);
		}
	}

	public class StringList
		: List<string>
	{
		public StringList()
		{
		}

		/// <summary>
		/// When keepEmpty is false, empty parts are dropped: "a;;b;" gives "a" and "b".
		/// </summary>
		public StringList(string value, char separator, bool keepEmpty)
			: base(value.Split(new char[] { separator }, keepEmpty ? StringSplitOptions.None : StringSplitOptions.RemoveEmptyEntries))
		{
		}
	}

	/// <summary>
	/// A set that enumerates its items in the order they were first added.
	/// </summary>
	public class OrderedHashSet<T>
		: IEnumerable<T>
	{
		public OrderedHashSet()
		{
		}

		public OrderedHashSet(IEnumerable<T> items)
		{
			UnionWith(items);
		}

		public void Add(T item)
		{
			// A duplicate is ignored and keeps the position it first had.
			if (mSet.Add(item))
			{
				mItems.Add(item);
			}
		}

		public void IntersectWith(IEnumerable<T> items)
		{
			mSet.IntersectWith(items);
			// The set is filtered first and the list then follows it, so the surviving items keep
			// their insertion order whatever the order of the items argument.
			mItems.RemoveAll(_Item => !(mSet.Contains(_Item)));
		}

		public void UnionWith(IEnumerable<T> items)
		{
			foreach (T _Item in items)
			{
				Add(_Item);
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			return (mItems.GetEnumerator());
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return (GetEnumerator());
		}

		/// <summary>
		/// mItems and mSet hold the same elements; every change goes through both.
		/// </summary>
		private List<T> mItems = (new List<T>());
		private HashSet<T> mSet = (new HashSet<T>());
	}

	public static class GlobalVariables
	{
		public static bool IsWindowsVistaOrUp
		{
			get
			{
				return ((Environment.OSVersion.Platform == PlatformID.Win32NT) && (Environment.OSVersion.Version.Major >= 6));
			}
		}
	}

	public static class Value
	{
		public static int GetIntValue(object value, int defaultValue)
		{
			int _Result;

			// Convert.ToString turns null into "", so null, "abc" and "1.5" all give defaultValue,
			// while "12" gives 12.
			return (int.TryParse(Convert.ToString(value), out _Result) ? _Result : defaultValue);
		}

		public static string GetStringValue(object value)
		{
			// Both null and DBNull give null rather than text.
			return (((value == null) || Convert.IsDBNull(value)) ? null : value.ToString());
		}
	}

	public class FileSystem
	{
		public static readonly FileSystem Shared = (new FileSystem());

		public UrlList CollectFiles(IUrl folder, string pattern)
		{
			return (Collect(folder, _Path => Directory.GetFiles(_Path, pattern), ""));
		}

		public UrlList CollectFolders(IUrl folder)
		{
			return (Collect(folder, Directory.GetDirectories, "/"));
		}

		private UrlList Collect(IUrl folder, Func<string, string[]> list, string suffix)
		{
			UrlList _Result = (new UrlList());
			string _Path = folder.ToFileSystemPath();
			// A missing folder gives an empty list rather than an exception.
			if (Directory.Exists(_Path))
			{
				string[] _Names = list(_Path);
				// The names are sorted ordinally so that callers get the same order whatever order
				// the OS lists them in.
				Array.Sort(_Names, StringComparer.Ordinal);
				foreach (string _Name in _Names)
				{
					// Each name is a path built on _Path, and the Url constructor turns its
					// separators back into "/".
					_Result.Add(new Url(_Name + suffix, UrlParseOptions.None, UriKind.Absolute));
				}
			}

			return (_Result);
		}
	}
}
