/*
 * Reads per-account settings from the registry, then, during a list upload, pairs each mail that
 * has exactly one attachment with that attachment when the attachment's extension matches the
 * settings of an account found in the mail's address fields. For a paired mail, the Subject, From,
 * To and CC fields are copied onto the attachment, the mail takes the attachment's destination
 * name, and the attachment is added to the upload list. _uploadData holds these pairs. The
 * per-item handler then splits the attachment's subject into named fields and skips the paired
 * mail. The pairs only take effect if init and the list handler have run before the per-item
 * calls.
 */
using System;

using System.Collections.Generic;

using System.Linq;




using com.mainsoft.utils;

using com.mainsoft.utils.log;



using Harmonie.SDK;



using Microsoft.Win32;



using CultureUtils = com.mainsoft.utils.CultureUtils;



namespace AutoPDFSave

{
	[UploadOperation]

	public class AutoPDFSave : UploadOperationHandler

	{

		/// <summary>
		/// A field name set on each paired mail, with the string form of false as its value.
		/// </summary>
		private const string EnableUniqueEmailNameKey = "--enable--unique-key--";

		private const string RegKeyNameOld = @"SOFTWARE\Mainsoft\Prefs\AutoPDFSave";

		private const string RegKeyNameNew = @"SOFTWARE\Mainsoft\Prefs\AutoAttachmentSave";

		/// <summary>
		/// The key is the account's registry subkey name. It is matched as a case-insensitive
		/// substring of an address field, and the first registration of a name is kept.
		/// </summary>
		private readonly Dictionary<string, Data> _configurationsData = new Dictionary<string, Data>();

		/// <summary>
		/// Maps each paired mail to its single attachment. The list handler clears and rebuilds it,
		/// and the per-item handler checks both its keys and its values.
		/// </summary>
		private readonly Dictionary<IUploadMailData, IUploadAttachmentData> _uploadData = new Dictionary<IUploadMailData, IUploadAttachmentData>();

		# region methods



		public override void init(ISidebar sidebar, bool isMulti)

		{

			// The current user hive is read first, so its accounts win over machine-wide accounts
			// with the same name, because duplicates are skipped below.
			RegistryKey[] keys = { Registry.CurrentUser, Registry.LocalMachine };

			foreach (RegistryKey key in keys)

			{

				try

				{

					// The new key name is preferred, and the old one is used only if the new one
					// is missing in the same hive.
					using (RegistryKey featureKey = (key.OpenSubKey(RegKeyNameNew) ?? key.OpenSubKey(RegKeyNameOld)))

					{

						if (featureKey != null)

						{

							bool featureState;

							// The key's default value switches the feature on. A missing value
							// becomes "False", and an unparseable value leaves featureState false.
							bool.TryParse(featureKey.GetValue(null, false).ToString(), out featureState);

							if (featureState)

							{

								foreach (string account in featureKey.GetSubKeyNames())

								{

									using (RegistryKey accountKey = featureKey.OpenSubKey(account))

									{

										if (_configurationsData.ContainsKey(account)) continue;



										Data accountData = new Data(accountKey);

										_configurationsData[account] = accountData;

										Logger.Debug(string.Format("AutoPDFSave. Data for account {0}: default subject format: {1}. File extension: {2}. Subject delimeter: {3}",

																   account, accountData.SubjectFormatDefault, accountData.FileExtension, accountData.SubjectDelimeter));

									}

								}

							}

						}

						else

						{

							Logger.Debug("AutoPDFSave.init() cannot open feature key under the " + key.Name);

						}

					}

				}

				catch (Exception ex)

				{

					// A failure in one hive is logged, and the loop still reads the other hive.
					Logger.Error(ex, "AutoPDFSave.init() failed for " + key.Name);

				}

			}



			// The base init runs even if reading the registry failed.
			base.init(sidebar, isMulti);

		}



		//upload of a list (all files are gathered, files are uploaded at once)

		public override bool onBeforeUpload(IWrappedList items)

		{

			// Each list upload starts a new batch, so no earlier batch's attachment is added again.
			_uploadData.Clear();

			//add new files and update existing

			foreach (IUploadItemData item in items)

			{

				try

				{

					if (!(item is IUploadMailData))

					{

						Logger.Debug("AutoPDFSave.onBeforeUpload(list): list item " + item.DestinationName + " is not a mail item.");

						continue;

					}

					IWrappedList attachments = (item as IUploadMailData).Attachments;

					// Only mails with exactly one attachment qualify. Mails with zero or several
					// attachments are left unchanged.
					if (null == attachments || attachments.Count != 1)

					{

						if (null == attachments) Logger.Debug("AutoPDFSave.onBeforeUpload(list): mail has no attachments");

						else Logger.Debug("AutoPDFSave.onBeforeUpload(list): mail attachments count is " + attachments.Count);

						continue;

					}

					if (attachments[0] is IUploadAttachmentData)

					{

						//item matches all criteria:

						//single mail with one attachment and matching account

						var attachment = attachments[0] as IUploadAttachmentData;



						// The account is matched on the mail's fields here, before any fields have
						// been copied to the attachment.
						Data data = getDataForItem(item);

						if (null == data)

						{

							var from = item.Fields["From"] as MetaDataValue;

							if (null != from)

							{

								Logger.Debug("AutoPDFSave.onBeforeUpload(list): cannot find data for " + from.Value);

							}

							else

							{

								Logger.Debug("AutoPDFSave.onBeforeUpload(list): cannot find data. FROM is null");

							}

							continue;

						}



						// GetExtension keeps the leading dot, so for example ".pdf" is compared
						// with the configured ".PDF" and matches because case is ignored.
						var extension = System.IO.Path.GetExtension(attachment.DestinationName);

						if (string.IsNullOrEmpty(extension) || !extension.Equals(data.FileExtension, StringComparison.InvariantCultureIgnoreCase))

						{

							Logger.Debug("AutoPDFSave.onBeforeUpload(list): attachment type is " + extension);

							continue;

						}



						Logger.Debug("AutoPDFSave.onBeforeUpload(list): mail " + item.DestinationName + " matches all criteria.");



						// These copies let the per-item handler parse the subject from the
						// attachment and let getDataForItem match the account on the attachment
						// itself.
						attachment.Fields["Subject"] = item.Fields["Subject"];

						attachment.Fields["From"] = item.Fields["From"];

						attachment.Fields["To"] = item.Fields["To"];

						attachment.Fields["CC"] = item.Fields["CC"];

						//DocType is dynamically added later

						item.DestinationName = attachment.DestinationName;

						item.Fields[EnableUniqueEmailNameKey] = new MetaDataValue(false.ToString());

						// If the same mail instance appears twice, the later attachment replaces
						// the earlier one.
						_uploadData[item as IUploadMailData] = attachment;

					}

					else

					{

						Logger.Debug("AutoPDFSave.onBeforeUpload(list): mail attachment item is " + (attachments[0] == null ? "null" : "not IUploadAttachmentData"));

					}

				}

				catch (Exception ex)

				{

					Logger.Error(ex, "AutoPDFSave.onBeforeUpload(list) failed for " + item.DestinationName);

				}

			}

			//add attachments

			foreach (IUploadAttachmentData item in _uploadData.Values)

			{

				// An attachment is added only if the list does not already hold it.
				if (!items.Contains(item))

				{

					// The list of items is changed here, not while it was being looped over above.
					items.Add(item);

				}

			}

			// The list upload always goes ahead, whether or not any mail matched.
			return true;

		}



		public override UploadAction onBeforeUpload(IUploadItemData single)

		{

			var subject = single.Fields["Subject"] as MetaDataValue;

			if (single is IUploadAttachmentData && _uploadData.ContainsValue(single as IUploadAttachmentData))

			{

				Data data = getDataForItem(single);

				if (null != data && null != subject && !string.IsNullOrEmpty(subject.Value))

				{

					// Every character of the delimiter string acts as a separator. For example,
					// "INV|42|Acme" split on "|" gives ["INV","42","Acme"].
					string[] parsedSubject = subject.Value.Split(data.SubjectDelimeter.ToCharArray());



					// The first subject piece selects a document-type format. If none matches, the
					// account's default format is used. The format is a comma-separated list of
					// field names.
					string[] subjectFormat = data.getSubjectFormat(parsedSubject[0]).Split(',');//return format of the LETTERTYPE or Default



					// Fields are assigned by position and the loop stops at the shorter array.
					// With the format "Type,Number" and the pieces above, Type=INV and Number=42,
					// and "Acme" is dropped.
					for (int i = 0; i < subjectFormat.Length && i < parsedSubject.Length; ++i)

					{

						single.Fields[subjectFormat[i]] = new MetaDataValue(parsedSubject[i]);

					}



					// The overwrite action is set only when the setting is true; otherwise it is
					// left as it was.
					if (data.OverwriteExisting)

					{

						(single as IUploadAttachmentData).OverwriteAction = OverwriteAction.OverwriteExisting;

					}



					Logger.Debug(string.Format("AutoPDFSave.onBeforeUpload(item): attachment {0} found in the upload data table and will be uploaded.", single.DestinationName));

					return UploadAction.Continue;

				}

			}



			// A paired attachment that has no account data or no subject falls through to this
			// line and continues. A paired mail is skipped so that only its attachment is
			// uploaded.
			var ret = (single is IUploadMailData && _uploadData.ContainsKey(single as IUploadMailData)) ? UploadAction.Skip : UploadAction.Continue;

			Logger.Debug("AutoPDFSave.onBeforeUpload(item): status {0} is returned for {1} item {2}", ret.ToString(), (single is IUploadMailData) ? "mail" : (single is IUploadAttachmentData) ? "attachment" : "unknown", single.DestinationName);

			return ret;

		}



		/// <summary>
		/// Returns the first configuration, in dictionary order, whose key appears inside the field
		/// named by its AddressType. Returns null if none matches.
		/// </summary>
		private Data getDataForItem(IUploadItemData single)

		{

			foreach (KeyValuePair<string, Data> configuration in _configurationsData)

			{

				string addressType = configuration.Value.AddressType;

				var address = single.Fields[addressType] as MetaDataValue;

				if (null != address && CultureUtils.NotEmpty(address.Value) && address.Value.IndexOf(configuration.Key, StringComparison.OrdinalIgnoreCase) >= 0)

				{

					return configuration.Value;

				}

			}

			return null;

		}



		# endregion



		# region private classes

		/// <summary>
		/// Holds one account's settings, read from that account's registry key, with a default used
		/// for each missing value.
		/// </summary>
		private class Data

		{

			private const string AddressTypeDefaultValue = "To";

			private const string FileExtensionDefaultValue = "PDF";

			private const string OverwriteExistingDefaultValue = "true";

			private const string SubjectDelimeterDefaultValue = "|";

			private const string SubjectFormatDefaultValue = "";



			private const string AddressTypeRegValueName = "AddressType";

			private const string FileExtensionRegValueName = "FileExtension";

			private const string OverwriteExistingRegValueName = "OverwriteExisting";

			private const string SubjectDelimeterRegValueName = "SubjectDelimeter";

			private const string SubjectFormatRegValueName = "SubjectFormat";



			private static readonly string[] AddressTypeAllowedValues =

			{

				"To", //Recipient

				"From", //Sender

				"CC" //Copy

			};



			public readonly string AddressType;

			public readonly string FileExtension;

			public readonly bool OverwriteExisting;

			public readonly string SubjectDelimeter;

			private readonly Dictionary<string, string> SubjectFormatPerDoctype = new Dictionary<string, string>();

			public readonly string SubjectFormatDefault;



			public Data(RegistryKey key)

			{

				AddressType = key.GetValue(AddressTypeRegValueName, AddressTypeDefaultValue).ToString();

				// The comparison is exact and case-sensitive, so a value such as "to" or "Bcc"
				// falls back to "To".
				if (!Array.Exists(AddressTypeAllowedValues, type => type.Equals(AddressType)))

				{

					AddressType = AddressTypeDefaultValue;

				}



				// A dot is added in front, so the registry value should be stored without one. For
				// example, "PDF" becomes ".PDF".
				FileExtension = '.' + key.GetValue(FileExtensionRegValueName, FileExtensionDefaultValue).ToString();

				SubjectDelimeter = key.GetValue(SubjectDelimeterRegValueName, SubjectDelimeterDefaultValue).ToString();

				SubjectFormatDefault = key.GetValue(SubjectFormatRegValueName, SubjectFormatDefaultValue).ToString();



				string overwriteExistingString = key.GetValue(OverwriteExistingRegValueName, OverwriteExistingDefaultValue).ToString();

				// An unparseable value falls back to true, the same as when the value is missing.
				if (!bool.TryParse(overwriteExistingString, out OverwriteExisting))

				{

					OverwriteExisting = true;

				}



				// Each subkey names a document type. Only subkeys with a non-empty SubjectFormat
				// are stored, so a document type with an empty format uses the default.
				foreach (string docType in key.GetSubKeyNames())

				{

					if (SubjectFormatPerDoctype.ContainsKey(docType)) continue;

					using (RegistryKey subkey = key.OpenSubKey(docType))

					{

						if (null == subkey) continue;



						string subjectFormat = subkey.GetValue(SubjectFormatRegValueName, SubjectFormatDefaultValue).ToString();



						if (CultureUtils.NotEmpty(subjectFormat))

						{

							SubjectFormatPerDoctype.Add(docType, subjectFormat);

							Logger.Debug(string.Format("AutoPDFSave. Data for account {0}: added document type {1} with sibject format {2}", key.Name, docType, subjectFormat));

						}

					}

				}

			}

			/// <summary>
			/// The lookup is case-sensitive, and an unknown document type gets the account's
			/// default format.
			/// </summary>
			public string getSubjectFormat(string docType)

			{

				if (SubjectFormatPerDoctype.ContainsKey(docType))

				{

					return SubjectFormatPerDoctype[docType];

				}

				return SubjectFormatDefault;

			}

		}

		# endregion

	}

}
