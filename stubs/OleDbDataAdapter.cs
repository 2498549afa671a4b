// Stand-in for System.Data.OleDb.OleDbDataAdapter, whose every call throws under Mono: Fill copies the
// Cisso stand-in's recordset (a DataTable) into the DataSet. This source type wins over System.Data's.
namespace System.Data.OleDb
{
	public sealed class OleDbDataAdapter
		: IDisposable
	{
		public int Fill(DataSet dataSet, object recordset, string srcTable)
		{
			DataTable _Table = ((DataTable)recordset).Copy();
			_Table.TableName = (srcTable);
			dataSet.Tables.Add(_Table);

			return (_Table.Rows.Count);
		}

		public void Dispose()
		{
		}
	}
}
