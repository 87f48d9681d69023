// Stand-in for the host's SDK (Harmonie.SDK), which can't be had here: only the members that
// AutoPDFSave and the example call, and the plain item and list classes the host creates.
using System;
using System.Collections;

namespace Harmonie.SDK
{
	[AttributeUsage(AttributeTargets.Class)]
	public class UploadOperationAttribute : Attribute
	{
	}

	public interface ISidebar
	{
	}

	public abstract class UploadOperationHandler
	{
		public virtual void init(ISidebar sidebar, bool isMulti)
		{
		}

		public abstract bool onBeforeUpload(IWrappedList items);

		public abstract UploadAction onBeforeUpload(IUploadItemData single);
	}

	public enum UploadAction
	{
		Continue,
		Skip
	}

	public enum OverwriteAction
	{
		Default,
		OverwriteExisting
	}

	public class MetaDataValue
	{
		public MetaDataValue(string value)
		{
			Value = value;
		}

		public string Value { get; private set; }
	}

	public interface IWrappedList : IList
	{
	}

	public class WrappedList : ArrayList, IWrappedList
	{
	}

	public interface IUploadItemData
	{
		string DestinationName { get; set; }

		// A field never set reads as null.
		Hashtable Fields { get; }
	}

	public interface IUploadMailData : IUploadItemData
	{
		IWrappedList Attachments { get; }
	}

	public interface IUploadAttachmentData : IUploadItemData
	{
		OverwriteAction OverwriteAction { get; set; }
	}

	public class UploadItemData : IUploadItemData
	{
		private readonly Hashtable _fields = new Hashtable();

		public string DestinationName { get; set; }

		public Hashtable Fields
		{
			get { return _fields; }
		}
	}

	public class UploadMailData : UploadItemData, IUploadMailData
	{
		private readonly WrappedList _attachments = new WrappedList();

		public IWrappedList Attachments
		{
			get { return _attachments; }
		}
	}

	public class UploadAttachmentData : UploadItemData, IUploadAttachmentData
	{
		public OverwriteAction OverwriteAction { get; set; }
	}
}
