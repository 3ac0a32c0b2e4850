using System;
using System.Data;
using System.Collections.Generic;
using Valnonex.Resources;
using talnerex.SPS.DataLayer;
using talnerex.SPS.DataLayer.Schema;
using talnerex.SPS.Instrumentation;
namespace Valnonex.BizLogic.Common.PickupHelper
{
    public class PickupHelper
    {


        /// <summary>
        /// Uses the "Value" and "DisplayString" columns with no filter.
        /// </summary>
        public static Dictionary<string, string> GetNonHiddenValuesFromPickup(string pickupClass)
        {
            return GetNonHiddenValuesFromPickupWhere(pickupClass, "Value", "DisplayString", null);
        }

        public static Dictionary<string, string> GetNonHiddenValuesFromPickupWhere(string pickupClass, string where)
        {
            return GetNonHiddenValuesFromPickupWhere(pickupClass, "Value", "DisplayString", where);
        }

        public static Dictionary<string, string> GetNonHiddenValuesFromPickup(string pickupClass, string valueName, string displyString)
        {
            return GetNonHiddenValuesFromPickupWhere(pickupClass, valueName, displyString, null);
        }

        /// <summary>
        /// Keys are the value column as text, in Position order. A repeated value makes
        /// Dictionary.Add throw ArgumentException, and a DBNull cell becomes an empty string.
        /// </summary>
        public static Dictionary<string, string> GetNonHiddenValuesFromPickupWhere(string pickupClass, string valueName, string displyString, string where)
        {
            Dictionary<string, string> outDict = new Dictionary<string, string>();
            DataTable pickups = PickupBroker.Instance.GetPickupDataTable(pickupClass, where, "Position ASC");
            DataRow[] rows = pickups.Select();
            foreach (DataRow row in rows)
            {
                outDict.Add(row[valueName].ToString(), row[displyString].ToString());
            }
            return outDict;
        }

        /// <summary>
        /// Converts the value of specified pickup into its displayed string representation.
        /// </summary>
        /// <param name="pickupName">Pickup object class name</param>
        /// <param name="value">Value as integer</param>
        /// <returns>The display string equivalent of the value specified.</returns>
        /// <exception cref="System.ArgumentException">
        /// <paramref name="pickupName"/> is not a valid identifier for an existing pickup object class
        /// </exception>
        public static string ToDisplayString(string pickupName, int value)
        {
            return ToDisplayString(pickupName, value, "Value", "DisplayString");
        }

        /// <summary>
        /// Throws ArgumentException when the class is missing or is not a pickup. Throws
        /// InvalidOperationException when a column is absent or when there is not exactly one
        /// match.
        /// </summary>
        public static string ToDisplayString(string pickupName, int value, string valueAttribute, string displayAttribute)
        {
            if (!SPSDataEngineSchemaReader.ClassExists(pickupName) || SPSDataEngineSchemaReader.ClassType(pickupName) != ObjectClassType.Pickup)
            {
                throw new ArgumentException(string.Format(GetString("Error.PickupNotFound"), pickupName), "pickupName");
            }
            DataTable pickup = PickupBroker.Instance.GetPickupAllDataTable(pickupName);
            // Columns are checked before Select, which would otherwise fail on an unknown column
            // name.
            if (!pickup.Columns.Contains(valueAttribute) || !pickup.Columns.Contains(displayAttribute))
            {
                throw new InvalidOperationException(string.Format(GetString("Error.PickupNotHasValue"), valueAttribute, displayAttribute));
            }
            // The value is an int, so the filter is a plain numeric comparison such as "Value =
            // 3".
            DataRow[] rows = pickup.Select(string.Concat(valueAttribute, " = ", value.ToString()));
            if (rows.Length != 1) throw new InvalidOperationException(GetString("Error.IncorrectResult"));
            return rows[0][displayAttribute].ToString();
        }

        /// <summary>
        /// Gets the display string related to the specified object state value.
        /// </summary>
        /// <param name="state">The object state value</param>
        /// <returns>The display string</returns>
        public static string ObjectStateToDisplayString(int state)
        {
            return ToDisplayString("SPSCommonPickupObjectStatus", state);
        }

        /// <summary>
        /// Gets the display string related to the specified object state reason value.
        /// </summary>
        /// <param name="stateReason">The object state reason value</param>
        /// <returns>The display string</returns>
        public static string ObjectStateReasonToDisplayString(int stateReason)
        {
            return ToDisplayString("SPSCommonPickupObjectStateReason", stateReason);
        }

        private static string GetString(string id)
        {
            return GRM.GetString(typeof(PickupHelper), id);
        }
    }
}
