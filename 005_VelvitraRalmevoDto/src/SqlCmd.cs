using System.Collections.Generic;
using System.Linq;

namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Database command text together with its typed parameter values.
	/// </summary>
	public class SqlCmd
	{
		#region Properties

		public string Cmd { get; set; }

		public System.Collections.Generic.ICollection<SqlParam> Params { get; set; }

		/// <summary>
		/// If this is set, the nummeric primary key will be requested from this SQL Server table and set to the next index
		/// </summary>
		public string NextIndexTable { get; set; }

		/// <summary>
		/// If this is set, the nummeric primary key will be requested from this SQL Server table and set to the next index
		/// </summary>
		public string NextIndexColumn { get; set; }

		#endregion // Properties


		#region Initialization

		public SqlCmd()
		{ 
			// Starts as an empty list, so Add works without a null check. ICollection.Add on a
			// LinkedList appends at the end, which keeps the parameters in the order they were
			// added.
			Params = new LinkedList<SqlParam>();
		}

		#endregion // Initialization
	}
}
