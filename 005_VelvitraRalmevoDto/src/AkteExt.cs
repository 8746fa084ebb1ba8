namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Notariat defaults to false when it is not set.
	/// </summary>
	public class AkteExt : Akte
	{
		/// <summary>
		/// If false the user that is checked in has a Notariat but isn't allowed to see it
		/// </summary>
		public bool Notariat { get; set; }
	}
}
