/*
 * Checks how PickupHelper reads pickup tables, which are keyed value lists defined with
 * SPSDefineClass or already present in the schema. The list methods leave out rows with Hidden set
 * and order the rest by Position. The display-string lookups ignore Hidden and require exactly one
 * matching row.
 */
using System;
using System.Linq;
using Xunit;
using Pickups = Valnonex.BizLogic.Common.PickupHelper.PickupHelper;

namespace Valnonex.BizLogic.Common.Tests
{
    public class PickupTests : TestBase
    {
        [Fact]
        public void NonHiddenValuesComeInPositionOrder()
        {
            Sql("select SPSDefineClass(gen_random_uuid(), 'TestPriority', 1, 'Priority', null)");
            Sql("insert into TestPriority (ID, Value, DisplayString, Position, Hidden) values (gen_random_uuid(), 1, 'Low', 3, 0), (gen_random_uuid(), 2, 'High', 1, 0), (gen_random_uuid(), 3, 'Old', 2, 1), (gen_random_uuid(), 4, 'Mid', 2, 0)");

            // Old is hidden. The rest sort by Position 1, 2, 3 as High, Mid, Low, and the keys are
            // the Value column as strings: 2, 4, 1.
            Assert.Equal(new[] { "2", "4", "1" }, Pickups.GetNonHiddenValuesFromPickup("TestPriority").Keys);
            Assert.Equal(new[] { "High", "Mid" }, Pickups.GetNonHiddenValuesFromPickupWhere("TestPriority", "Value > 1").Values);
            // With key and value columns named, the result maps DisplayString to Position, so Low
            // gives 3.
            Assert.Equal("3", Pickups.GetNonHiddenValuesFromPickup("TestPriority", "DisplayString", "Position")["Low"]);
            Assert.Equal("2", Pickups.GetNonHiddenValuesFromPickupWhere("TestPriority", "DisplayString", "Position", "Value = 4").Single().Value);
        }

        [Fact]
        public void ValuesAndStatesGiveTheirDisplayStrings()
        {
            Sql("insert into SPSCommonPickupObjectStatus (ID, Value, DisplayString, Position, Hidden) values (gen_random_uuid(), 1, 'Open', 1, 0), (gen_random_uuid(), 2, 'Closed', 2, 1)");
            Sql("insert into SPSCommonPickupObjectStateReason (ID, Value, DisplayString, Position) values (gen_random_uuid(), 7, 'Solved', 1)");

            // Closed is hidden but still resolves, because lookups by value don't filter on
            // Hidden.
            Assert.Equal("Closed", Pickups.ToDisplayString("SPSCommonPickupObjectStatus", 2));
            Assert.Equal("Open", Pickups.ObjectStateToDisplayString(1));
            Assert.Equal("Solved", Pickups.ObjectStateReasonToDisplayString(7));
        }

        [Fact]
        public void DisplayStringErrors()
        {
            Sql("select SPSDefineClass(gen_random_uuid(), 'TestSeverity', 1, 'Severity', null)");
            Sql("insert into TestSeverity (ID, Value, DisplayString, Position) values (gen_random_uuid(), 1, 'A', 1), (gen_random_uuid(), 1, 'B', 2)");

            // Only the first line is compared, since ArgumentException may append the parameter
            // name on a further line.
            Assert.Equal("The pickup 'NoSuchPickup' does not exist.", Assert.Throws<ArgumentException>(() => Pickups.ToDisplayString("NoSuchPickup", 1)).Message.Split('\n')[0].Trim());
            // A table that exists but is not a pickup is refused, and its name appears in the
            // message.
            Assert.Contains("SPSUserClassBase", Assert.Throws<ArgumentException>(() => Pickups.ToDisplayString("SPSUserClassBase", 1)).Message);
            Assert.Equal("The pickup has no column 'Value' or 'Label'.", Assert.Throws<InvalidOperationException>(() => Pickups.ToDisplayString("TestSeverity", 1, "Value", "Label")).Message);
            // Value 1 matches both A and B, and value 2 below matches no row. Both cases throw.
            Assert.Equal("The pickup value does not match exactly one row.", Assert.Throws<InvalidOperationException>(() => Pickups.ToDisplayString("TestSeverity", 1)).Message);
            Assert.Throws<InvalidOperationException>(() => Pickups.ToDisplayString("TestSeverity", 2));
        }
    }
}
