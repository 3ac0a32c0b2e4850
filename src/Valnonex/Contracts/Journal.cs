namespace Valnonex.Contracts.Platform.Journal
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.IO;
	using System.Xml.Serialization;

	/// <summary>
	/// An entry of an object's journal.
	/// </summary>
	public class JournalEntry
	{
		private JournalEntryParameterCollection _parameters = new JournalEntryParameterCollection();

		public Guid ObjectId { get; set; }
		public Guid ObjectTypeId { get; set; }
		public int EntryType { get; set; }
		public string Comments { get; set; }
		public Guid? Creator { get; set; }
		public bool VisibleInPortal { get; set; }

		public JournalEntryParameterCollection Parameters
		{
			get { return _parameters; }
			set { _parameters = value ?? new JournalEntryParameterCollection(); }
		}

		/// <summary>
		/// Sets the visibility in the portal to the one of the entry's type.
		/// </summary>
		public void AdjustVisibilityInPortal(bool visibleInPortal)
		{
			VisibleInPortal = visibleInPortal;
		}
	}

	/// <summary>
	/// A journal entry as read back for display.
	/// </summary>
	public class JournalEntryDisplayData : JournalEntry
	{
		public JournalEntryDisplayData(Guid id, Guid objectId, Guid objectTypeId, int entryType, JournalEntryParameterCollection parameters, bool isPortalMode, bool isExportMode, int timeOffset)
		{
			Id = id;
			ObjectId = objectId;
			ObjectTypeId = objectTypeId;
			EntryType = entryType;
			Parameters = parameters;
			IsPortalMode = isPortalMode;
			IsExportMode = isExportMode;
			TimeOffset = timeOffset;
		}

		public Guid Id { get; }
		public bool IsPortalMode { get; }
		public bool IsExportMode { get; }
		public int TimeOffset { get; }
		public string CreatorName { get; set; }
		public string CreatorPhoto { get; set; }
		public DateTime? CreatedDate { get; set; }
		public string EntryImage { get; set; }
		public string ObjectLinkTemplate { get; set; }

		/// <summary>
		/// The descriptors of the objects that the data-object parameters name, by fragment ID.
		/// </summary>
		public IDictionary ObjectDescriptors { get; set; }
	}

	[XmlInclude(typeof(JournalEntryDataObjectParameter))]
	public abstract class JournalEntryParameter
	{
	}

	/// <summary>
	/// A parameter naming fragments of a data definition (class).
	/// </summary>
	public class JournalEntryDataObjectParameter : JournalEntryParameter
	{
		public Guid DataDefinition { get; set; }
		public string DataDefinitionName { get; set; }
		public List<Guid> FragmentIds { get; set; } = new List<Guid>();
	}

	public class JournalEntryParameterCollection : Collection<JournalEntryParameter>
	{
		private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(JournalEntryParameterCollection));

		public string Serialize()
		{
			using (var writer = new StringWriter())
			{
				_serializer.Serialize(writer, this);
				return writer.ToString();
			}
		}

		public static JournalEntryParameterCollection Deserialize(string value)
		{
			using (var reader = new StringReader(value))
			{
				return (JournalEntryParameterCollection)_serializer.Deserialize(reader);
			}
		}
	}
}
