/*
 * Drives the AutoPDFSave handler the way the host does, against settings written to the registry.
 * Each test writes values under the current-user or local-machine key and creates a handler with
 * init. It passes a list of mails to the list-level onBeforeUpload, then each item to the
 * item-level one, and checks the list, the fields and the overwrite action. xUnit builds a new
 * instance for each test, so Dispose clears both key names in both hives after every test.
 */
using System;

using Harmonie.SDK;

using Microsoft.Win32;

using Xunit;

namespace AutoPDFSave.Tests
{
	// Every test that writes the feature key belongs to this one collection.
	[Collection("Registry")]
	public class AutoPDFSaveTests : IDisposable
	{
		private const string NewKeyName = @"SOFTWARE\Mainsoft\Prefs\AutoAttachmentSave";

		private const string OldKeyName = @"SOFTWARE\Mainsoft\Prefs\AutoPDFSave";

		/// <summary>
		/// Registry.SetValue takes a full path with the hive name, so these join a hive to each key
		/// name.
		/// </summary>
		private const string UserNew = @"HKEY_CURRENT_USER\" + NewKeyName;

		private const string UserOld = @"HKEY_CURRENT_USER\" + OldKeyName;

		private const string MachineOld = @"HKEY_LOCAL_MACHINE\" + OldKeyName;

		public void Dispose()
		{
			foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
			{
				// With false as the second argument, an absent key is not an error, so tests that
				// wrote nothing still dispose cleanly.
				hive.DeleteSubKeyTree(NewKeyName, false);
				hive.DeleteSubKeyTree(OldKeyName, false);
			}
		}

		[Fact]
		public void ListUploadQueuesTheSingleAttachmentOnceInPlaceOfTheMail()
		{
			Configure(UserNew, "acme.com", "SubjectFormat", "DocType,Number,Customer");
			AutoPDFSave handler = Init();
			UploadMailData mail = Mail("billing@acme.com", "inv|123|Acme", "scan.pdf");
			WrappedList list = new WrappedList { mail };

			Assert.True(handler.onBeforeUpload(list));
			// The second call on the same list adds no second copy, as the next assertion shows.
			Assert.True(handler.onBeforeUpload(list));

			Assert.Equal(new[] { mail, mail.Attachments[0] }, list.ToArray());
			foreach (string name in new[] { "Subject", "From", "To", "CC" })
			{
				// Same, not Equal: the attachment holds the mail's own MetaDataValue objects.
				Assert.Same(mail.Fields[name], ((IUploadItemData)list[1]).Fields[name]);
			}
			Assert.Equal("scan.pdf", mail.DestinationName);
			Assert.Equal("False", Field(mail, "--enable--unique-key--"));

			// A later upload holds only its own mails and their attachments.
			UploadMailData next = Mail("billing@acme.com", "inv|124|Acme", "next.pdf");
			WrappedList nextList = new WrappedList { next };
			handler.onBeforeUpload(nextList);
			Assert.Equal(new[] { next, next.Attachments[0] }, nextList.ToArray());
		}

		[Fact]
		public void ItemUploadFillsTheQueuedAttachmentAndSkipsTheMail()
		{
			Configure(UserNew, "acme.com", "SubjectFormat", "DocType,Number,Customer");
			AutoPDFSave handler = Init();
			UploadMailData mail = Mail("billing@acme.com", "inv|123|Acme", "scan.pdf");
			// The list call must come first; it is what prepares the attachment that the item
			// calls below use.
			handler.onBeforeUpload(new WrappedList { mail });
			UploadAttachmentData attachment = (UploadAttachmentData)mail.Attachments[0];

			Assert.Equal(UploadAction.Skip, handler.onBeforeUpload(mail));
			Assert.Equal(UploadAction.Continue, handler.onBeforeUpload(attachment));
			// The subject "inv|123|Acme" is split on '|' and the parts go to the names in order.
			Assert.Equal("inv", Field(attachment, "DocType"));
			Assert.Equal("123", Field(attachment, "Number"));
			Assert.Equal("Acme", Field(attachment, "Customer"));
			Assert.Equal(OverwriteAction.OverwriteExisting, attachment.OverwriteAction);
		}

		[Fact]
		public void OtherMailsAndItemsAreLeftAloneAndContinue()
		{
			Configure(UserNew, "acme.com", "SubjectFormat", "DocType");
			AutoPDFSave handler = Init();
			UploadAttachmentData loose = new UploadAttachmentData { DestinationName = "loose.pdf" };
			loose.Fields["To"] = new MetaDataValue("x@acme.com");
			loose.Fields["Subject"] = new MetaDataValue("inv");
			// Covers a mail with no attachment, one with two, a non-PDF one, another domain, an
			// empty To and an attachment outside any mail.
			WrappedList list = new WrappedList { Mail("x@acme.com", "none"), Mail("x@acme.com", "two", "a.pdf", "b.pdf"), Mail("x@acme.com", "doc", "a.doc"), Mail("x@other.com", "other", "a.pdf"), Mail("", "empty", "a.pdf"), loose };

			handler.onBeforeUpload(list);

			Assert.Equal(6, list.Count);
			foreach (IUploadItemData item in list)
			{
				int fieldCount = item.Fields.Count;
				Assert.Equal(UploadAction.Continue, handler.onBeforeUpload(item));
				Assert.Equal(fieldCount, item.Fields.Count);
				Assert.Null(item.Fields["--enable--unique-key--"]);
			}
		}

		[Fact]
		public void PerUserSettingsAndTheNewKeyNameWin()
		{
			Configure(UserNew, "acme.com", "SubjectFormat", "User");
			Configure(UserOld, "beta.com", "SubjectFormat", "Old");
			Configure(MachineOld, "acme.com", "SubjectFormat", "Machine");
			Configure(MachineOld, "gamma.com", "SubjectFormat", "Old");

			Assert.Equal("x", Field(Upload(Mail("x@acme.com", "x", "a.pdf")), "User"));
			// beta.com exists only under the current user's old key, yet its mail is left alone.
			Assert.Null(Upload(Mail("x@beta.com", "x", "a.pdf")));
			// gamma.com exists only under the machine's old key, and it is used.
			Assert.Equal("x", Field(Upload(Mail("x@gamma.com", "x", "a.pdf")), "Old"));
		}

		[Theory]
		[InlineData("False")]
		[InlineData(null)]
		public void FeatureOffConfiguresNothing(string featureState)
		{
			Registry.SetValue(UserNew + @"\acme.com", "SubjectFormat", "DocType");
			if (null != featureState)
			{
				// In the null case the key still exists, because the SetValue above creates it,
				// but it has no default value.
				Registry.SetValue(UserNew, "", featureState);
			}

			Assert.Null(Upload(Mail("x@acme.com", "inv", "a.pdf")));
		}

		[Fact]
		public void AccountValuesAndTheirDefaults()
		{
			Configure(UserNew, "acme.com", "SubjectFormat", "DocType,Number,Customer");
			// "maybe" is not "False", and the mail below still gets OverwriteExisting.
			Configure(UserNew, "beta.com", "SubjectFormat", "DocType", "AddressType", "Bcc", "OverwriteExisting", "maybe");
			Configure(UserNew, "delta.com", "SubjectFormat", "A,B", "AddressType", "From", "FileExtension", "doc", "SubjectDelimeter", ";|", "OverwriteExisting", "False");
			UploadMailData deltaMail = Mail("x@other.com", "1;2|3", "a.doc");
			deltaMail.Fields["From"] = new MetaDataValue("boss@delta.com");

			UploadAttachmentData acme = Upload(Mail("x@acme.com", "inv|1", "scan.PDF"));
			UploadAttachmentData delta = Upload(deltaMail);

			Assert.Equal("inv", Field(acme, "DocType"));
			Assert.Equal("1", Field(acme, "Number"));
			// "inv|1" has two parts for three names, so Customer is never set.
			Assert.Null(Field(acme, "Customer"));
			Assert.Equal(OverwriteAction.OverwriteExisting, acme.OverwriteAction);
			Assert.Equal(OverwriteAction.OverwriteExisting, Upload(Mail("x@beta.com", "inv", "a.pdf")).OverwriteAction);
			// The delimiter string ";|" acts as two single characters: "1;2|3" gives 1, 2 and 3,
			// and with only A and B named, the 3 is dropped.
			Assert.Equal("1", Field(delta, "A"));
			Assert.Equal("2", Field(delta, "B"));
			Assert.Equal(OverwriteAction.Default, delta.OverwriteAction);
		}

		[Fact]
		public void DocumentTypeFormatWinsOverTheAccountFormat()
		{
			Configure(UserNew, "acme.com", "SubjectFormat", "DocType,Number");
			// A subkey named after the subject's first part carries its own format; "inv|Acme"
			// uses it and sets Customer.
			Configure(UserNew, @"acme.com\inv", "SubjectFormat", "DocType,Customer");
			// An empty format under crn falls back to the account's format, so "crn|5" sets Number
			// to 5.
			Configure(UserNew, @"acme.com\crn", "SubjectFormat", "");

			Assert.Equal("Acme", Field(Upload(Mail("x@acme.com", "inv|Acme", "a.pdf")), "Customer"));
			Assert.Equal("5", Field(Upload(Mail("x@acme.com", "crn|5", "a.pdf")), "Number"));
		}

		// Turns the feature on under the given key and writes an account's values, each name
		// followed by its value.
		private static void Configure(string featureKey, string account, params string[] namesAndValues)
		{
			// The key's default value is the feature switch; each call sets it again.
			Registry.SetValue(featureKey, "", "True");
			// Names and values must come in pairs, since the loop reads the entry at i + 1.
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				Registry.SetValue(featureKey + @"\" + account, namesAndValues[i], namesAndValues[i + 1]);
			}
		}

		private static AutoPDFSave Init()
		{
			AutoPDFSave handler = new AutoPDFSave();
			handler.init(null, false);
			return handler;
		}

		private static UploadMailData Mail(string to, string subject, params string[] attachmentNames)
		{
			UploadMailData mail = new UploadMailData { DestinationName = subject + ".msg" };
			// From is fixed, so in the tests without an AddressType, the account can only come
			// from the To address.
			mail.Fields["From"] = new MetaDataValue("me@example.org");
			mail.Fields["To"] = new MetaDataValue(to);
			mail.Fields["CC"] = new MetaDataValue("cc@example.org");
			mail.Fields["Subject"] = new MetaDataValue(subject);
			foreach (string name in attachmentNames)
			{
				mail.Attachments.Add(new UploadAttachmentData { DestinationName = name });
			}
			return mail;
		}

		// Uploads one mail as the host does and returns the attachment that took its place, or
		// null when the list was left alone.
		private static UploadAttachmentData Upload(UploadMailData mail)
		{
			// A fresh handler for each upload keeps state from earlier uploads out of the result.
			AutoPDFSave handler = Init();
			WrappedList list = new WrappedList { mail };
			handler.onBeforeUpload(list);
			foreach (IUploadItemData item in list)
			{
				handler.onBeforeUpload(item);
			}
			// A count of 2 means the mail plus the one attachment appended after it.
			return list.Count == 2 ? (UploadAttachmentData)list[1] : null;
		}

		private static string Field(IUploadItemData item, string name)
		{
			// The as cast gives null both for an unset field and for a value of another type.
			MetaDataValue value = item.Fields[name] as MetaDataValue;
			return null == value ? null : value.Value;
		}
	}
}
