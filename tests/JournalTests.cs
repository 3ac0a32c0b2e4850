/*
 * Exercises JournalManager against the shared test database. Each test creates ticket objects
 * through TestBase, then adds, drafts, updates or bulk-inserts journal entries on them and reads
 * them back through GetObjectEntries or raw SQL. Every entry uses one static creator and one of
 * two entry types, 11 and 12, whose pickup rows the static constructor inserts once: type 11 is
 * visible in the portal and type 12 is not. The tests depend on that pickup data and on the
 * TestTicket schema that TestBase defines.
 */
using System;
using System.Linq;
using talnerex.SPS.DataLayer.Transaction;
using Valnonex.BizLogic.Common.Journal;
using Valnonex.BizLogic.Common.UserProfile;
using Valnonex.BizLogic.Common.Utility;
using Valnonex.Contracts.Platform.Journal;
using Xunit;

namespace Valnonex.BizLogic.Common.Tests
{
    public class JournalTests : TestBase
    {
        /// <summary>
        /// This initializer calls the inherited NewUser, which runs TestBase's static constructor
        /// first, so the database already exists when the user is inserted.
        /// </summary>
        private static readonly (Guid ObjectId, Guid Id) Creator = NewUser("Jo", "Bauer");

        static JournalTests()
        {
            // Two entry types: 11 is visible in the portal with image note.png, and 12 is hidden.
            // Later tests that filter by portal visibility rely on exactly this split.
            Sql("insert into SPSJournalEntryPickupType (ID, Value, DisplayString, Position, Image, VisibleInPortal) values (gen_random_uuid(), 11, 'Note', 1, 'note.png', 1), (gen_random_uuid(), 12, 'Internal', 2, 'lock.png', 0)");
            // Gender 2 makes the creator female, so AddedEntryReadsBack expects the default female
            // photo for a creator whose row has no photo.
            Sql("update SPSUserClassBase set Gender = 2 where ID = '{0}'", Creator.Id);
        }

        /// <summary>
        /// Builds an unsaved entry of the test type with the shared creator. objectId may be
        /// Guid.Empty when the call under test chooses the objects itself.
        /// </summary>
        private static JournalEntry Entry(Guid objectId, string comments, int entryType = 11) =>
            new JournalEntry { ObjectId = objectId, ObjectTypeId = TicketType, EntryType = entryType, Comments = comments, Creator = Creator.Id };

        [Fact]
        public void AddedEntryReadsBack()
        {
            var ticket = NewTicket("Printer", 1);
            // The markup carries an inline handler and a script block. The readback expects both
            // to be stripped and the rest, entity included, to stay HTML.
            var entry = Entry(ticket.ObjectId, "<p onclick=\"steal()\">Fixed &amp; done</p><script>x()</script>");
            // Links the entry to the ticket's TestTicket fragment by class name. The readback
            // expects that fragment id in the single parameter and a descriptor stored under it.
            entry.Parameters.Add(new JournalEntryDataObjectParameter { DataDefinitionName = "TestTicket", FragmentIds = { ticket.Id } });

            var id = JournalManager.AddJournalEntry(entry);
            var read = JournalManager.GetObjectEntries(ticket.ObjectId).FindEntryById(id);

            // Expected in order: sanitized comments, the creator's full name, the default female
            // photo, the type-11 image, portal visibility taken from type 11, the object type and
            // the creator id.
            Assert.Equal(new object[] { "<p>Fixed &amp; done</p>", "Jo Bauer", UserProfileManager.DefaultFemaleUserPhoto, "note.png", true, TicketType, Creator.Id },
                new object[] { read.Comments, read.CreatorName, read.CreatorPhoto, read.EntryImage, read.VisibleInPortal, read.ObjectTypeId, read.Creator });
            Assert.NotNull(read.CreatedDate);
            Assert.Equal(ticket.Id, ((JournalEntryDataObjectParameter)read.Parameters.Single()).FragmentIds.Single());
            var descriptor = read.ObjectDescriptors[ticket.Id];
            // DisplayString comes from the TestTicket class's display expression, which is just
            // Title. It is read here by reflection.
            Assert.Equal("Printer", descriptor.GetType().GetProperty("DisplayString").GetValue(descriptor));
            // The activity row with the entry's id is expected to hold the plain-text form in
            // OriginalSolution, with tags removed and &amp; decoded. That is why a later filter
            // can match plain words.
            Assert.Equal("Fixed & done", DataLayerHelper.RunDirectSQLQuery($"select OriginalSolution from SPSActivityClassUnitOfWork where ID = '{id}'").Rows[0][0]);
            Assert.Throws<ArgumentNullException>(() => JournalManager.AddJournalEntry(null));
        }

        [Fact]
        public void EntryTypeDecidesPortalVisibility()
        {
            var ticket = NewTicket("Screen", 2);
            // Type 12 with VisibleInPortal forced to true: the entry type's pickup flag is
            // expected to win, so the entry reads back as not visible.
            var entry = Entry(ticket.ObjectId, "internal", 12);
            entry.VisibleInPortal = true;

            var id = JournalManager.AddJournalEntry(entry);

            Assert.False(JournalManager.GetObjectEntries(ticket.ObjectId).FindEntryById(id).VisibleInPortal);
        }

        [Fact]
        public void EntryIsWrittenInTheCallersTransaction()
        {
            var ticket = NewTicket("Mouse", 3);
            Guid committed, rolledBack;
            // The second transaction is disposed without Commit, and its insert must be discarded,
            // so afterwards only the committed id is found.
            using (var transaction = new SPSTransaction())
            {
                committed = JournalManager.AddJournalEntry(Entry(ticket.ObjectId, "kept"), transaction);
                transaction.Commit();
            }
            using (var transaction = new SPSTransaction())
            {
                rolledBack = JournalManager.AddJournalEntry(Entry(ticket.ObjectId, "dropped"), transaction);
            }

            var entries = JournalManager.GetObjectEntries(ticket.ObjectId);
            Assert.NotNull(entries.FindEntryById(committed));
            Assert.Null(entries.FindEntryById(rolledBack));
        }

        [Fact]
        public void MultipleEntriesGoToEachMatchingObject()
        {
            var first = NewTicket("Batch A", 4);
            var second = NewTicket("Batch B", 5);
            // The object id stays empty because MultipleEntriesInsert adds a copy to every
            // TestTicket object the filter matches. Both tickets whose titles start with Batch
            // match.
            var entry = Entry(Guid.Empty, "It's moved");
            // The parameter names only the first ticket, yet both copies are expected to carry it
            // unchanged.
            entry.Parameters.Add(new JournalEntryDataObjectParameter { DataDefinition = TicketClass, FragmentIds = { first.Id } });

            JournalManager.MultipleEntriesInsert(entry, TicketClass, "Title like 'Batch%'");

            foreach (var ticket in new[] { first, second })
            {
                var read = JournalManager.GetObjectEntries(ticket.ObjectId).Single();
                Assert.Equal(new object[] { "It's moved", "Jo Bauer", first.Id }, new object[] { read.Comments, read.CreatorName, ((JournalEntryDataObjectParameter)read.Parameters.Single()).FragmentIds[0] });
                // CreatedDate is expected in UTC, within the last minute.
                Assert.InRange(read.CreatedDate.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            }
            // An empty filter is rejected instead of matching every object.
            Assert.Throws<ArgumentNullException>(() => JournalManager.MultipleEntriesInsert(entry, TicketClass, ""));
        }

        [Fact]
        public void DistinctEntriesGoToTheirOwnObjects()
        {
            var first = NewTicket("Desk", 6);
            var second = NewTicket("Chair", 7);
            var withParameter = Entry(second.ObjectId, "two");
            withParameter.Parameters.Add(new JournalEntryDataObjectParameter { DataDefinitionName = "TestTicket", FragmentIds = { second.Id } });

            // Each entry goes to its own object. The first entry has no parameters and must read
            // back with none.
            JournalManager.MultipleDistinctEntriesInsert(new[] { Entry(first.ObjectId, "one"), withParameter });

            var read = JournalManager.GetObjectEntries(first.ObjectId).Single();
            Assert.Equal(new object[] { "one", Creator.Id, 0 }, new object[] { read.Comments, read.Creator, read.Parameters.Count });
            Assert.InRange(read.CreatedDate.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(second.Id, ((JournalEntryDataObjectParameter)JournalManager.GetObjectEntries(second.ObjectId).Single().Parameters[0]).FragmentIds[0]);
            // An empty batch throws ArgumentException.
            Assert.Throws<ArgumentException>(() => JournalManager.MultipleDistinctEntriesInsert(new JournalEntry[0]));
            // Building the command throws InvalidOperationException when any entry's object id is
            // empty.
            Assert.Throws<InvalidOperationException>(() => JournalManager.GetMultipleDistinctEntriesInsertCommand(new[] { Entry(first.ObjectId, "a"), Entry(Guid.Empty, "b") }));
        }

        [Fact]
        public void DraftIsCreatedChangedPublishedAndDeleted()
        {
            var ticket = NewTicket("Lamp", 8);
            // Guid.Empty as the draft id creates a new unpublished entry and returns its id.
            // Drafts are found per object and user, and GetObjectEntries leaves them out.
            var draft = JournalManager.UpdateNotPublishedEntry(Guid.Empty, Entry(ticket.ObjectId, "draft"), false);
            Assert.Equal(draft, JournalManager.GetUserNotPublishedEntry(ticket.ObjectId, Creator.Id).Id);
            Assert.Empty(JournalManager.GetObjectEntries(ticket.ObjectId));

            // Passing the draft id again overwrites its comments rather than adding a second
            // draft.
            JournalManager.UpdateNotPublishedEntry(draft, Entry(ticket.ObjectId, "draft 2"), false);
            Assert.Equal("draft 2", JournalManager.GetUserNotPublishedEntry(ticket.ObjectId, Creator.Id).Comments);

            // Publishing keeps the same id, removes the entry from the drafts and makes it the
            // object's only published entry.
            Assert.Equal(draft, JournalManager.UpdateNotPublishedEntry(draft, Entry(ticket.ObjectId, "final"), true));
            Assert.Null(JournalManager.GetUserNotPublishedEntry(ticket.ObjectId, Creator.Id));
            Assert.Equal("final", JournalManager.GetObjectEntries(ticket.ObjectId).Single().Comments);

            // Empty comments with an existing id delete that entry, even after it was published,
            // and return Guid.Empty. Null comments with no id create nothing.
            Assert.Equal(Guid.Empty, JournalManager.UpdateNotPublishedEntry(draft, Entry(ticket.ObjectId, ""), false));
            Assert.Empty(JournalManager.GetObjectEntries(ticket.ObjectId));
            Assert.Equal(Guid.Empty, JournalManager.UpdateNotPublishedEntry(Guid.Empty, Entry(ticket.ObjectId, null), false));
            Assert.Throws<ArgumentNullException>(() => JournalManager.UpdateNotPublishedEntry(draft, null, false));
        }

        [Fact]
        public void UpdateEntrySetsPortalVisibility()
        {
            var ticket = NewTicket("Cable", 9);
            var id = JournalManager.AddJournalEntry(Entry(ticket.ObjectId, "visible"));

            // Only portal visibility is set on the update; the Guid.Empty id below is rejected.
            JournalManager.UpdateEntry(new UpdateJournalEntry(id) { VisibleInPortal = false });

            Assert.False(JournalManager.GetObjectEntries(ticket.ObjectId).Single().VisibleInPortal);
            Assert.Throws<ArgumentNullException>(() => JournalManager.UpdateEntry(null));
            Assert.Throws<ArgumentException>(() => JournalManager.UpdateEntry(new UpdateJournalEntry(Guid.Empty)));
        }

        [Fact]
        public void ObjectEntriesAreFilteredOrderedAndPaged()
        {
            var ticket = NewTicket("Phone", 42);
            // Entries of types 11, 12, 11 in creation order with comments entry 0 to entry 2, plus
            // a draft that none of the queries below may return.
            var ids = new[] { 11, 12, 11 }.Select((type, i) => JournalManager.AddJournalEntry(Entry(ticket.ObjectId, "entry " + i, type))).ToArray();
            JournalManager.UpdateNotPublishedEntry(Guid.Empty, Entry(ticket.ObjectId, "draft"), false);

            // The default order is newest first.
            Assert.Equal(new[] { ids[2], ids[1], ids[0] }, JournalManager.GetObjectEntries(ticket.ObjectId).Select(e => e.Id));
            // The filter is SQL on the activity row, where ActivityAction holds the entry type.
            Assert.Equal(new[] { ids[1] }, JournalManager.GetObjectEntries(ticket.ObjectId, false, "ActivityAction = 12").Select(e => e.Id));
            // With these flags only the type-11 entries come back, which are the portal-visible
            // ones, still newest first.
            Assert.Equal(new[] { ids[2], ids[0] }, JournalManager.GetObjectEntries(ticket.ObjectId, true, null, true).Select(e => e.Id));
            // Oldest first, page 1 of size 1. The ascending order is ids[0], ids[1], ids[2], so
            // getting ids[1] means pages count from 0.
            Assert.Equal(new[] { ids[1] }, JournalManager.GetObjectEntries(ticket.ObjectId, false, null, new[] { "CreatedDate", "ASC" }, 1, 1).Select(e => e.Id));
            Assert.Equal(new[] { ids[0] }, JournalManager.GetObjectEntries(ticket.ObjectId, false, "OriginalSolution = 'entry 0'", new[] { "CreatedDate", "ASC" }, false).Select(e => e.Id));
            Assert.Null(JournalManager.GetObjectEntries(ticket.ObjectId).FindEntryById(Guid.NewGuid()));
            Assert.Throws<ArgumentNullException>(() => JournalManager.GetObjectEntries(Guid.Empty));

            // This overload's result also carries the type's display string, built as '#' + Number
            // + ' ' + Title, so number 42 and title Phone give #42 Phone. AutoNumberID comes from
            // Number.
            var export = JournalManager.GetObjectEntries(ticket.ObjectId, false, null, 0, 0, true);
            Assert.Equal(new[] { "#42 Phone", "42" }, new[] { export.DisplayString, export.AutoNumberID });
        }
    }
}
