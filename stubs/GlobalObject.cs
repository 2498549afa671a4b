// Stand-in for Microsoft.JScript's GlobalObject, which Mono lacks: only escape, as ECMAScript defines it.
using System.Text;

namespace Microsoft.JScript
{
	public static class GlobalObject
	{
		public static string escape(string value)
		{
			StringBuilder _Result = (new StringBuilder());
			foreach (char _Char in value)
			{
				if (((_Char < 128) && char.IsLetterOrDigit(_Char)) || ("@*_+-./".IndexOf(_Char) >= 0))
				{
					_Result.Append(_Char);
				}
				else
				{
					_Result.AppendFormat((_Char < 256) ? "%{0:X2}" : "%u{0:X4}", (int)_Char);
				}
			}

			return (_Result.ToString());
		}
	}
}
