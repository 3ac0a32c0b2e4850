/*
 * Records one difference found by MergeHelper.GetChanges: an attribute change, or a fragment
 * removal when the attribute name is null. It holds the class and fragment it belongs to, the
 * stored and new values with their display strings, and whether they conflict. Everything is
 * read-only except the choice between old and new value. That choice starts as new for items
 * without a conflict and as undecided for conflicts. MergeHelper.ApplyChanges refuses undecided
 * conflicts and writes whichever value is chosen.
 */
using System;
using talnerex.SPS.DataLayer;
using talnerex.SPS.DataLayer.Schema;

namespace Valnonex.BizLogic.Common.Merge
{
    [Serializable]
    public sealed class MergeItem
    {
        private readonly Guid _classID;
        private readonly string _className;
        private readonly string _classDisplayName;
        private readonly Guid _fragmentID;
        private readonly bool _isMultiFragment;
        private readonly AttributeType _attributeType;
        private readonly string _attributeName;
        private readonly string _attributeDisplayName;
        /// <summary>
        /// In items built by GetChanges this is the value stored in the original object, not the
        /// value the session started from.
        /// </summary>
        private readonly object _oldValue;
        private readonly object _newValue;
        private readonly bool _isConflict;
        private readonly string _oldValueDisplay;
        private readonly string _newValueDisplay;
        /// <summary>
        /// Null means undecided, which only a conflict item can be until UseNewValue or UseOldValue
        /// is set.
        /// </summary>
        private bool? _useNewValue;

        public MergeItem(Guid classID, string className, string classDisplayName, Guid fragmentID, bool isMultiFragment, AttributeType attributeType, string attributeName, string attributeDisplayName, object oldValue, object newValue, bool isConflict, string oldValueDisplay, string newValueDisplay)
        {
            this._classID = classID;
            this._className = className;
            this._classDisplayName = classDisplayName;
            this._fragmentID = fragmentID;
            this._isMultiFragment = isMultiFragment;
            this._attributeType = attributeType;
            this._attributeName = attributeName;
            this._attributeDisplayName = attributeDisplayName;
            this._oldValue = oldValue;
            this._newValue = newValue;
            this._isConflict = isConflict;
            this._oldValueDisplay = oldValueDisplay;
            this._newValueDisplay = newValueDisplay;
            // A non-conflict item defaults to the new value, so ApplyChanges can apply it without
            // a decision.
            this._useNewValue = isConflict ? (bool?)null : true;
        }

        public Guid ClassID
        {
            get { return _classID; }
        }

        public string ClassName
        {
            get { return _className; }
        }

        public string ClassDisplayName
        {
            get { return _classDisplayName; }
        }

        public Guid FragmentID
        {
            get { return _fragmentID; }
        }

        public bool IsMultiFragment
        {
            get { return _isMultiFragment; }
        }

        public AttributeType AttributeType
        {
            get { return _attributeType; }
        }

        public string AttributeName
        {
            get { return _attributeName; }
        }

        public string AttributeDisplayName
        {
            get { return _attributeDisplayName; }
        }

        public object OldValue
        {
            get { return _oldValue; }
        }

        public object NewValue
        {
            get { return _newValue; }
        }

        public bool IsConflict
        {
            get { return _isConflict; }
        }

        /// <summary>
        /// Exposes the raw three-state choice so callers such as ApplyChanges can tell an undecided
        /// item from one that chose the new value.
        /// </summary>
        public bool? UseNewValueFlag
        {
            get { return _useNewValue; }
        }

        public bool UseOldValue
        {
            // An undecided item reads as using the new value, so UseOldValue is false and
            // UseNewValue is true until one is set. Each setter stores the choice, so setting
            // UseOldValue to true makes UseNewValue false.
            get { return !_useNewValue.GetValueOrDefault(true); }
            set { _useNewValue = !value; }
        }

        public bool UseNewValue
        {
            get { return _useNewValue.GetValueOrDefault(true); }
            set { _useNewValue = value; }
        }

        public string OldValueDisplay
        {
            // Falls back to the raw value's text when no display string was produced, and is null
            // when both are null.
            get { return _oldValueDisplay ?? _oldValue?.ToString(); }
        }

        public string NewValueDisplay
        {
            get { return _newValueDisplay ?? _newValue?.ToString(); }
        }
    }
}
