/*
 * Plain data holder pairing an integer Nr with its AZ string.
 */
namespace Velvitra.Ralmevo.Data
{
    public class SucheAZResult
    {
        public int Nr { get; set; }
        public string AZ { get; set; }
    }
}
