/*
 * Reads and updates participant records in the BETEILIGTE table and its related address,
 * communication, contact and case tables, and runs the login and invitation flow for them. A
 * single shared instance holds no state of its own; every method works through the SqlBaseEnv
 * passed in, usually by setting a command with InitCmd and then executing it. Invite stores a
 * fresh GUID and code and clears the login, and ActivateUser later checks them, sets username and
 * salted hash, and commits. Get is the base loader that the list and complex lookups build on.
 */
using System;
using System.Collections.Generic;
using Velvitra.Ralmevo.Dto;
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Utils;
using System.Text;

namespace Velvitra.Ralmevo.Data
{
	public class Beteiligte
	{
		private static readonly Beteiligte _instance;
		/// <summary>
		/// The static constructor creates the single instance once, and the private constructor
		/// keeps other code from creating more.
		/// </summary>
		static Beteiligte() 
		{
			_instance = new Beteiligte();
		}

		public static Beteiligte Instance
		{
			get { return _instance; }
		}

		private Beteiligte()
		{
		}

		public int GetBetNr(SqlBaseEnv v, string strUserName, string strPwHash)
		{
			// Compares the stored hash directly with the hash given, so the caller must pass
			// exactly the value held in OAHASH; when ExecInt yields no value the result is -1.
			return v.InitCmd("select BETNR from BETEILIGTE where ADVONETUSER=:1 and OAHASH=:2",
				v.CCmdArg(strUserName),
				v.CCmdArg(strPwHash)).
			ExecInt() ?? -1;
		}

		public int GetBetNrByPW(SqlBaseEnv v, string strUserName, string strPw)
		{
			// MakeHash salts at random, so the stored hash is verified rather than compared.
			object[] ao = v.InitCmd("select BETNR, OAHASH from BETEILIGTE where ADVONETUSER=:1", v.CCmdArg(strUserName)).ExecVector();
			// A missing user (null vector) and a wrong password both give -1, so callers cannot
			// tell them apart.
			return ao != null && Security.VerifyHash(strPw, ao[1] as string) ? (int)ao[0] : -1;
		}

		public void ActivateUser(SqlBaseEnv v, int nBetNr, string strGuid, string strCode, string strUsername,
			string strPassword, DateTime dtMin)
		{
			// The username must not belong to any other participant; reusing one's own current
			// name is allowed because BETNR!=:2 leaves the row itself out.
			if (v.InitCmd("select count(*) from BETEILIGTE where ADVONETUSER=:1 and BETNR!=:2",
				    v.CCmdArg(strUsername), v.CCmdArg(nBetNr)).ExecInt() > 0)
			{
				throw new InvalidOperationException("Der Benutzername existiert bereits.");
			}

			// The GUID, code and BETNR must all match, and the invitation must be no older than
			// dtMin, for example an invitation time a day before dtMin makes the count 0 and
			// throws.
			if (v.InitCmd("select count (*) from BETEILIGTE where BETNR=:1 and OAINVITATIONGUID=:2 and OAINVITATIONCODE=:3 and OAINVITATIONTIME>=:4",
				v.CCmdArg(nBetNr), v.CCmdArg(strGuid), v.CCmdArg(strCode), v.CCmdArg( dtMin)).ExecInt().GetValueOrDefault() ==0)
			{
				throw new InvalidOperationException("Falsche Aktivierungs-Id / falscher Aktivierungs-Code oder der Aktivierungscode wurde vor dem " +
				                                    dtMin.ToShortDateString() + " erstellt.");
			}

			// Clearing the invitation columns makes the same GUID and code unusable a second time,
			// and ADVONETPASS is cleared as the login moves to OAHASH.
			const string sql = "update BETEILIGTE set OAINVITATIONGUID=NULL, OAINVITATIONCODE=NULL, OAINVITATIONTIME=NULL, ADVONETPASS=NULL, " +
			                            "ADVONETUSER=:1, OAHASH=:2 where BETNR=:3";
			v.InitCmd(sql,
				v.CCmdArg(strUsername),
				v.CCmdArg(Security.MakeHash(strPassword)),
				v.CCmdArg(nBetNr)).ExecNonQuery();
			// Commit comes only after both checks and the update have succeeded, so a thrown check
			// leaves nothing written.
			v.Commit();
		}

		public void Invite(SqlBaseEnv v, int nBetNr, out string strGuid, out string strCode, out string strMailAddress, out string strAnrede)
		{
			strGuid = null;
			strCode = null;
			strMailAddress = null;
			strAnrede = null;

			// Fails early on a schema without the invitation columns, before anything is read or
			// changed.
			if (!v.ColumnExists("BETEILIGTE", "OAINVITATIONCODE"))
			{
				throw new InvalidOperationException("Spalte OAINVITATIONCODE existiert nicht.");
			}

			var b = Get(v, nBetNr);

			// ExecScalar takes the first matching row, so the address flagged KOMM_OA with the
			// lowest KOMM_LFD wins; then EmailGesch (code 4) and Email (code 8) from Get are tried
			// in turn.
			const string sqlComm = "select TLF from KOMMUNIKATION where BETNR=:1 and KOMM_OA = 1 order by KOMM_LFD";
			strMailAddress = v.InitCmd(sqlComm, v.CCmdArg(nBetNr)).ExecScalar() as string;
			if (String.IsNullOrEmpty(strMailAddress))
			{
				strMailAddress = b?.EmailGesch;
			}
			if (String.IsNullOrEmpty(strMailAddress))
			{
				strMailAddress = b?.Email;
			}
			if (String.IsNullOrEmpty(strMailAddress))
			{
				throw new ApplicationException( "Zu dem Beteiligten konnte keine Mail-Adresse gefunden werden.");
			}

			strAnrede = b?.BAnrede;
			if (String.IsNullOrEmpty(strAnrede))
			{
				strAnrede = "Sehr geehrte Damen und Herren,";
			}

			// Generate the new invitation data
			strGuid = Guid.NewGuid().ToString("N");
			// The code is the first four bytes of a second new GUID, each written as two lowercase
			// hex digits, for example byte 10 becomes "0a", which always gives 8 characters.
			var guidCode = Guid.NewGuid();
			var guidBytes = guidCode.ToByteArray();
			var codeBuilder = new StringBuilder(8);
			for (int i = 0; i < 4; i++)
			{
				codeBuilder.Append(guidBytes[i].ToString("x2"));
			}
			strCode = codeBuilder.ToString();
			// Clearing ADVONETUSER, ADVONETPASS and OAHASH blocks the old login until ActivateUser
			// runs; this method does not commit the update.
			const string sqlUpdate = "update BETEILIGTE set ADVONETUSER=NULL, ADVONETPASS=NULL, OAHASH=NULL, OAINVITATIONTIME=sysdatetime, OAINVITATIONGUID=:1, OAINVITATIONCODE=:2 where BETNR=:3";
			v.InitCmd(sqlUpdate, v.CCmdArg(strGuid), v.CCmdArg(strCode), v.CCmdArg(nBetNr)).ExecNonQuery();
		}

		/// <summary>
		/// Trimming happens only when both parts are present, so " Anna " and "Berg " become "Anna
		/// Berg", while an empty first name returns the last name untrimmed.
		/// </summary>
		public string BuildBetaktName(string strVorname, string strName)
		{
			if (String.IsNullOrEmpty(strVorname))
			{
				return strName;
			}
			if (String.IsNullOrEmpty(strName))
			{
				return strVorname;
			}
			return strVorname.Trim() + " " + strName.Trim();
		}

		public BeteiligterComplex getBeteiligterComplex(SqlBaseEnv v, int nBetNr)
		{
			var result = Get(v, nBetNr);
			if ( result == null)
			{
				return null;
			}
			// The three lists are assigned only when they have entries; when a list is empty, that
			// member of BeteiligterComplex is left untouched.
			var bc = new BeteiligterComplex( result);
			var arrKpe = getKontaktpersonen(v, nBetNr).ToArray();
			if ( arrKpe.Length > 0)
			{
				bc.kontaktpersonen = arrKpe;
			}
			var arrKom = getKommunikationen(v, nBetNr).ToArray();
			if ( arrKom.Length > 0)
			{
				bc.kommunikation = arrKom;
			}
			var arrBet = getBeteiligungen(v, nBetNr).ToArray();
			if ( arrBet.Length > 0)
			{
				bc.beteiligungen = arrBet;
			}
			return bc;
		}

		public Beteiligter Get(SqlBaseEnv v, int nBetNr)
		{
			// The inner join with address ADNR=1 means a participant without that address row
			// gives null, just as an unknown BETNR does.
			const string sql = @"select b.VORNAME, b.NAME, a.STRASSE, a.PLZ, a.ORT, a.ANSCHRIFT, b.TITEL, b.ANREDE, b.BANREDE, b.ROWID
					from BETEILIGTE b, ADRESSE a where b.BETNR=a.BETNR and a.ADNR=1 and b.BETNR = :1";
			var r = v.InitCmd(sql,
				v.CCmdArg(nBetNr)).ExecVector();
			if (r == null)
			{
				return null;
			}

			var b = new Beteiligter
			{
				Art = null,
				BetNr = nBetNr,
				Vorname = r[0] as string,
				Name = r[1] as string,
				Strasse = r[2] as string,
				Plz = r[3] as string,
				Ort = r[4] as string,
				Anschrift = r[5] as string,
				Titel = r[6] as string,
				Anrede = r[7] as string,
				BAnrede = r[8] as string,
				RowId = r[9] as string
			};

			// The one-element list lets the single record reuse the batch filler for its phone,
			// fax, mail and web fields.
			var kpl = new List<Beteiligter>(1) { b };
			FillKommunikation(v, kpl);

			return b;
		}

		/// <summary>
		/// The command is prepared once with a dummy argument 0, and its first parameter is then
		/// set to each participant's BETNR before each run.
		/// </summary>
		private void FillKommunikation( SqlBaseEnv v, IEnumerable<Beteiligter> epb, bool bFavorit = false)
		{
			const string sql = "select TLF, KOMM_KZ from KOMMUNIKATION where BETNR=:1";
			var sqlFinal = bFavorit ? sql + " and FAVORIT=1" : sql;
			v.InitCmd(sqlFinal, v.CCmdArg(0));
			foreach (var pb in epb)
			{
				v[0].Value = pb.BetNr;
				v.ExecReader((rec, bReset) =>
					 {
						 var tlf = rec[0] as string;
						 var kz = rec[1];
						 // Only KOMM_KZ values of type short from 1 to 8 are mapped, and others
						 // are skipped; with no ORDER BY, when several rows share a code the last
						 // one read overwrites the earlier ones.
						 if (kz is short)
						 {
							 switch ((short)kz)
							 {
								 case 1:
									 pb.TelGesch = tlf;
									 break;
								 case 2:
									 pb.FaxGesch = tlf;
									 break;
								 case 3:
									 pb.Mobil = tlf;
									 break;
								 case 4:
									 pb.EmailGesch = tlf;
									 break;
								 case 5:
									 pb.Internet = tlf;
									 break;
								 case 6:
									 pb.TelPrivat = tlf;
									 break;
								 case 7:
									 pb.FaxPrivat = tlf;
									 break;
								 case 8:
									 pb.Email = tlf;
									 break;
							 }
						 }
						 return true;
					 });
			}
		}

		public List<Beteiligter> getBeteiligte(SqlBaseEnv v, string strWhere, int limit = 0, int offset = 0)
		{
			var result = new List<Beteiligter>();
			string tables = " BETEILIGTE ";
			string join = "";
			string offsetCond = "";
			// ADRESSE is joined only when the filter mentions ADRESSE.ORT, and DISTINCT keeps a
			// participant with several matching addresses from appearing twice.
			if (strWhere.Contains("ADRESSE.ORT"))
			{
				tables = " BETEILIGTE, ADRESSE ";
				if (String.IsNullOrEmpty(strWhere))
				{
					join = " BETEILIGTE.BETNR = ADRESSE.BETNR ";
				}
				else
				{
					join = " AND BETEILIGTE.BETNR = ADRESSE.BETNR ";
				}
			}
			// With the descending sort this pages by key: offset 500 with limit 20 returns the 20
			// highest BETNR values below 500, and the last BETNR of one page serves as the next
			// offset.
			if (offset > 0)
			{
				if (String.IsNullOrEmpty(strWhere + join))
				{
					offsetCond = " BETEILIGTE.betnr < " + offset.ToString();
				}
				else
				{
					offsetCond = " AND BETEILIGTE.betnr < " + offset.ToString();
				}
			}

			var sql = "select DISTINCT BETEILIGTE.BETNR from " + tables;
			sql += String.IsNullOrEmpty(strWhere + join + offsetCond) ? "" : " where " + strWhere + join + offsetCond;
			sql += " order by BETEILIGTE.BETNR desc";

			var r = v.InitCmd(sql).ExecReader();
			var b = new List<int?>();
			// All ids are collected before any Get call, since Get issues its own commands on the
			// same v; limit 0 means no cap.
			while (r.Read())
			{
				b.Add(r[0] as int?);
				if (limit > 0 && b.Count >= limit)
				{
					break;
				}
			}

			// fill info
			foreach (var i in b)
			{
				// Null and non-positive ids are skipped, and ids whose Get returns null are
				// dropped, so the result can be shorter than the id list.
				if (i > 0)
				{
					var bet = Get(v, i ?? 0);
					if (bet != null)
					{
						result.Add(bet);
					}
				}
			}
			return result;
		}

		public List<BetAkt> getBetAkt(SqlBaseEnv v, int nNr)
		{
			var result = new List<BetAkt>();
			const string sql = @"select BETNR, ART, STELLUNG, NAME, EBENE, LFD, MASTER, ROWID 
					from BETAKT b where NR = :1 and not exists (select 1 from advonet_hidebet where nr = :2 and betnr = b.betnr) order by lfd";
			// nNr is passed twice because the query has two placeholders; the subquery hides the
			// participants listed in advonet_hidebet for this case.
			var r = v.InitCmd(sql, v.CCmdArg(nNr), v.CCmdArg(nNr)).ExecReader();
			while (r.Read())
			{
				var b = new BetAkt();
				b.betnr = r[0] as int?;
				b.art = r[1] as string;
				b.stellung = r[2] as string;
				b.name = r[3] as string;
				b.ebene = r[4] as short?;
				b.lfd = r[5] as int?;
				b.master = r[6] as int?;
				b.rowid = r[7] as string;
				b.nr = nNr;
				result.Add(b);
			}

			// fill info
			foreach (var ba in result)
			{
				// A null betnr is looked up as 0, and when no participant is found beteiligter is
				// set to null.
				var bet = getBeteiligterComplex(v, ba.betnr ?? 0);
				ba.beteiligter = bet;
			}

			return result;
		}


		public List< Kontaktperson> getKontaktpersonen( SqlBaseEnv v, int nBetNr)
		{
			var result = new List<Kontaktperson>();
			// The display name is built as an optional title, then the first name if present, then
			// the last name; the address used is the lowest ADNR valid today, and contacts without
			// such an address drop out of the join.
			var sql = @"select distinct m.rowid, m.mitnr, @if( @isna( b.titel ), '', b.titel || ' ' ) || @if( @isna( b.vorname ), b.name, b.vorname || ' ' ||  b.name ), abteilung, position, kommentar, strasse, plz, ort
                        from f_mitarbeiter m, beteiligte b, adresse a 
                        where m.betnr = :1 and b.betnr = m.mitnr and a.betnr=m.mitnr and a.adnr = (select min(adnr) from adresse where betnr = m.mitnr and ( gueltig_bis >= sysdate or gueltig_bis is null )  and ( gueltig_von <= sysdate or gueltig_von is null) )";
			var r = v.InitCmd( sql, v.CCmdArg(nBetNr)).ExecReader();
			while (r.Read())
			{
				var b = new Kontaktperson();
				b.rowid = r[0] as string;
				b.mitnr = r[1] as int?;
				b.name = r[2] as string;
				b.abteilung = r[3] as string;
				b.position = r[4] as string;
				b.bemerkung = r[5] as string;
				b.strasse = r[6] as string;
				b.plz = r[7] as string;
				b.ort = r[8] as string;
				result.Add(b);
			}

			return result;
		}

		public List< Kommunikation> getKommunikationen( SqlBaseEnv v, int nBetNr)
		{
			var result = new List<Kommunikation>();
			var sql = @"select k.rowid, k.id, k.tlf, v.verbindungsart from kommunikation k, verbindungsart v 
                                       where k.komm_kz=v.kz and betnr = :1 order by komm_lfd";
			var r = v.InitCmd(sql, v.CCmdArg(nBetNr)).ExecReader();
			while (r.Read())
			{
				var b = new Kommunikation();
				b.RowId = r[0] as string;
				b.Id = r[1] as int?;
				b.TLF = r[2] as string;
				b.Art = r[3] as string;
				b.BetNr = nBetNr;
				result.Add(b);
			}

			return result;
		}

		public List<Beteiligung> getBeteiligungen(SqlBaseEnv v, int nBetNr)
		{
			var result = new List<Beteiligung>();
			// One row is returned per case the participant is linked to, newest case number first.
			var r = v.InitCmd("select DISTINCT B.ART, B.NR, A.AZ, A.RUBRUM, A.REFERAT, A.ABLAGE, A.WEGEN from BETAKT B, AKTEN A where B.BETNR = :1 AND B.NR = A.NR ORDER BY B.NR DESC",
				v.CCmdArg(nBetNr)).ExecReader();
			while (r.Read())
			{
				var b = new Beteiligung();
				b.BetNr = nBetNr;
				b.BeteiligtenArt = r[0] as string;
				b.Akte.Nr = SqlBaseHelper.ToInt(r[1]);
				b.Akte.Az = r[2] as string;
				b.Akte.Rubrum = r[3] as string;
				b.Akte.Referat = r[4] as string;
				b.Akte.Ablage = r[5] as short?;
				b.Akte.Wegen = r[6] as string;
				result.Add(b);
			}

			return result;
		}
	}
}
