// Stand-in for the talnerex.SPS data layer: schema metadata, objects, fragments and pickups, read from and written to PostgreSQL.
namespace talnerex.SPS.DataLayer.Schema
{
	using System;
	using System.Collections.Generic;
	using System.Data;

	public enum AttributeType
	{
		NotDefined = 0,
		ShortString = 1,
		Integer = 2,
		Boolean = 3,
		DateTime = 4,
		FloatingPointRepresentation = 5,
		FloatingPointFixedPoint = 6,
		FloatingPointCurrenyAmount = 7,
		CommonBlob = 8,
		ImageField = 9
	}

	public enum Cardinality
	{
		SingleFragment = 0,
		MultiFragment = 1,
		ObjectSingleFragment = 2,
		ObjectMultiFragment = 3
	}

	public enum ObjectClassType
	{
		Normal = 0,
		Pickup = 1
	}

	public enum PickupAttribute
	{
		No,
		Yes
	}

	public enum ObjectRelationType
	{
		None,
		Class,
		Pickup
	}

	public class SchemaObjectClass
	{
		public Guid ID { get; internal set; }
	}

	/// <summary>
	/// An attribute of a class, from SPSSchemaAttribute.
	/// </summary>
	public class SPSReaderAttribute
	{
		private readonly string _displayName;

		internal SPSReaderAttribute(DataRow row)
		{
			Name = (string)row["Name"];
			AttributeValueType = (AttributeType)(int)row["AttributeType"];
			_displayName = row["DisplayName"] as string;
			ReferencedClassName = row["ReferencedClass"] as string;
			PickupAttributeName = row["PickupKey"] as string;
			BelongsToSchemaObjectClass = new SchemaObjectClass { ID = (Guid)row["ClassID"] };
		}

		public string Name { get; }
		public AttributeType AttributeValueType { get; }
		public string ReferencedClassName { get; }

		/// <summary>
		/// The key attribute of the referenced pickup.
		/// </summary>
		public string PickupAttributeName { get; }

		public SchemaObjectClass BelongsToSchemaObjectClass { get; }

		public PickupAttribute PickupAttribute => PickupAttributeName != null ? PickupAttribute.Yes : PickupAttribute.No;

		public ObjectRelationType RelationClass =>
			ReferencedClassName == null ? ObjectRelationType.None : PickupAttributeName != null ? ObjectRelationType.Pickup : ObjectRelationType.Class;

		/// <summary>
		/// The rows of the referenced pickup, with its display expression as column DisplayExpression.
		/// </summary>
		public DataTable PickupTable =>
			Db.Table($"select t.*, {SPSDataEngineSchemaReader.ClassGetMetaInfo(ReferencedClassName, "DisplayExpression") ?? "DisplayString"} as DisplayExpression from {ReferencedClassName} t");

		/// <summary>
		/// The display name of the attribute.
		/// </summary>
		public string CultureInfo() => _displayName;
	}

	public class SPSReaderAttributeCollection : List<SPSReaderAttribute>
	{
		internal SPSReaderAttributeCollection(IEnumerable<SPSReaderAttribute> attributes) : base(attributes)
		{
		}
	}

	public class ObjectTypeCollection
	{
		public ObjectType FromId(Guid typeId) => new ObjectType(typeId);
	}

	public class ObjectType
	{
		internal ObjectType(Guid typeId)
		{
			var attribute = Db.Table(
				"select a.* from SPSSchemaAttribute a join SPSSchemaType t on t.AutoNumberClassID = a.ClassID and t.AutoNumberAttribute = a.Name where t.ID = @p0", typeId);
			AutoNumberAttribute = attribute.Rows.Count == 0 ? null : new SPSReaderAttribute(attribute.Rows[0]);
		}

		public SPSReaderAttribute AutoNumberAttribute { get; }
	}
}

namespace talnerex.SPS.DataLayer
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Text;
	using talnerex.SPS.DataLayer.Schema;
	using talnerex.SPS.DataLayer.Transaction;
	using talnerex.SPS.Utility;

	public enum DataState
	{
		Added,
		Modified,
		Removed
	}

	public enum ColumnSelectOption
	{
		AllAttributes,
		FieldList
	}

	public enum FragmentSelectOption
	{
		Default
	}

	public static class Security
	{
		public enum IsSecured
		{
			No,
			Yes
		}
	}

	/// <summary>
	/// Answers from the schema tables SPSSchemaClass, SPSSchemaAttribute, SPSSchemaType and SPSSchemaTypeClass.
	/// </summary>
	public static class SPSDataEngineSchemaReader
	{
		public static ObjectTypeCollection ObjectTypes { get; } = new ObjectTypeCollection();

		public static Guid TypeGetIDFromName(string typeName) => Db.Scalar("select ID from SPSSchemaType where Name = @p0", typeName).ParseGuid();

		public static Guid TypeGetClassIDFromID(Guid typeId) =>
			Db.Scalar("select ClassID from SPSSchemaTypeClass where TypeID = @p0 order by Position limit 1", typeId).ParseGuid();

		public static string TypeGetMetaInfo(string typeName, string key) => Db.Scalar($"select {key} from SPSSchemaType where Name = @p0", typeName) as string;

		public static string TypeGetMetaInfo(Guid typeId, string key) => Db.Scalar($"select {key} from SPSSchemaType where ID = @p0", typeId) as string;

		public static IEnumerable<Guid> TypeGetClasses(Guid typeId) =>
			Db.Table("select ClassID from SPSSchemaTypeClass where TypeID = @p0 order by Position", typeId).Rows.Cast<DataRow>().Select(row => (Guid)row[0]).ToList();

		public static Cardinality ClassCardinalityUsedInType(Guid classId, Guid typeId) =>
			(Cardinality)Convert.ToInt32(Db.Scalar("select Cardinality from SPSSchemaTypeClass where ClassID = @p0 and TypeID = @p1", classId, typeId));

		public static string ClassGetNameFromID(Guid classId) => Db.Scalar("select Name from SPSSchemaClass where ID = @p0", classId) as string;

		public static Guid ClassGetIDFromName(string className) => Db.Scalar("select ID from SPSSchemaClass where Name = @p0", className).ParseGuid();

		public static bool ClassExists(string className) => ClassGetIDFromName(className) != Guid.Empty;

		public static bool ClassExists(Guid classId) => ClassGetNameFromID(classId) != null;

		public static ObjectClassType ClassType(string className) => (ObjectClassType)(int)Db.Scalar("select ClassType from SPSSchemaClass where Name = @p0", className);

		public static string ClassGetCultureInfo(string className) => ClassGetMetaInfo(className, "DisplayName");

		public static string ClassGetMetaInfo(string className, string key) => Db.Scalar($"select {key} from SPSSchemaClass where Name = @p0", className ?? "") as string;

		public static string ClassGetMetaInfo(Guid classId, string key) => ClassGetMetaInfo(ClassGetNameFromID(classId), key);

		public static SPSReaderAttributeCollection ClassAttributeCollection(string className) => new SPSReaderAttributeCollection(Attributes(className, null));

		public static SPSReaderAttribute ClassGetReaderAttribute(string className, string attributeName) => Attributes(className, attributeName).FirstOrDefault();

		private static IEnumerable<SPSReaderAttribute> Attributes(string className, string attributeName) =>
			Db.Table("select a.* from SPSSchemaAttribute a join SPSSchemaClass c on c.ID = a.ClassID where c.Name = @p0" + (attributeName == null ? "" : " and a.Name = @p1"),
				className, attributeName).Rows.Cast<DataRow>().Select(row => new SPSReaderAttribute(row)).ToList();
	}

	/// <summary>
	/// Loads rows of one class: all its columns or a field list, plus ASQL columns, under a where expression, ordered by pairs of column and direction, paged.
	/// </summary>
	public class FragmentRequestBase
	{
		private readonly int _count;
		private readonly int _start;
		private readonly string[] _orderBy;

		public FragmentRequestBase(string className, ColumnSelectOption columnSelectOption, string additionalColumns, int count, int start, string[] orderBy)
		{
			ClassName = className;
			ColumnSelectOption = columnSelectOption;
			AdditionalColumns = additionalColumns;
			_count = count;
			_start = start;
			_orderBy = orderBy;
		}

		internal string ClassName { get; }
		public ColumnSelectOption ColumnSelectOption { get; set; }
		public string AdditionalColumns { get; set; }
		public string Where { get; set; }
		public DataSet DataSet { get; private set; }

		public void Load()
		{
			var columns = new List<string>();
			if (ColumnSelectOption == ColumnSelectOption.AllAttributes) columns.Add("t.*");
			if (!string.IsNullOrEmpty(AdditionalColumns)) columns.Add(AdditionalColumns);
			var sql = new StringBuilder($"select {(columns.Count > 0 ? string.Join(", ", columns) : "t.ID")} from {ClassName} t");
			if (!string.IsNullOrEmpty(Where)) sql.Append(" where ").Append(Where);
			if (_orderBy != null && _orderBy.Length > 0)
				sql.Append(" order by ").Append(string.Join(", ", Enumerable.Range(0, (_orderBy.Length + 1) / 2).Select(i => string.Join(" ", _orderBy.Skip(2 * i).Take(2)))));
			if (_count > 0) sql.Append(" limit ").Append(_count);
			if (_start > 0) sql.Append(" offset ").Append(_start);
			DataSet = new DataSet();
			DataSet.Tables.Add(Db.Table(Asql.ToPostgres(sql.ToString(), ClassName)));
		}

		public static DataTable SimpleLoad(Guid classId, string columns, string whereExpression)
		{
			var request = new FragmentRequestBase(SPSDataEngineSchemaReader.ClassGetNameFromID(classId), ColumnSelectOption.FieldList, columns, 0, 0, null) { Where = whereExpression };
			request.Load();
			return request.DataSet.Tables[0];
		}
	}

	/// <summary>
	/// Loads one fragment (row) of a class by its ID.
	/// </summary>
	public class FragmentRequest
	{
		private readonly Guid _classId;
		private readonly Guid _id;
		private string _columns;

		public FragmentRequest(Guid classId, Guid id)
		{
			_classId = classId;
			_id = id;
		}

		public bool LockForUpdate { get; set; }
		public SPSFragment SpsFragment { get; private set; }

		public void Load()
		{
			var className = SPSDataEngineSchemaReader.ClassGetNameFromID(_classId);
			var columns = _columns == null ? "t.*" : "t.ID, t.UsedInType, " + _columns;
			var sql = $"select {columns} from {className} t where t.ID = @p0" + (LockForUpdate ? " for update of t" : "");
			var table = Db.Table(Asql.ToPostgres(sql, className), _id);
			SpsFragment = new SPSFragment(className, _id, table.Rows.Count == 0 ? null : table.Rows[0]);
		}

		public static SPSFragment GetSPSFragment(Guid classId, Guid id, string columns = null)
		{
			var request = new FragmentRequest(classId, id) { _columns = columns };
			request.Load();
			return request.SpsFragment;
		}

		public static SPSFragment CreateFragment(Guid classId, Guid id) => new SPSFragment(SPSDataEngineSchemaReader.ClassGetNameFromID(classId), id, null);
	}

	/// <summary>
	/// One row of a class; <see cref="Update()"/> inserts it when it is not stored yet, else writes the changed columns.
	/// </summary>
	public class SPSFragment
	{
		private readonly string _className;
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> _changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private bool _stored;

		internal SPSFragment(string className, Guid id, DataRow row)
		{
			_className = className;
			_stored = row != null;
			if (row != null)
			{
				foreach (DataColumn column in row.Table.Columns) _values[column.ColumnName] = row[column];
			}
			_values["ID"] = id;
		}

		public object this[string name]
		{
			get { return _values.TryGetValue(name, out var value) ? value : DBNull.Value; }
			set
			{
				_values[name] = value ?? DBNull.Value;
				_changed.Add(name);
			}
		}

		public bool IsNull(string name) => this[name] == DBNull.Value;

		public bool IsEmpty => !_stored;

		public Guid ID => (Guid)_values["ID"];

		public Guid ObjectID => this["UsedInType"].ParseGuid();

		public Security.IsSecured IsSecured { get; set; }

		public void Update() => Update(null);

		public void Update(SPSTransaction transaction)
		{
			if (_stored && _changed.Count == 0) return;
			var values = new[] { (object)ID }.Concat(_changed.Select(name => _values[name])).ToArray();
			var sql = _stored
				? $"update {_className} set {string.Join(", ", _changed.Select((name, i) => $"{name} = @p{i + 1}"))} where ID = @p0"
				: $"insert into {_className} (ID{string.Concat(_changed.Select(name => ", " + name))}) values (@p0{string.Concat(_changed.Select((name, i) => $", @p{i + 1}"))})";
			Db.Run(sql, Db.Arguments(values), command => command.ExecuteNonQuery(), transaction);
			_stored = true;
			_changed.Clear();
		}

		public void Delete()
		{
			Db.Execute($"delete from {_className} where ID = @p0", ID);
			_stored = false;
		}
	}

	/// <summary>
	/// Loads an object of a type: one table per class of the type, main class first; <see cref="FragmentRequestList"/> narrows a class.
	/// </summary>
	public class ObjectRequest
	{
		private readonly Guid _typeId;
		private readonly Guid _objectId;

		public ObjectRequest(Guid typeId, Guid objectId, FragmentSelectOption fragmentSelectOption)
		{
			_typeId = typeId;
			_objectId = objectId;
			FragmentRequestList = SPSDataEngineSchemaReader.TypeGetClasses(typeId).ToDictionary(
				classId => classId,
				classId => new FragmentRequestBase(SPSDataEngineSchemaReader.ClassGetNameFromID(classId), ColumnSelectOption.AllAttributes, null, 0, 0, null)
				{
					Where = $"[Expression-ObjectID] = '{objectId}'"
				});
		}

		public IDictionary<Guid, FragmentRequestBase> FragmentRequestList { get; }
		public SPSObject SpsObject { get; private set; }

		public void Load()
		{
			var dataSet = new DataSet();
			foreach (var request in FragmentRequestList.Values)
			{
				request.Load();
				var table = request.DataSet.Tables[0];
				request.DataSet.Tables.Remove(table);
				table.TableName = request.ClassName;
				dataSet.Tables.Add(table);
			}
			dataSet.AcceptChanges();
			SpsObject = new SPSObject(_typeId, _objectId, dataSet);
		}
	}

	public class SPSObject
	{
		private readonly Guid _objectId;

		internal SPSObject(Guid typeId, Guid objectId, DataSet dataSet)
		{
			TypeID = typeId;
			_objectId = objectId;
			ObjectDataSet = dataSet;
		}

		public Guid TypeID { get; }
		public DataSet ObjectDataSet { get; }

		public DataRow this[string className] => Rows(className).FirstOrDefault();

		public DataRow this[string className, Guid fragmentId] =>
			Rows(className).FirstOrDefault(row => (Guid)row["ID", row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current] == fragmentId);

		/// <summary>
		/// A new row of the class for this object, with a new ID; <see cref="AddFragment"/> adds it.
		/// </summary>
		public DataRow CreateFragment(string className)
		{
			var row = ObjectDataSet.Tables[className].NewRow();
			row["ID"] = Guid.NewGuid();
			row["UsedInType"] = _objectId;
			return row;
		}

		public void AddFragment(string className, DataRow fragment)
		{
			ObjectDataSet.Tables[className].Rows.Add(fragment);
		}

		private IEnumerable<DataRow> Rows(string className) =>
			ObjectDataSet.Tables.Contains(className) ? ObjectDataSet.Tables[className].Rows.Cast<DataRow>() : Enumerable.Empty<DataRow>();
	}

	/// <summary>
	/// Rows of pickup classes.
	/// </summary>
	public class PickupBroker
	{
		public static PickupBroker Instance { get; } = new PickupBroker();

		/// <summary>
		/// The rows that are not hidden, or null for a class that is no pickup.
		/// </summary>
		public DataTable GetPickupDataTable(string pickupClass, string whereExpression = null, string orderBy = null)
		{
			if (!IsPickup(pickupClass)) return null;
			var sql = $"select t.* from {pickupClass} t where t.Hidden = 0"
				+ (string.IsNullOrEmpty(whereExpression) ? "" : $" and ({whereExpression})")
				+ (string.IsNullOrEmpty(orderBy) ? "" : " order by " + orderBy);
			return Db.Table(Asql.ToPostgres(sql, pickupClass));
		}

		public DataTable GetPickupAllDataTable(string pickupClass) => IsPickup(pickupClass) ? Db.Table($"select * from {pickupClass}") : null;

		private static bool IsPickup(string className) =>
			SPSDataEngineSchemaReader.ClassExists(className) && SPSDataEngineSchemaReader.ClassType(className) == ObjectClassType.Pickup;
	}
}
