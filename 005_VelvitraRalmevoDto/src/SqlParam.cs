namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Contains a Member of type
	/// System.Data.DbType
	/// http://msdn.microsoft.com/en-us/library/system.data.dbtype.aspx
	/// plus a parameter value
	/// </summary>
	public class SqlParam
	{
		/// <summary>
		/// Defaults to DbType.AnsiString, the enum value 0, when it is not set.
		/// </summary>
		public System.Data.DbType DbType { get; set; }

		public object Value { get; set; }
	}
}
