/*
 * Registers the embedded Syncfusion license when the class is first used, and reports whether it
 * validates for Windows Forms.
 */
using Syncfusion.Licensing;

namespace Evvitra.Common
{
	public static class SyncFusionLicense
	{
		private const string _strLicenseKey21_2 = "<SYNCFUSION_LICENSE_KEY>";

		static SyncFusionLicense()
		{
			SyncfusionLicenseProvider.RegisterLicense(_strLicenseKey21_2);
		}

		public static bool LicenseValid
		{
			get
			{
				string key;
				// The out key is discarded; only the pass or fail result is returned.
				bool valid = SyncfusionLicenseProvider.ValidateLicense(Platform.WindowsForms, out key);
				return valid;
			}
		}
	}
}
