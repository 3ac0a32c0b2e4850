/*
 * Holds journal entries for display, finds one by id, and turns the object references in their
 * parameters into display descriptors. InitializeRelatedParameterValues makes three passes. First
 * it walks every object parameter of every entry and groups the referenced fragment ids by class.
 * Then it runs one load per class. Last, it gives the resulting descriptor dictionary to every
 * entry. The first pass can also write a resolved class id back into a parameter, so the method
 * changes the entries it reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using Valnonex.Contracts.Platform.Journal;
using talnerex.SPS.DataLayer;
using talnerex.SPS.Utility;
namespace Valnonex.BizLogic.Common.Journal
{
    public class JournalEntryCollection : Collection<JournalEntryDisplayData>
    {
        /// <summary>
        /// AutoNumberID
        /// </summary>
        public string AutoNumberID { get; set; }

        /// <summary>
        /// DisplayString
        /// </summary>
        public string DisplayString { get; set; }

        /// <summary>
        /// Tries to find the specified entry by <paramref name="id"/>.
        /// </summary>
        /// <param name="id">The id to find.</param>
        /// <returns>The entry having the specified <paramref name="id"/> if exists, otherwise <see langword="null"/>.</returns>
        public JournalEntryDisplayData FindEntryById(Guid id)
        {
            // Searches in collection order, so with duplicate ids only the first entry is found;
            // returns null for an empty collection or no match.
            return Items.FirstOrDefault(entry => entry.Id == id);
        }

        /// <summary>
        /// Initializes the object descriptors of related parameter values for all entries.
        /// </summary>
        public void InitializeRelatedParameterValues()
        {
            // Maps each class id to its distinct fragment ids, so each class is queried only once
            // however many entries refer to it.
            var toQuery = new Dictionary<Guid, IList<Guid>>();
            // Keyed by the ID column of the loaded rows and shared by all entries; it is not split
            // per entry.
            var descriptors = new Dictionary<Guid, ObjectDescriptor>();

            foreach (var entry in Items)
            {
                foreach (var parameter in entry.Parameters)
                {
                    if (parameter is JournalEntryDataObjectParameter objectParameter)
                    {
                        // When only the class name is known and that class exists, its id is
                        // looked up and stored on the parameter itself, so later callers see the
                        // resolved DataDefinition.
                        if (objectParameter.DataDefinition == Guid.Empty &&
                            !string.IsNullOrEmpty(objectParameter.DataDefinitionName) &&
                            SPSDataEngineSchemaReader.ClassExists(objectParameter.DataDefinitionName))
                        {
                            objectParameter.DataDefinition = SPSDataEngineSchemaReader.ClassGetIDFromName(objectParameter.DataDefinitionName);
                        }
                        // A parameter whose definition still does not name an existing class adds
                        // nothing to the query and gets no descriptors.
                        if (SPSDataEngineSchemaReader.ClassExists(objectParameter.DataDefinition))
                        {
                            if (!toQuery.TryGetValue(objectParameter.DataDefinition, out var idsToQuery))
                            {
                                idsToQuery = new List<Guid>();
                                toQuery.Add(objectParameter.DataDefinition, idsToQuery);
                            }
                            foreach (var objectId in objectParameter.FragmentIds)
                            {
                                // List lookup keeps the ids distinct per class. For example,
                                // entries referencing A, B and B, C of the same class give the
                                // list A, B, C.
                                if (idsToQuery.Contains(objectId))
                                {
                                    continue;
                                }
                                idsToQuery.Add(objectId);
                            }
                        }
                    }
                }
            }

            foreach (var queryInfo in toQuery)
            {
                var classId = queryInfo.Key;
                var ids = queryInfo.Value;

                // Selects each row's ID, the class's DisplayExpression meta info aliased as
                // DisplayString, the object id and the type id, limited to the collected ids by an
                // IN condition.
                var data = FragmentRequestBase.SimpleLoad(
                    classId, $"ID, {SPSDataEngineSchemaReader.ClassGetMetaInfo(classId, "DisplayExpression")} As DisplayString, [Expression-ObjectID] As ObjID, T(SPSCommonClassBase).TypeID as TypeID", AsqlHelper.BuildInCondition("ID", ids));

                foreach (DataRow row in data.Rows)
                {
                    Guid id = (Guid)row["ID"];
                    // If the same id comes back more than once, the first row read is kept.
                    if (!descriptors.ContainsKey(id))
                    {
                        descriptors.Add(id, new ObjectDescriptor((Guid)row["TypeID"], (Guid)row["ObjID"], row["DisplayString"].ToString()));
                    }
                }
            }
            // Initialize Descriptors
            foreach (var entry in Items)
            {
                // Every entry gets the same dictionary instance; entries added after this call
                // have none until the method runs again.
                entry.ObjectDescriptors = descriptors;
            }
        }
    }
}
