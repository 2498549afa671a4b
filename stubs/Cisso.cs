// Stand-in for the Indexing Service's query objects (Cisso), which exist only on old Windows: it reads
// the files under the query's scopes, evaluates the query on each and returns the rows as a DataTable.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Cisso
{
	public class CissoUtilClass
	{
		public void AddScopeToQuery(object query, string path, string depth)
		{
			((CissoQueryClass)query).mScopes[path] = (depth == "deep");
		}
	}

	/// <summary>
	/// Query: restrictions joined by AND, OR, NOT and parentheses: "#Prop pattern" (wildcards * and ?),
	/// "@Prop value" (equal) and "$contents "phrase"" (any of its words occurs; its count is the Rank).
	/// </summary>
	public class CissoQueryClass
	{
		public string Query { get; set; }

		/// <summary>
		/// Catalog is stored but never read in this stub, unlike the Indexing Service, which
		/// answers from the named catalog's index.
		/// </summary>
		public string Catalog { get; set; }

		public string SortBy { get; set; }

		public string Columns { get; set; }

		public void DefineColumn(string definition)
		{
			// Only the friendly name before "=" is kept in this stub, and values come from
			// matching HTML meta tags, unlike the Indexing Service, which maps the name to the
			// property set given after "=".
			mDefined.Add(definition.Split('=')[0].Trim());
		}

		public object CreateRecordset(string type)
		{
			DataTable _Table = (new DataTable());
			foreach (string _Column in Columns.Split(',').Select(_Name => _Name.Trim()))
			{
				_Table.Columns.Add(_Column, (_Column == "Rank") ? typeof(int) : typeof(string));
			}

			foreach (KeyValuePair<string, bool> _Scope in mScopes.Where(_Pair => Directory.Exists(_Pair.Key)))
			{
				foreach (string _Path in Directory.GetFiles(_Scope.Key, "*", _Scope.Value ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
				{
					ReadProperties(_Path);
					mPosition = 0;
					mRank = 0;
					if (Or())
					{
						Add("Rank", mRank.ToString());
						DataRow _Row = _Table.NewRow();
						foreach (DataColumn _Column in _Table.Columns)
						{
							_Row[_Column] = (mProperties.ContainsKey(_Column.ColumnName) ? (object)mProperties[_Column.ColumnName][0] : DBNull.Value);
						}

						_Table.Rows.Add(_Row);
					}
				}
			}

			_Table.DefaultView.Sort = (SortBy.Replace("[d]", " DESC").Replace("[a]", " ASC"));

			return (_Table.DefaultView.ToTable());
		}

		private void ReadProperties(string path)
		{
			string _Html = File.ReadAllText(path);
			mText = (HttpUtility.HtmlDecode(Regex.Replace(Regex.Replace(_Html, "<[^>]*>", " "), @"\s+", " ")).Trim());
			mProperties.Clear();
			Add("FileName", Path.GetFileName(path));
			Add("Path", path);
			Add("VPath", (HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') + path.Substring(HttpRuntime.AppDomainAppPath.TrimEnd('/', '\\').Length)).Replace('\\', '/'));
			Add("DocTitle", HttpUtility.HtmlDecode(Regex.Match(_Html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value));
			// In this stub, Characterization is just the first 200 characters of the text with
			// tags removed, unlike the Indexing Service, which generates a summary of the
			// document.
			Add("Characterization", mText.Substring(0, Math.Min(200, mText.Length)));
			foreach (Match _Meta in Regex.Matches(_Html, "<meta name=\"([^\"]*)\" content=\"([^\"]*)\"", RegexOptions.IgnoreCase))
			{
				if (mDefined.Contains(_Meta.Groups[1].Value))
				{
					Add(_Meta.Groups[1].Value, _Meta.Groups[2].Value);
				}
			}
		}

		private void Add(string name, string value)
		{
			if (!(mProperties.ContainsKey(name)))
			{
				mProperties[name] = (new List<string>());
			}

			mProperties[name].Add(value);
		}

		// Each rule parses all of its operands, so that a whole query is read for every file.
		private bool Or()
		{
			bool _Result = And();
			while (Accept(@"OR\b") != null)
			{
				_Result |= And();
			}

			return (_Result);
		}

		private bool And()
		{
			bool _Result = Not();
			while (Accept(@"AND\b") != null)
			{
				_Result &= Not();
			}

			return (_Result);
		}

		private bool Not()
		{
			if (Accept(@"NOT\b") != null)
			{
				return (!(Not()));
			}

			if (Accept(@"\(") != null)
			{
				bool _Result = Or();
				Accept(@"\)");

				return (_Result);
			}

			Match _Restriction = Accept("([#@$])(\\w+)\\s+(?:\"((?:[^\"]|\"\")*)\"|([^)]*))");
			if (_Restriction == null)
			{
				throw (new FormatException("Query syntax error at " + mPosition + ": " + Query));
			}

			string _Value = _Restriction.Groups[4].Value.Trim();
			List<string> _Values;
			if (!(mProperties.TryGetValue(_Restriction.Groups[2].Value, out _Values)))
			{
				_Values = (new List<string>() { "" });
			}

			switch (_Restriction.Groups[1].Value)
			{
				case "#":
					Regex _Pattern = (new Regex("^" + Regex.Escape(_Value.Replace('\\', '/')).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
					return (_Values.Any(_Each => _Pattern.IsMatch(_Each.Replace('\\', '/'))));
				case "@":
					return (_Values.Any(_Each => string.Equals(_Each, _Value, StringComparison.OrdinalIgnoreCase)));
				default:
					int _Count = 0;
					foreach (Match _Word in Regex.Matches(_Restriction.Groups[3].Value.Replace("\"\"", "\""), @"\w+"))
					{
						_Count += Regex.Matches(mText, @"\b" + Regex.Escape(_Word.Value) + @"\b", RegexOptions.IgnoreCase).Count;
					}

					mRank += _Count;
					return (_Count > 0);
			}
		}

		private Match Accept(string pattern)
		{
			Match _Match = Regex.Match(Query.Substring(mPosition), @"^\s*(?:" + pattern + ")", RegexOptions.IgnoreCase);
			if (!(_Match.Success))
			{
				return (null);
			}

			mPosition += _Match.Length;

			return (_Match);
		}

		internal Dictionary<string, bool> mScopes = (new Dictionary<string, bool>());
		private HashSet<string> mDefined = (new HashSet<string>(StringComparer.OrdinalIgnoreCase));
		private Dictionary<string, List<string>> mProperties = (new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase));
		private string mText;
		private int mPosition;
		private int mRank;
	}
}
