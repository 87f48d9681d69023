// Does the host's part, and no more: reads mails from standard input (one a line, tab-separated
// From, To, CC, Subject, then attachment file names), hands them to the plug-in as the host does
// and prints what it returns for each item with its fields.
using System;
using System.Linq;
using System.Reflection;

using Harmonie.SDK;

namespace Example
{
	public static class Program
	{
		private static readonly string[] MailFieldNames = { "From", "To", "CC", "Subject" };

		public static void Main()
		{
			WrappedList list = new WrappedList();
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] columns = line.Split('\t');
				UploadMailData mail = new UploadMailData();
				for (int i = 0; i < MailFieldNames.Length; ++i)
				{
					mail.Fields[MailFieldNames[i]] = new MetaDataValue(i < columns.Length ? columns[i] : "");
				}
				mail.DestinationName = (mail.Fields["Subject"] as MetaDataValue).Value + ".msg";
				for (int i = MailFieldNames.Length; i < columns.Length; ++i)
				{
					mail.Attachments.Add(new UploadAttachmentData { DestinationName = columns[i] });
				}
				list.Add(mail);
			}

			Type handlerType = Assembly.Load("AutoPDFSave").GetTypes().First(type => type.IsDefined(typeof(UploadOperationAttribute), false));
			UploadOperationHandler handler = (UploadOperationHandler)Activator.CreateInstance(handlerType);
			handler.init(null, list.Count > 1);
			handler.onBeforeUpload(list);

			foreach (IUploadItemData item in list)
			{
				UploadAction action = handler.onBeforeUpload(item);
				IUploadAttachmentData attachment = item as IUploadAttachmentData;
				Console.WriteLine("{0} {1} {2}{3}", action, attachment == null ? "mail" : "attachment", item.DestinationName, attachment == null ? "" : " " + attachment.OverwriteAction);
				foreach (string name in item.Fields.Keys.Cast<string>().OrderBy(name => name, StringComparer.Ordinal))
				{
					MetaDataValue value = item.Fields[name] as MetaDataValue;
					Console.WriteLine("\t{0}={1}", name, value == null ? "" : value.Value);
				}
			}
		}
	}
}
