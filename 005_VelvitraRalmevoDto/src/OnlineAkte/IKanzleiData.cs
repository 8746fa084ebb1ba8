/*
 * Read-only office settings reached through EMail.Kanzlei: name, sender address and name, Bcc,
 * body text, subject, upload address and file types, and two history-logging options. Every member
 * is a string, including both logging options.
 */
namespace Velvitra.Ralmevo.Dto.OnlineAkte
{
	public interface IKanzleiData
	{
		string Name { get; }

		string EMailAddress { get; }

		string EMailBcc { get; }

		string EMailName { get; }

		string EMailText { get; }

		string EMailSubject { get; }

		string EMailForUpload { get; }

		string LogMailsInHistory { get; }

		string LogMailErrorsInHistory { get; }

		string UploadFileTypes { get; }
	}
}
