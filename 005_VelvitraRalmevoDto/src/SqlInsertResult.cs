using System.Linq;

namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Result of an insert: the affected row count and, optionally, the new key.
	/// </summary>
	public class SqlInsertResult
	{
		#region Properties

		public int Rows { get; set; }

		/// <summary>
		/// If it wasn't set to be requested from DB, it's -1
		/// </summary>
		public int NextIndex { get; set; }

		#endregion // Properties


		#region Initialization

		public SqlInsertResult()
		{
			// -1 marks that no next index was requested. Real keys must therefore never be -1.
			NextIndex = -1;
		}

		#endregion // Initialization
	}
}
