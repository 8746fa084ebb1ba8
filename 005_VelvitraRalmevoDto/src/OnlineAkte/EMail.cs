/*
 * Tracks one outgoing e-mail for a participant (BetNr): address, subject, salutation and name,
 * settings reached through IKanzleiData, database and connection strings, and the case files it
 * concerns as nested Akte objects in a dictionary. The send state moves through Sending, Sent and
 * Error, each of which simply overwrites _status. MailStatus renders that state as text and
 * attaches the stored error message only in the Fehler state. AktenString joins the affected files
 * for display using Akte.ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Velvitra.Ralmevo.Dto.OnlineAkte
{
	public class EMail
	{
		#region Private Member

		private string _strAddress;
		private string _strBetreff;
		private string _strAnrede;
		private string _strName;
		private string _strDatabase;
		private string _strConnection;
		private int _nBetNr;
		private IKanzleiData _Kanzlei;
		/// <summary>
		/// An unassigned enum field starts at 0, which is eStatus.Wartet, so a new EMail reports
		/// "Wartet" until a state method runs.
		/// </summary>
		private eStatus _status;
		/// <summary>
		/// Read only while the status is Fehler. A later Sending or Sent call keeps the old text
		/// but hides it from MailStatus.
		/// </summary>
		private string _strMailError;
		/// <summary>
		/// Capacity 4 is only an initial size, and the dictionary grows as needed. Callers choose
		/// the keys, and this type does not tie them to Akte.Nr.
		/// </summary>
		private Dictionary<Int32, Akte> _dictAkten = new Dictionary<Int32, Akte>(4);

		#endregion // Private Member


		#region Public Properties

		public string Address
		{
			get { return _strAddress; }
			set { _strAddress = value; }
		}

		public string Betreff
		{
			get { return _strBetreff; }
			set { _strBetreff = value; }
		}

		public string Anrede
		{
			get { return _strAnrede; }
			set { _strAnrede = value; }
		}

		public string Name
		{
			get { return _strName; }
			set { _strName = value; }
		}

		public IKanzleiData Kanzlei
		{
			get { return _Kanzlei; }
			set { _Kanzlei = value; }
		}

		public string Database
		{
			get { return _strDatabase; }
			set { _strDatabase = value; }
		}

		public string Connection
		{
			get { return _strConnection; }
			set { _strConnection = value; }
		}

		public int BetNr
		{
			get { return _nBetNr; }
			set { _nBetNr = value; }
		}

		/// <summary>
		/// The setter replaces the whole dictionary. Assigning null makes AktenString throw when it
		/// is next read.
		/// </summary>
		public Dictionary<Int32, Akte> Akten
		{
			get { return _dictAkten; }
			set { _dictAkten = value; }
		}

		/// <summary>
		/// Returns a string containing all affected Akten for this EMail.
		/// </summary>
		public string AktenString
		{
			// Appends each Akte's ToString in dictionary enumeration order, putting ", " before
			// every item except the first. For example, two files give "R1   -   A1, R2   -   A2",
			// and an empty dictionary gives an empty string.
			get
			{
				StringBuilder strBuil = new StringBuilder(1024);
				foreach (Akte akte in Akten.Values)
				{
					if (strBuil.Length > 0)
					{
						strBuil.Append(", ");
					}
					strBuil.Append(akte.ToString());
				}
				return strBuil.ToString();
			}
		}

		public string MailStatus
		{
			get
			{
				// Any state other than Fehler prints its enum name, so Versendet gives
				// "Versendet". Fehler adds the stored message, so Error("timeout") yields "Fehler:
				// timeout".
				if (_status != eStatus.Fehler)
				{
					return _status.ToString();
				}
				else
				{
					return "Fehler: " + _strMailError;
				}
			}
		}

		#endregion


		#region Public Methods

		public void Sending()
		{
			_status = eStatus.Versenden;
		}

		public void Sent()
		{
			_status = eStatus.Versendet;
		}

		/// <summary>
		/// Sets the state and the message together so MailStatus stays consistent. A null strError
		/// yields "Fehler: " because string concatenation treats null as empty.
		/// </summary>
		public void Error(string strError)
		{
			_status = eStatus.Fehler;
			_strMailError = strError;
		}

		public bool HasError()
		{
			return _status == eStatus.Fehler;
		}

		#endregion // Public Methods



		#region Sub Classes

		/// <summary>
		/// Nested record for one affected case file. Inside EMail the name Akte resolves to this
		/// type, not to Velvitra.Ralmevo.Dto.Akte.
		/// </summary>
		public class Akte
		{
			#region Private Member

			/// <summary>
			/// Created empty so callers can add history numbers without first assigning a list.
			/// </summary>
			private List<Int32> _listHistoryEntries = new List<Int32>();
			/// <summary>
			///	according to RalmeVo
			/// </summary>
			private string _strAZ;
			/// <summary>
			///	according to RalmeVo
			/// </summary>
			private string _strRubrum;
			/// <summary>
			///	according to RalmeVo
			/// </summary>
			private Int32 _nr;

			#endregion

			#region Public Properties

			public string Rubrum
			{
				get { return _strRubrum; }
				set { _strRubrum = value; }
			}
			public string AZ
			{
				get { return _strAZ; }
				set { _strAZ = value; }
			}
			public Int32 Nr
			{
				get { return _nr; }
				set { _nr = value; }
			}

			public List<Int32> HistoryEntries
			{
				get { return _listHistoryEntries; }
				set { _listHistoryEntries = value; }
			}

			#endregion // public Properties

			public Akte(Int32 nNr, string strAZ, string strRubrum)
			{
				_nr = nNr;
				_strAZ = strAZ;
				_strRubrum = strRubrum;
			}

			/// <summary>
			/// Hashing and equality both use only Nr, so two instances with the same Nr but
			/// different AZ or Rubrum count as the same item in a HashSet or as a dictionary key.
			/// </summary>
			public override int GetHashCode()
			{
				return Nr;
			}

			public override bool Equals(object obj)
			{
				// The as-cast yields null both for null and for non-Akte objects, so both compare
				// unequal.
				Akte akte = obj as Akte;
				if (akte == null)
				{
					return false;
				}
				return Nr == akte.Nr;
			}

			/// <summary>
			/// Produces "Rubrum   -   AZ" with three spaces on each side. A null part appends
			/// nothing, so a null Rubrum gives "   -   AZ".
			/// </summary>
			public override string ToString()
			{
				StringBuilder strbuilder = new StringBuilder(128);
				strbuilder.Append(Rubrum).Append("   -   ").Append(AZ);
				return strbuilder.ToString();
			}
		}


		#endregion // subclasses
		/// <summary>
		/// Values are fixed at 0 to 3. Wartet is 0, so it is the state of every EMail before the
		/// first transition.
		/// </summary>
		public enum eStatus : int
		{
			/// <summary>Wartet	</summary>
			Wartet						= 0,
			/// <summary>Versenden	</summary>
			Versenden					= 1,
			/// <summary>Versendet	</summary>
			Versendet					= 2,
			/// <summary>Fehler	</summary>
			Fehler						= 3
		}
	}
}
