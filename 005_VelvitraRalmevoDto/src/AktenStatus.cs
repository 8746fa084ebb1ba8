/*
 * Three-valued enum whose members take the implicit values 0, 1 and 2.
 */
namespace Velvitra.Ralmevo.Dto
{
	public enum AktenStatus
	{
		Alle, Aktiv, Abgelegt
	}
}
