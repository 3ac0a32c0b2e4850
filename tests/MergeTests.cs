/*
 * Tests SPSObject change tracking and MergeHelper on objects of the test ticket type. Each test
 * loads the same object more than once: one copy is edited in memory, and another is read back
 * from the database, sometimes after a raw SQL update made behind the edited copy. DetectChanges
 * reports states per class and per fragment on a single copy. GetChanges compares an original with
 * an edited copy and yields one item per changed attribute or removed fragment, with display
 * strings and conflict flags. ApplyChanges writes the chosen side of each item into the original
 * and throws while any conflict is left undecided.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using talnerex.SPS.DataLayer;
using Valnonex.BizLogic.Common.Data;
using Valnonex.BizLogic.Common.Merge;
using Xunit;

namespace Valnonex.BizLogic.Common.Tests
{
    public class MergeTests : TestBase
    {
        /// <summary>
        /// Reads the object from the database on every call, so two calls give independent copies.
        /// </summary>
        private static SPSObject Load(Guid objectId)
        {
            var request = new ObjectRequest(TicketType, objectId, FragmentSelectOption.Default);
            request.Load();
            return request.SpsObject;
        }

        /// <summary>
        /// Number 5 matters: ApplyChangesWritesTheChosenValuesIntoTheOriginal expects it back when
        /// the old value is chosen.
        /// </summary>
        private static (Guid ObjectId, Guid Id) TicketWithItems(string title, params Guid[] items)
        {
            var ticket = NewTicket(title, 5);
            foreach (var item in items)
                Sql("insert into TestTicketItem (ID, UsedInType, Note) values ('{0}', '{1}', 'note {0}')", item, ticket.ObjectId);
            return ticket;
        }

        /// <summary>
        /// CreateFragment gives the row an ID that callers read back. AddFragment attaches the row,
        /// so DetectChanges and GetChanges see it as added.
        /// </summary>
        private static DataRow AddItem(SPSObject obj, string note)
        {
            var row = obj.CreateFragment("TestTicketItem");
            row["Note"] = note;
            obj.AddFragment("TestTicketItem", row);
            return row;
        }

        [Fact]
        public void DetectChangesFindsModifiedAddedAndRemovedFragments()
        {
            var kept = Guid.NewGuid();
            var removed = Guid.NewGuid();
            var obj = Load(TicketWithItems("Router", kept, removed).ObjectId);
            Assert.False(obj.DetectChanges().HasChanged);

            obj["TestTicket"]["Title"] = "Modem";
            // The binary attachment change is not expected among the reported changes; only Title
            // is.
            obj["TestTicket"]["Attachment"] = new byte[] { 1 };
            var added = AddItem(obj, "new");
            obj["TestTicketItem", removed].Delete();
            var changes = obj.DetectChanges();

            var ticket = changes.Classes["TestTicket"];
            Assert.Equal(DataState.Modified, ticket.State);
            Assert.Equal(new object[] { "Title", "Router", "Modem" }, new[] { ticket.Changes.Single().Key, ticket.Changes["Title"].OldValue, ticket.Changes["Title"].NewValue });
            var items = changes.MultiFragments["TestTicketItem"];
            // Sorting by state relies on Added coming before Removed in DataState.
            Assert.Equal(new[] { ((Guid)added["ID"], DataState.Added), (removed, DataState.Removed) }, items.Select(i => (i.FragmentID, i.State)).OrderBy(i => i.State));
            Assert.Equal("new", items.Single(i => i.State == DataState.Added).Changes["Note"].NewValue);
        }

        [Fact]
        public void GetChangesDescribesEachChangedAttribute()
        {
            // The invariant culture fixes the number and date formats the display strings are
            // compared with, such as 1,234.50.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var owner = NewUser("Uma", "Kern");
            Sql("insert into TestImpact (ID, Value, DisplayString, Position) values (gen_random_uuid(), 2, 'High', 1)");
            var removed = Guid.NewGuid();
            var ticket = TicketWithItems("Old", removed);
            var changed = Load(ticket.ObjectId);
            var row = changed["TestTicket"];
            var due = new DateTime(2026, 1, 2, 3, 4, 0);
            // Sets one value of each attribute kind defined in TestBase. This includes TimeStamp,
            // which GetChanges is expected to skip.
            foreach (var (name, value) in new (string, object)[] { ("Title", "Mine"), ("Impact", 2), ("Owner", owner.Id), ("Amount", 1234.5m), ("Amount__CC", "USD"),
                ("DueDate", due), ("Done", 1), ("Hours", 2.5), ("TimeStamp", 7) })
                row[name] = value;
            changed["TestTicketItem", removed].Delete();
            // Title and Done are changed in the database after the edited copy was loaded, so they
            // differ on both sides and are expected to be conflicts. Impact, changed only in the
            // copy, is not a conflict.
            Sql("update TestTicket set Title = 'Theirs', Done = 0 where ID = '{0}'", ticket.Id);

            // The removed fragment's item has no attribute name, so it is keyed by the empty
            // string. A second nameless item would make ToDictionary throw.
            var items = MergeHelper.GetChanges(Load(ticket.ObjectId), changed).ToDictionary(i => i.AttributeName ?? "");

            var title = items["Title"];
            Assert.Equal(new object[] { TicketClass, "Ticket", "Title label", ticket.Id, false, "Theirs", "Mine", true },
                new object[] { title.ClassID, title.ClassDisplayName, title.AttributeDisplayName, title.FragmentID, title.IsMultiFragment, title.OldValue, title.NewValue, title.IsConflict });
            Assert.False(items["Impact"].IsConflict);
            Assert.True(items["Done"].IsConflict);
            // Impact's empty old value shows as (not set), and its new value 2 goes through
            // TestImpact's expression, DisplayString plus '!'. Owner shows first and last name,
            // Amount takes its code from Amount__CC, and Done shows 0 and 1 as No and Yes.
            Assert.Equal(new[] { "(not set)", "High!", "Uma Kern", "USD 1,234.50", DateTime.SpecifyKind(due, DateTimeKind.Utc).ToLocalTime().ToString("g"), "No", "Yes", "2.50" },
                new[] { items["Impact"].OldValueDisplay, items["Impact"].NewValueDisplay, items["Owner"].NewValueDisplay, items["Amount"].NewValueDisplay,
                    items["DueDate"].NewValueDisplay, items["Done"].OldValueDisplay, items["Done"].NewValueDisplay, items["Hours"].NewValueDisplay });
            Assert.False(items.ContainsKey("TimeStamp"));
            Assert.Equal((removed, true), (items[""].FragmentID, items[""].IsMultiFragment));

            var original = Load(ticket.ObjectId);
            // Applying while the Title and Done conflicts are undecided throws. After choosing the
            // database's title and the copy's Done, the apply succeeds.
            Assert.Throws<InvalidOperationException>(() => MergeHelper.ApplyChanges(original, items.Values));
            title.UseOldValue = true;
            items["Done"].UseNewValue = true;
            MergeHelper.ApplyChanges(original, items.Values);
            Assert.Equal(new object[] { "Theirs", 1 }, new[] { original["TestTicket"]["Title"], original["TestTicket"]["Done"] });
        }

        [Fact]
        public void ApplyChangesWritesTheChosenValuesIntoTheOriginal()
        {
            var removed = Guid.NewGuid();
            var ticket = TicketWithItems("Before", removed);
            var changed = Load(ticket.ObjectId);
            changed["TestTicket"]["Title"] = "After";
            changed["TestTicket"]["Number"] = 9;
            changed["TestTicketItem", removed].Delete();
            var added = (Guid)AddItem(changed, "added")["ID"];
            var original = Load(ticket.ObjectId);
            var items = MergeHelper.GetChanges(original, changed);
            // Choosing the old value for Number keeps the loaded 5 instead of 9. Items with no
            // choice and no conflict, like Title, take the new value.
            items.Single(i => i.AttributeName == "Number").UseOldValue = true;

            MergeHelper.ApplyChanges(original, items);

            Assert.Equal(new object[] { "After", 5 }, new[] { original["TestTicket"]["Title"], original["TestTicket"]["Number"] });
            // The removed fragment stays in the original but is marked deleted, and the added
            // fragment is copied in with its note.
            Assert.Equal(DataRowState.Deleted, original["TestTicketItem", removed].RowState);
            Assert.Equal("added", original["TestTicketItem", added]["Note"]);
        }
    }
}
