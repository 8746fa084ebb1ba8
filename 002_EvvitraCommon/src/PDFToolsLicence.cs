using PdfTools.Pdf2Pdf;

namespace Evvitra.Common
{
	public static class PDFToolsLicence
	{
		private const string _strLicenseKey = "<PDFTOOLS_LICENSE_KEY>";

		static PDFToolsLicence()
		{
			// Registered once, before the first access to LicenseValid reads the licence state.
			License.SetLicenseKey(_strLicenseKey);
		}

		public static bool LicenseValid => License.IsValid;
	}
}
