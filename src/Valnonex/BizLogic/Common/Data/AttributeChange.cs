/*
 * Immutable record of one column's change, holding the column name, an original value, a custom
 * value and a skip flag. All four are fixed by the internal constructor and exposed through
 * read-only properties.
 */
namespace Valnonex.BizLogic.Common.Data
{
    public sealed class AttributeChange
    {
        private readonly string _columnName;
        private readonly object _originalValue;
        private readonly object _customValue;
        private readonly bool _skip;

        internal AttributeChange(string columnName, object originalValue, object customValue, bool skip)
        {
            _columnName = columnName;
            _originalValue = originalValue;
            _customValue = customValue;
            _skip = skip;
        }

        public string ColumnName
        {
            get { return _columnName; }
        }

        public object OriginalValue
        {
            get { return _originalValue; }
        }

        public object CustomValue
        {
            get { return _customValue; }
        }

        public bool Skip
        {
            get { return _skip; }
        }
    }
}
