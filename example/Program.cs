/*
 * Seeds a culture, a location, a user row and a common row that ties the user object to its type
 * and location, along with two pickup tables, then signs that user in. After that it calls the
 * library in a fixed order: product and user helpers, pickup lookups, a profile round trip, a
 * journal entry, and a merge of two loads of the same object. Every later step passes IDs created
 * here, so the seeding and sign-in must come first.
 */
using System;
using System.Linq;
using talnerex.SPS.DataLayer;
using talnerex.SPS.Security;
using Valnonex.BizLogic.Common.Data;
using Valnonex.BizLogic.Common.Journal;
using Valnonex.BizLogic.Common.Merge;
using Valnonex.BizLogic.Common.UserProfile;
using Valnonex.BizLogic.Common.Utility;
using Valnonex.Contracts.Platform.Journal;
using Pickups = Valnonex.BizLogic.Common.PickupHelper.PickupHelper;

namespace Valnonex.Example
{
    /// <summary>
    /// Does a host program's part: makes a user in a location, signs it in, and calls the library.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var userType = SPSDataEngineSchemaReader.TypeGetIDFromName("SPSUserType");
            // userObject is the object that the user and common rows both belong to (their
            // UsedInType), while user is the ID of the user row itself.
            Guid userObject = Guid.NewGuid(), user = Guid.NewGuid(), culture = Guid.NewGuid(), location = Guid.NewGuid();
            // The two pickup inserts run only on an empty table, so a rerun adds no duplicate
            // states or entry types, while the other four rows get new IDs on each run.
            DataLayerHelper.ExecuteNonQuery($@"
                insert into SPSSystemCultureClassBase (ID, Name, Country) values ('{culture}', 'en-GB', 'United Kingdom');
                insert into SPSLocationClassBase (ID, UsedInType, Name, DefaultCulture) values ('{location}', gen_random_uuid(), 'London', '{culture}');
                insert into SPSUserClassBase (ID, UsedInType, FirstName, LastName) values ('{user}', '{userObject}', 'Ada', 'Lovelace');
                insert into SPSCommonClassBase (ID, UsedInType, TypeID, Location) values (gen_random_uuid(), '{userObject}', '{userType}', '{location}');
                insert into SPSCommonPickupObjectStatus (ID, Value, DisplayString, Position)
                    select gen_random_uuid(), v, d, v from (values (1, 'Open'), (2, 'Closed')) as s(v, d) where not exists (select 1 from SPSCommonPickupObjectStatus);
                insert into SPSJournalEntryPickupType (ID, Value, DisplayString, Position, VisibleInPortal)
                    select gen_random_uuid(), 1, 'Note', 1, 1 where not exists (select 1 from SPSJournalEntryPickupType)");
            // The identity carries both IDs from above: the object ID and the user row's ID.
            SpsPrincipal.Current = new SpsPrincipal(new SpsIdentity("ada", userObject, user));

            Console.WriteLine($"Product version: {ProductHelper.ProductVersion}");
            Console.WriteLine($"Current user: {UserHelper.GetCurrentUserName()}, location language {UserHelper.GetLocationDefaultLanguage(user)}");
            Console.WriteLine($"Users: {DataLayerHelper.RunDirectSQLQuery("select count(*) from SPSUserClassBase").Rows[0][0]}");
            // State value 2 was seeded above with the display string Closed.
            Console.WriteLine($"States: {string.Join(", ", Pickups.GetNonHiddenValuesFromPickup("SPSCommonPickupObjectStatus").Select(p => p.Key + " " + p.Value))}; state 2 is {Pickups.ObjectStateToDisplayString(2)}");

            var manager = UserProfileManager.Instance;
            var profile = manager.LoadUserProfile();
            profile.Currency = "EUR";
            profile.SetProperty("Theme", "dark");
            manager.SaveUserProfile();
            // The profile is loaded again after saving, so the printed values are the ones read
            // back rather than the ones just set.
            manager.SaveDirtyData();
            profile = manager.LoadUserProfile();
            Console.WriteLine($"Profile: currency {profile.Currency}, theme {profile.GetProperty("Theme")}, mail language {profile.MailLanguage.Name}, photo {profile.PhotoUrl}");

            // Entry type 1 is the only journal entry type seeded above, Note.
            JournalManager.AddJournalEntry(new JournalEntry { ObjectId = userObject, ObjectTypeId = userType, EntryType = 1, Comments = "<b>Welcome</b>", Creator = user });
            foreach (var entry in JournalManager.GetObjectEntries(userObject))
                Console.WriteLine($"Journal: {entry.CreatedDate:g} {entry.CreatorName}: {entry.Comments}");

            // The object is loaded twice; each load fills its own data set, so editing the second
            // copy leaves the first as the baseline.
            var original = Load(userType, userObject);
            var changed = Load(userType, userObject);
            // The string indexer takes the first SPSUserClassBase row of the second copy only.
            changed["SPSUserClassBase"]["Position"] = "Analyst";
            Console.WriteLine($"Changed: {string.Join(", ", changed.DetectChanges().Classes.SelectMany(c => c.Value.Changes.Keys))}");
            var items = MergeHelper.GetChanges(original, changed);
            // The items are applied to the first copy, so the last line can show whether it now
            // holds Analyst.
            MergeHelper.ApplyChanges(original, items);
            Console.WriteLine($"Merged: {string.Join(", ", items.Select(i => $"{i.AttributeName} {i.OldValueDisplay} -> {i.NewValueDisplay}"))}; position now {original["SPSUserClassBase"]["Position"]}");
        }

        /// <summary>
        /// Builds a new request on each call and loads every class of the type for one object, so
        /// two calls never share a data set.
        /// </summary>
        private static SPSObject Load(Guid typeId, Guid objectId)
        {
            var request = new ObjectRequest(typeId, objectId, FragmentSelectOption.Default);
            request.Load();
            return request.SpsObject;
        }
    }
}
