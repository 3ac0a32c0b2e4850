/*
 * Finds attribute-level differences between a changed object and its stored counterpart and writes
 * chosen values back. GetChanges takes the changed object's detected changes and turns them into
 * MergeItem records through GetFragmentItems, for single fragments and multi fragments alike. Each
 * record holds the stored value, the new value, display strings and a conflict flag. After a
 * caller resolves the conflicts, ApplyChanges writes the chosen values into the original object.
 * It deletes fragments for records that have no attribute name and builds missing multi fragments.
 * It attaches the new fragments only after every item has been processed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using talnerex.SPS.DataLayer;
using talnerex.SPS.DataLayer.DataReader;
using talnerex.SPS.DataLayer.Schema;
using Valnonex.BizLogic.Common.Data;
using talnerex.SPS.Utility;
using Valnonex.Resources;
using talnerex.SPS.Utility.GlobalConfiguration;
namespace Valnonex.BizLogic.Common.Merge
{
    public static class MergeHelper
    {
        /// <summary>
        /// Attribute names GetFragmentItems never turns into merge items.
        /// </summary>
        private static readonly string[] _ignoredAttributeNames = {"TimeStamp"};

        #region ApplyChanges

        /// <summary>
        /// Items are applied one after another with no rollback. If an unresolved conflict throws,
        /// the items before it stay applied and the cached new fragments are never attached.
        /// </summary>
        public static void ApplyChanges(SPSObject originalObject, IEnumerable<MergeItem> mergeItems)
        {
            // Keyed by class name and fragment id, so several items for the same missing fragment
            // fill one new row instead of creating one row each.
            var fragmentCache = new Dictionary<Tuple<string, Guid>, DataRow>();

            foreach (var mergeItem in mergeItems)
            {
                // Multi fragments are addressed by class name and fragment id; single fragments by
                // class name only.
                var existingFragment = mergeItem.IsMultiFragment ? originalObject[mergeItem.ClassName, mergeItem.FragmentID] : originalObject[mergeItem.ClassName];
                if (existingFragment != null)
                {
                    // An item without an attribute name is the removal marker that
                    // GetFragmentItems creates for a Removed fragment.
                    if (string.IsNullOrEmpty(mergeItem.AttributeName))
                    {
                        existingFragment.Delete();
                    }
                    else
                    {
                        // UseNewValueFlag is null only for an item created as a conflict that no
                        // choice has been made for.
                        if (mergeItem.IsConflict && mergeItem.UseNewValueFlag == null)
                        {
                            throw new InvalidOperationException($"Conflict is not resolved for {mergeItem.ClassName}.{mergeItem.AttributeName}");
                        }

                        // OldValue holds the stored value captured by GetChanges, so choosing it
                        // keeps what is already stored. A null choice is written as DBNull.Value.
                        existingFragment[mergeItem.AttributeName] = mergeItem.UseNewValue ? mergeItem.NewValue ?? DBNull.Value : mergeItem.OldValue ?? DBNull.Value;
                    }
                }
                else if (mergeItem.IsMultiFragment || SPSDataEngineSchemaReader.ClassCardinalityUsedInType(mergeItem.ClassID, originalObject.TypeID) == Cardinality.MultiFragment)
                {
                    // The fragment is missing, and it is created only for multi fragments. Removal
                    // markers are skipped, and for these rows the new value is always written
                    // without a conflict check.
                    if (!string.IsNullOrEmpty(mergeItem.AttributeName))
                    {
                        DataRow fragment = GetOrAddFragment(originalObject, fragmentCache, mergeItem.ClassName, mergeItem.FragmentID);
                        fragment[mergeItem.AttributeName] = mergeItem.NewValue ?? DBNull.Value;
                    }
                }
            }

            //Add fragments
            foreach (Tuple<string, Guid> key in fragmentCache.Keys)
            {
                // Fragments are attached only after the loop, so each one already holds all of its
                // attributes when AddFragment sees it.
                DataRow fragment = fragmentCache[key];
                originalObject.AddFragment(key.Item1, fragment);
            }
        }

        #endregion

        #region GetChanges

        /// <summary>
        /// Only the changed object is asked for its changes. The original object serves only to
        /// read the current stored fragment that each change is compared with.
        /// </summary>
        public static List<MergeItem> GetChanges(SPSObject originalSpsObject, SPSObject changedSpsObject)
        {
            ObjectChanges changes = changedSpsObject.DetectChanges();

            var mergeItems = new List<MergeItem>();

            //Process Fragments
            foreach (string className in changes.Classes.Keys)
            {
                ClassChanges classChanges = changes.Classes[className];

                //class names are changed into class ids
                Guid classId = SPSDataEngineSchemaReader.ClassGetIDFromName(className);

                // Single-fragment classes are looked up by class name only; either row may be null
                // if that object has no such fragment.
                string classDisplayName = SPSDataEngineSchemaReader.ClassGetCultureInfo(className);
                DataRow changedFragment = changedSpsObject[className];
                DataRow originalFragment = originalSpsObject[className];
                mergeItems.AddRange(GetFragmentItems(classId, className, classDisplayName, false, classChanges, changedFragment, originalFragment));
            }

            //Process MultiFragments
            foreach (string className in changes.MultiFragments.Keys)
            {
                Guid classId = SPSDataEngineSchemaReader.ClassGetIDFromName(className);
                string classDisplayName = SPSDataEngineSchemaReader.ClassGetCultureInfo(className);

                foreach (ClassChanges classChanges in changes.MultiFragments[className])
                {
                    // The fragment id comes from the change record, so both objects are read at
                    // the same fragment.
                    DataRow changedFragment = changedSpsObject[className, classChanges.FragmentID];
                    DataRow originalFragment = originalSpsObject[className, classChanges.FragmentID];
                    mergeItems.AddRange(GetFragmentItems(classId, className, classDisplayName, true, classChanges, changedFragment, originalFragment));
                }
            }

            return mergeItems;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Creates the row through CreateFragment and sets its ID, but does not attach it;
        /// ApplyChanges adds the cached rows to the object at the end.
        /// </summary>
        private static DataRow GetOrAddFragment(SPSObject obj, IDictionary<Tuple<string, Guid>, DataRow> dict, string className, Guid fragmentID)
        {
            DataRow fragment;
            Tuple<string, Guid> key = Tuple.Create(className, fragmentID);
            if (!dict.ContainsKey(key))
            {
                fragment = obj.CreateFragment(className);
                fragment["ID"] = fragmentID;
                dict.Add(key, fragment);
            }
            else
            {
                fragment = dict[key];
            }
            return fragment;
        }

        /// <summary>
        /// sessionFragment is the changed object's row and dbFragment is the original's row. Items
        /// get their old value from dbFragment, not from the change record.
        /// </summary>
        private static IEnumerable<MergeItem> GetFragmentItems(Guid classID, string className, string classDisplayName, bool isMultiFragment, ClassChanges classChanges, DataRow sessionFragment, DataRow dbFragment)
        {
            var retItems = new List<MergeItem>();

            switch (classChanges.State)
            {
                case DataState.Removed:
                    // A removal becomes one item with null attribute name and values, and only
                    // while the stored fragment still exists; otherwise there is nothing to
                    // delete.
                    if (dbFragment != null)
                    {
                        retItems.Add(new MergeItem(classID, className, classDisplayName, classChanges.FragmentID, isMultiFragment, AttributeType.NotDefined, null, null, null, null, false, null, null));
                    }
                    break;
                case DataState.Modified:
                    // A modification is handled like an addition when the stored fragment exists.
                    // If the stored fragment is gone, the modification produces no items.
                    if (dbFragment != null)
                    {
                        goto case DataState.Added;
                    }

                    break;
                case DataState.Added:
                    IEnumerable<string> targetedAttributes = from k in classChanges.Changes.Keys where Array.IndexOf(_ignoredAttributeNames, k) == -1 select k;
                    foreach (string attribute in targetedAttributes)
                    {
                        AttributeChanges changes = classChanges.Changes[attribute];
                        SPSReaderAttribute readerAtt = SPSDataEngineSchemaReader.ClassGetReaderAttribute(className, attribute);
                        string attributeDisplayName = readerAtt.CultureInfo();
                        // There is no stored fragment for an added fragment, so its stored value
                        // is null and it cannot be a conflict.
                        object dbValue = dbFragment != null ? dbFragment[attribute] : null;
                        // A conflict means the stored value is non-null and equals neither the
                        // value the session started from nor the new value. For example, if the
                        // session read 5 and set 7, a stored 6 is a conflict, while a stored 5 or
                        // 7 is not. A stored DBNull counts as non-null here.
                        bool isConflict = dbValue != null && !((dbValue == null && changes.OldValue == null) || (dbValue != null && dbValue.Equals(changes.OldValue))) && !((dbValue == null && changes.NewValue == null) || (dbValue != null && dbValue.Equals(changes.NewValue)));

                        // Each display string is built against the fragment its value came from,
                        // because currency codes are read from that row.
                        retItems.Add(new MergeItem(classID, className, classDisplayName, classChanges.FragmentID, isMultiFragment, readerAtt.AttributeValueType, attribute, attributeDisplayName, dbValue, changes.NewValue, isConflict, GetValueDisplayString(readerAtt, dbFragment, dbValue), GetValueDisplayString(readerAtt, sessionFragment, changes.NewValue)));
                    }
                    break;
            }

            return retItems;
        }

        private static string GetValueDisplayString(SPSReaderAttribute attribute, DataRow fragment, object value)
        {
            // Null and DBNull both display as the localized NotSet text.
            if (value == null || value is DBNull)
            {
                return GRM.GetString(typeof(MergeHelper).Assembly, "NotSet");
            }

            // Pickup values are looked up in the attribute's pickup table with a filter such as
            // "Value = 3". The first matching row's DisplayExpression is returned, and with no
            // match the code goes on to the checks below.
            if (attribute.PickupAttribute == PickupAttribute.Yes)
            {
                var filter = $"{attribute.PickupAttributeName} = {value}";
                var rows = attribute.PickupTable.Select(filter);
                if (rows.Length != 0)
                {
                    return rows[0]["DisplayExpression"].ToString();
                }
            }

            // A non-pickup short string is read as a reference id. This returns the referenced
            // object's DisplayExpression value, or null when its class has none, and never reaches
            // the switch.
            if (attribute.RelationClass != ObjectRelationType.Pickup && attribute.AttributeValueType == AttributeType.ShortString)
            {
                Guid refId = value.ParseGuid();
                string refClassName = attribute.ReferencedClassName;
                string expr = SPSDataEngineSchemaReader.ClassGetMetaInfo(refClassName, "DisplayExpression");

                return String.IsNullOrEmpty(expr) ? null : ClassReader.GetValue(refClassName, refId, expr) as string;
            }

            switch (attribute.AttributeValueType)
            {
                case AttributeType.FloatingPointCurrenyAmount:
                    // The currency comes from the companion column named after the attribute with
                    // a __CC suffix. If that column holds no string, the configured default
                    // currency symbol is used.
                    var currency = fragment[attribute.Name + "__CC"] as string ?? GlobalConfigurationProvider.Instance.GlobalConfiguration.DefaultCurrency.CurrencySymbol;
                    var culture = System.Globalization.CultureInfo.CurrentCulture;
                    // Puts the currency before or after the amount depending on whether the
                    // current culture writes its symbol first when formatting 10.0. In en-US,
                    // 1234.5 with EUR gives "EUR 1,234.50"; in de-DE it gives "1.234,50 EUR".
                    var format = (10.0).ToString("C", culture).StartsWith(culture.NumberFormat.CurrencySymbol) ? "{1} {0:#,#0.00}" : "{0:#,#0.00} {1}";
                    return String.Format(format, value, currency);
                case AttributeType.DateTime:
                    // The stored value is UTC and is shown in local time with the short date and
                    // time pattern.
                    var dateTime = ((DateTime)value).UTCtoLocalTime();
                    return dateTime.ToString("g");
                case AttributeType.Boolean:
                    // Booleans are stored as integers, and any value above zero shows as Yes.
                    return GRM.GetString(typeof(MergeHelper).Assembly, (int)value > 0 ? "Yes" : "No");
                case AttributeType.FloatingPointRepresentation:
                case AttributeType.FloatingPointFixedPoint:
                    return $"{value:#,#0.00}";
                default:
                    // For other types the result is null, and MergeItem then falls back to the raw
                    // value's ToString.
                    return null;
            }
        }

        #endregion
    }
}
