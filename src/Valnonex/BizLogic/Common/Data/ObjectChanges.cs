/*
 * Turns the pending edits in an SPSObject's DataSet into a serializable change report.
 * DetectChanges walks the data classes of the object's type and compares each changed row column
 * by column into AttributeChanges. It groups them per row as ClassChanges and files them under the
 * class name, either in ObjectChanges.Classes or, for multi-fragment classes, in MultiFragments.
 * The collection types are Dictionary subclasses whose extra constructor lets serialization
 * rebuild them. RelationsChanges holds two Guid lists, which DetectChanges never fills.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using talnerex.SPS.DataLayer;
using talnerex.SPS.DataLayer.Schema;
using talnerex.SPS.DataLayer.Transaction;
using talnerex.SPS.Utility;

namespace Valnonex.BizLogic.Common.Data
{
    [Serializable]
    public class ObjectChanges
    {
        private ClassChangesCollection _classes = new ClassChangesCollection();
        private MultiFragmentChangesCollection _multifragments = new MultiFragmentChangesCollection();
        private Guid _objectID;

        #region Properties

        public ClassChangesCollection Classes
        {
            // Recreates the dictionary when the field is null, for example after Classes was set
            // to null, so callers never get null here.
            get { return _classes ?? (_classes = new ClassChangesCollection()); }
            set { _classes = value; }
        }

        public MultiFragmentChangesCollection MultiFragments
        {
            // Has no setter; the same null guard keeps the getter from returning null.
            get { return _multifragments ?? (_multifragments = new MultiFragmentChangesCollection()); }
        }

        public bool HasChanged
        {
            // DetectChanges only adds classes that have at least one recorded attribute, so false
            // here means no tracked column differed.
            get { return Classes.Count > 0 || MultiFragments.Count > 0; }
        }

        /// <summary>
        /// DetectChanges does not set this; it stays Guid.Empty unless the caller assigns it.
        /// </summary>
        public Guid ObjectID
        {
            get { return _objectID; }
            set { _objectID = value; }
        }

        #endregion
    }

    /// <summary>
    /// Keyed by class name; DetectChanges stores one ClassChanges per single-fragment class.
    /// </summary>
    [Serializable]
    public class ClassChangesCollection : Dictionary<string, ClassChanges>
    {
        public ClassChangesCollection()
        {
        }

        /// <summary>
        /// Deserialization constructor; Dictionary writes its contents through GetObjectData, so
        /// the subclass needs this constructor to be read back.
        /// </summary>
        public ClassChangesCollection(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Keyed by class name; each value holds one ClassChanges per changed row of a multi-fragment
    /// class.
    /// </summary>
    [Serializable]
    public class MultiFragmentChangesCollection : Dictionary<string, Collection<ClassChanges>>
    {
        public MultiFragmentChangesCollection()
        {
        }

        public MultiFragmentChangesCollection(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class RelationsChangesCollection : Dictionary<string, RelationsChanges>
    {
        public RelationsChangesCollection()
        {
        }

        public RelationsChangesCollection(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// DetectChanges keys this by attribute name, the same value it stores in
    /// AttributeChanges.Name.
    /// </summary>
    [Serializable]
    public class AttributeChangesCollection : Dictionary<string, AttributeChanges>
    {
        public AttributeChangesCollection()
        {
        }

        public AttributeChangesCollection(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Contains change information for one sps class
    /// </summary>
    [Serializable]
    public class ClassChanges
    {
        /// <summary>
        /// Attribute name to old/new value pair for one row.
        /// </summary>
        private AttributeChangesCollection _changes;
        private RelationsChangesCollection _relations;

        /// <summary>
        /// DetectChanges maps the row state here: Added, Removed for deleted rows, or Modified.
        /// </summary>
        private DataState _state;
        /// <summary>
        /// The row's ID column, or Guid.Empty when it does not parse.
        /// </summary>
        private Guid _fragmentId;
        
        // -------------- Ctors --------------

        public ClassChanges()
        {
            _changes = new AttributeChangesCollection();
            _relations = new RelationsChangesCollection();
        }

        // -------------- Properties --------------

        public AttributeChangesCollection Changes
        {
            get { return _changes; }
            set
            {
                if (_changes == null) { _changes = new AttributeChangesCollection(); }
                _changes = value;
            }
        }

        public DataState State
        {
            get { return _state; }
            set { _state = value; }
        }

        public Guid FragmentID
        {
            get { return _fragmentId; }
            set { _fragmentId = value; }
        }

        public RelationsChangesCollection Relations
        {
            get { return _relations; }
            set
            {
                if (_relations == null) { _relations = new RelationsChangesCollection(); }
                _relations = value;
            }
        }
    }

    [Serializable]
    public class RelationsChanges
    {
        private List<Guid> _removedRelations;
        private List<Guid> _addedRelations;
        public RelationsChanges()
        {
            RemovedRelations = new List<Guid>();
            AddedRelations = new List<Guid>();
        }

        public List<Guid> RemovedRelations
        {
            get { return _removedRelations; }
            set { _removedRelations = value; }
        }
        public List<Guid> AddedRelations
        {
            get { return _addedRelations; }
            set { _addedRelations = value; }
        }
    }

    /// <summary>
    /// Contains change information for one attribute
    /// </summary>
    [Serializable]
    public class AttributeChanges
    {
        private string _name;
        private object _oldValue;
        private object _newValue;

        /// <summary>
        /// DetectChanges passes null as oldValue for added rows and null as newValue for deleted
        /// rows.
        /// </summary>
        public AttributeChanges(string name, object oldValue, object newValue)
        {
            _name = name;
            _oldValue = oldValue;
            _newValue = newValue;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public object OldValue
        {
            get { return _oldValue; }
            set { _oldValue = value; }
        }

        public object NewValue
        {
            get { return _newValue; }
            set { _newValue = value; }
        }
    }

    public static class SPSObjectExtensions
    {
        /// <summary>
        /// Builds the report from the object's DataSet alone, without touching storage. Rows are
        /// read but not accepted or altered, so calling this twice on the same unsaved object gives
        /// the same result.
        /// </summary>
        public static ObjectChanges DetectChanges(this SPSObject obj)
        {
            var resultChanges = new ObjectChanges();
            // GetChanges returns a copy containing only added, deleted or modified rows, or null
            // when there are none; the check below covers both null and empty.
            var dataSet = obj.ObjectDataSet.GetChanges(System.Data.DataRowState.Added | System.Data.DataRowState.Deleted | System.Data.DataRowState.Modified);
            if (dataSet != null && dataSet.Tables.Count > 0) {
                // Only classes belonging to the object's type and having a table in the change set
                // are visited.
                var classIds = SPSDataEngineSchemaReader.TypeGetClasses(obj.TypeID);
                var classNames = classIds.Select(SPSDataEngineSchemaReader.ClassGetNameFromID).Where(dataSet.Tables.Contains);
                foreach (var className in classNames) {
                    // The class's attribute metadata, not the table's columns, decides which
                    // values are compared.
                    SPSReaderAttributeCollection attributes = SPSDataEngineSchemaReader.ClassAttributeCollection(className);

                    var table = dataSet.Tables[className];
                    if (table != null) {
                        var fragments = new Collection<ClassChanges>();
                        foreach (System.Data.DataRow row in table.Rows) {
                            // A deleted row's Current version cannot be read, so its ID comes from
                            // the Original version. An unparsable ID becomes Guid.Empty.
                            var fragmentId = ConvertHelper.ParseGuid((row.RowState == System.Data.DataRowState.Deleted ? row["ID", System.Data.DataRowVersion.Original] : row["ID"]), Guid.Empty);
                            var changes = new ClassChanges();
                            foreach (SPSReaderAttribute attribute in attributes) {
                                // Blob and image attributes are never compared, and attributes
                                // with no column in this table are skipped.
                                if (attribute.AttributeValueType != AttributeType.CommonBlob)
                                    if (attribute.AttributeValueType != AttributeType.ImageField)
                                        if(row.Table.Columns.Contains(attribute.Name))
                                            switch (row.RowState) {
                                                // Every tracked column of a new row is recorded with
                                                // a null old value, even when its new value is
                                                // DBNull.
                                                case System.Data.DataRowState.Added:
                                                    changes.FragmentID = fragmentId;
                                                    changes.Changes.Add(
                                                        attribute.Name,
                                                        new AttributeChanges(attribute.Name, null, row[attribute.Name,
                                                                     System.Data.DataRowVersion.Current]));
                                                    break;
                                                // Every tracked column of a deleted row is recorded
                                                // with its original value and a null new value.
                                                case System.Data.DataRowState.Deleted:
                                                    changes.FragmentID = fragmentId;
                                                    changes.Changes.Add(
                                                        attribute.Name,
                                                        new AttributeChanges(attribute.Name, row[attribute.Name,
                                                                     System.Data.DataRowVersion.Original], null));
                                                    break;
                                                // Only Modified can reach here because GetChanges
                                                // filtered the rows. A column counts when Equals
                                                // finds a difference: Original "Open" and Current
                                                // "Closed" are recorded, while 5 and 5, or DBNull
                                                // and DBNull, are not.
                                                default:
                                                    if (row.RowState == System.Data.DataRowState.Modified && !row[attribute.Name, System.Data.DataRowVersion.Original].Equals(row[attribute.Name, System.Data.DataRowVersion.Current])) {
                                                        // FragmentID is only set when something is recorded,
                                                        // but rows with nothing recorded are discarded below
                                                        // anyway.
                                                        changes.FragmentID = fragmentId;
                                                        changes.Changes.Add(attribute.Name,
                                                                    new AttributeChanges(attribute.Name, row[attribute.Name, System.Data.DataRowVersion.Original], row[attribute.Name, System.Data.DataRowVersion.Current]));
                                                    }
                                                    break;
                                            }
                            }
                            // State is set for every row, including rows about to be dropped for
                            // having no recorded columns.
                            switch (row.RowState) {
                                case System.Data.DataRowState.Added:
                                    changes.State = DataState.Added;
                                    break;
                                case System.Data.DataRowState.Deleted:
                                    changes.State = DataState.Removed;
                                    break;
                                case System.Data.DataRowState.Modified:
                                    changes.State = DataState.Modified;
                                    break;
                            }
                            // A modified row whose tracked columns all compare equal, for instance
                            // when only a blob changed, produces no fragment.
                            if (changes.Changes.Count > 0) {
                                fragments.Add(changes);
                            }
                        }
                        if (fragments.Count > 0) {
                            // Cardinality is looked up per class within this type, so the same
                            // class can be filed differently under another type.
                            Cardinality cardinality = SPSDataEngineSchemaReader.ClassCardinalityUsedInType(SPSDataEngineSchemaReader.ClassGetIDFromName(className), obj.TypeID);
                            switch (cardinality) {
                                case Cardinality.ObjectSingleFragment:
                                case Cardinality.SingleFragment:
                                    // Single-fragment classes keep only the first changed row; any
                                    // further rows in the list are not reported.
                                    resultChanges.Classes.Add(className, fragments[0]);
                                    break;
                                case Cardinality.ObjectMultiFragment:
                                // Multi-fragment classes keep every changed row in table order. A
                                // cardinality not listed in this switch adds nothing to the
                                // result.
                                case Cardinality.MultiFragment:
                                    resultChanges.MultiFragments.Add(className, fragments);
                                    break;
                            }
                        }
                    }
                }
            }

            return resultChanges;
        }
    }
}
