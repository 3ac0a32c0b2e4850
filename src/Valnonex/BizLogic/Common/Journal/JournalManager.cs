/*
 * Writes and reads journal entries, which are fragments that point at an object through UsedInType
 * and TypeID. Single entries are created or edited as SPSFragment instances. Bulk entries are
 * built as InsertQueryCommand insert-select statements with values escaped into SQL text.
 * CreatedDate marks publication: drafts saved without it are found by GetUserNotPublishedEntry and
 * later published or deleted by UpdateNotPublishedEntry, while every GetObjectEntries overload
 * only returns rows that have it. All reads go through LoadEntries, which turns result rows into
 * JournalEntryDisplayData.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using talnerex.SPS.DataLayer;
using talnerex.SPS.DataLayer.Command;
using talnerex.SPS.Instrumentation;
using talnerex.SPS.Utility;
using Valnonex.BizLogic.Common.UserProfile;
using talnerex.SPS.DataLayer.DataReader;
using talnerex.SPS.DataLayer.Transaction;
using Valnonex.Contracts.Platform.Journal;

namespace Valnonex.BizLogic.Common.Journal
{
    public static class JournalManager
    {
        /// <summary>
        /// Writes address the journal class by this ID while LoadEntries queries by JournalClass,
        /// so entries written here are read back only when both refer to the same class.
        /// </summary>
        public static readonly Guid JournalClassId = new Guid("CEE3C1C2-E39F-47de-91A7-669EDEE8DCE3");
        public const string JournalClass = "SPSActivityClassUnitOfWork";
        internal static readonly ILogger Log = LoggerManager.GetLog();

        #region Public Methods

        /// <summary>
        /// Adds the journal entry.
        /// </summary>
        /// <param name="entry">The entry.</param>
        /// <returns></returns>
        public static Guid AddJournalEntry(JournalEntry entry)
        {
            // No caller transaction, so AddEntry saves the fragment on its own.
            return AddJournalEntry(entry, null);
        }

        /// <summary>Adds the journal entry.</summary>
        /// <param name="entry">The entry.</param>
        /// <param name="transaction">The SPS transaction.</param>
        /// <returns></returns>
        public static Guid AddJournalEntry(JournalEntry entry, SPSTransaction transaction)
        {
            if (entry == null) {
                throw new ArgumentNullException("entry");
            }

            // Always publishes, so CreatedDate is stamped and GetObjectEntries can see the entry
            // at once.
            return AddEntry(entry, transaction, true);
        }
        /// <summary>
        /// Creates a new journal fragment with a fresh Guid, fills it from the entry and saves it.
        /// Only publish decides whether it becomes a visible entry or a draft.
        /// </summary>
        private static Guid AddEntry(JournalEntry entry, SPSTransaction transaction, bool publish)
        {
            SPSFragment journal = FragmentRequest.CreateFragment(JournalClassId, Guid.NewGuid());
            journal.IsSecured = Security.IsSecured.No;
            // The object the entry is about goes into UsedInType, and its type into TypeID.
            journal["UsedInType"] = entry.ObjectId;
            journal["TypeID"] = entry.ObjectTypeId;

            // Without publish, CreatedDate stays empty, which is what marks a draft for
            // GetUserNotPublishedEntry.
            if (publish)
                journal["CreatedDate"] = DateTime.UtcNow;

            // The HTML is stored as given, with a plain-text copy beside it. Both columns are left
            // empty for null or empty comments.
            if (!String.IsNullOrEmpty(entry.Comments)) {
                journal["OriginalSolutionHTML"] = entry.Comments;
                journal["OriginalSolution"] = entry.Comments.ConvertHtmlToPlainText();
            }

            journal["ActivityAction"] = entry.EntryType;

            // Creator is written only when it is present and not Guid.Empty.
            if (entry.Creator != null && entry.Creator != Guid.Empty) {
                journal["Creator"] = entry.Creator;
            }

            // Parameters are serialized into one string only when at least one exists; LoadEntries
            // deserializes this column back.
            if (entry.Parameters.Count > 0) {
                journal["SolutionParams"] = entry.Parameters.Serialize();
            }

            // When the SPSJournalEntryPickupType pickup has a row for this entry type, its setting
            // is handed to the entry before VisibleInPortal is read. Otherwise the entry's own
            // flag is stored.
            bool? visibleInPortal = GetVisibilityInPortal(entry.EntryType);
            if (visibleInPortal.HasValue) {
                entry.AdjustVisibilityInPortal(visibleInPortal.Value);
            }

            journal["VisibleInPortal"] = entry.VisibleInPortal ? 1 : 0;

            // Joins the caller's transaction when one is given, otherwise saves immediately on its
            // own.
            if (transaction != null) {
                journal.Update(transaction);
            }
            else {
                journal.Update();
            }

            // The Guid generated when the fragment was created.
            return journal.ID;
        }

        public static void MultipleEntriesInsert(JournalEntry entry, Guid classId, string whereExpression)
        {
            InsertQueryCommand command = GetMultipleEntriesInsertCommand(entry, classId, whereExpression);
            command.Execute();
        }

        /// <summary>
        /// Builds one insert-select that writes a journal row for each row of classId matching
        /// whereExpression. UsedInType and TypeID are copied from each source row's
        /// SPSCommonClassBase values, so entry.ObjectId and ObjectTypeId play no part. The command
        /// is returned unexecuted; MultipleEntriesInsert runs it at once.
        /// </summary>
        public static InsertQueryCommand GetMultipleEntriesInsertCommand(JournalEntry entry, Guid classId, string whereExpression)
        {
            // An empty filter is rejected, so a bulk insert never runs without a condition.
            if (string.IsNullOrEmpty(whereExpression))
                throw new ArgumentNullException("whereExpression");

            // Single quotes are doubled so the text can sit inside a '...' SQL literal; "it's"
            // becomes "it''s".
            string comments = string.IsNullOrEmpty(entry.Comments) ? string.Empty : entry.Comments.Replace("'", "''");

            // Placeholders map as follows: {0} is the entry type number, {1} the quoted creator or
            // NULL, {2} the escaped HTML, {3} its escaped plain-text copy, and {4} the quoted
            // serialized parameters or NULL. CreatedDate comes from GetUTCDate(), so these rows
            // are always published.
            return new InsertQueryCommand(JournalClassId,
                                          "ActivityAction, CreatedDate, Creator, OriginalSolution, OriginalSolutionHtml, UsedInType, TypeID, SolutionParams",
                                          true,
                                          classId,
                                          @"
                    {0} AS ActivityAction
                    ,GetUTCDate() AS CreatedDate
                    ,{1} AS Creator
                    ,'{3}' AS OriginalSolution
                    ,'{2}' AS OriginalSolutionHtml
                    ,T(SPSCommonClassBase).UsedInType AS UsedInType
                    ,T(SPSCommonClassBase).TypeID AS TypeID
                    ,{4} AS SolutionParams".Format(
                                              entry.EntryType,
                                              (entry.Creator == null || entry.Creator == Guid.Empty)
                                                  ? "NULL"
                                                  : "'{0}'".Format(entry.Creator),
                                              comments,
                                              (entry.Comments ?? string.Empty).ConvertHtmlToPlainText().Replace("'", "''"),
                                              entry.Parameters.Count > 0 ? "'{0}'".Format(entry.Parameters.Serialize().Replace("'", "''")) : "NULL"),
                                          whereExpression
                );
        }

        public static void MultipleDistinctEntriesInsert(IEnumerable<JournalEntry> journalEntries)
        {
            InsertQueryCommand command = GetMultipleDistinctEntriesInsertCommand(journalEntries);
            command.Execute();
        }

        /// <summary>
        /// Materializes the sequence once so the checks and the loop see the same items. Empty
        /// input and any entry without an ObjectId are rejected before anything is built.
        /// </summary>
        public static InsertQueryCommand GetMultipleDistinctEntriesInsertCommand(IEnumerable<JournalEntry> journalEntries)
        {
            var entries = journalEntries.ToArray();
            if (entries.Length == 0) {
                throw new ArgumentException("journalEntries");
            }

            if (entries.Any(e => e.ObjectId == Guid.Empty)) {
                throw new InvalidOperationException("ObjectId is not defined in at least one journal entry");
            }

            // Commands for later entries are attached to the first one with Add, and that first
            // command is returned.
            var command = ConvertToInsertQueryCommand(entries.First());
            foreach (var entry in entries.Skip(1)) {
                command.Add(ConvertToInsertQueryCommand(entry));
            }
            return command;
        }

        /// <summary>
        /// Per-entry variant of the bulk insert. The source class is SPSCommonClassBase filtered to
        /// this entry's ObjectId, so UsedInType and TypeID need no class prefix and come from that
        /// object's own rows.
        /// </summary>
        private static InsertQueryCommand ConvertToInsertQueryCommand(JournalEntry entry)
        {
            Guid classId = SPSDataEngineSchemaReader.ClassGetIDFromName("SPSCommonClassBase");
            string comments = string.IsNullOrEmpty(entry.Comments) ? string.Empty : entry.Comments.Replace("'", "''");

            return new InsertQueryCommand(JournalClassId,
                                          "ActivityAction, CreatedDate, Creator, OriginalSolution, OriginalSolutionHtml, UsedInType, TypeID, SolutionParams",
                                          true,
                                          classId,
                                          @"
{0} AS ActivityAction
,GetUTCDate() AS CreatedDate
,{1} AS Creator
,'{3}' AS OriginalSolution
,'{2}' AS OriginalSolutionHtml
,UsedInType AS UsedInType
,TypeID AS TypeID
,{4} AS SolutionParams".Format(
                                              entry.EntryType,
                                              (entry.Creator == null || entry.Creator == Guid.Empty)
                                                  ? "NULL"
                                                  : "'{0}'".Format(entry.Creator),
                                              comments,
                                              (entry.Comments ?? string.Empty).ConvertHtmlToPlainText().Replace("'", "''"),
                                              entry.Parameters.Count > 0 ? "'{0}'".Format(entry.Parameters.Serialize().Replace("'", "''")) : "NULL"),
                                          "[Expression-ObjectID] = '{0}'".Format(entry.ObjectId)
                );
        }

        /// <summary>
        /// Saves or publishes the caller's draft comment. With no entryId, a new entry is added
        /// only when there is text. With an entryId, an empty text deletes the stored entry and
        /// returns Guid.Empty. Otherwise the text is replaced and, when publish is true,
        /// CreatedDate is stamped. Only the comment columns and CreatedDate are changed on an
        /// existing entry.
        /// </summary>
        public static Guid UpdateNotPublishedEntry(Guid entryId, JournalEntry entry, bool publish)
        {
            if (entry == null)
                throw new ArgumentNullException("entry");

            // No entryId and no text writes nothing and falls through to return Guid.Empty.
            if (entryId == Guid.Empty) {
                if (!string.IsNullOrEmpty(entry.Comments)) {
                    return AddEntry(entry, null, publish);
                }
            }
            else {
                SPSFragment comment = FragmentRequest.GetSPSFragment(JournalClassId, entryId);
                comment.IsSecured = Security.IsSecured.No;

                // Clearing the text of an existing entry deletes it rather than storing an empty
                // comment.
                if (string.IsNullOrEmpty(entry.Comments)) {
                    comment.Delete();
                    return Guid.Empty;
                }

                comment["OriginalSolutionHtml"] = entry.Comments;
                comment["OriginalSolution"] = entry.Comments.ConvertHtmlToPlainText();
                // Stamping CreatedDate moves the entry from the draft lookup into GetObjectEntries
                // results.
                if (publish)
                    comment["CreatedDate"] = DateTime.UtcNow;
                comment.Update();
                return comment.ID;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Only VisibleInPortal is written. A null or false value both store 0.
        /// </summary>
        public static void UpdateEntry(UpdateJournalEntry entry)
        {
            if (entry == null)
                throw new ArgumentNullException("entry");

            // An empty Id is rejected before any fetch is attempted.
            if (entry.Id == Guid.Empty)
                throw new ArgumentException("entry.Id");

            SPSFragment fragment = FragmentRequest.GetSPSFragment(JournalClassId, entry.Id);
            fragment.IsSecured = Security.IsSecured.No;

            fragment["VisibleInPortal"] = entry.VisibleInPortal == true ? 1 : 0;

            fragment.Update();
        }

        public static JournalEntryDisplayData GetUserNotPublishedEntry(Guid objectId, Guid userId)
        {
            // A draft is an entry by this creator on this object that has no CreatedDate yet.
            string whereExpression = string.Format("[Expression-ObjectID] = '{0}' AND Creator = '{1}' AND CreatedDate IS NULL", objectId, userId);

            JournalEntryCollection entries = LoadEntries(whereExpression, null);

            // Returns the first matching row, or null when the user has no draft.
            return
                entries.Count > 0
                    ? entries[0]
                    : null;
        }

        public static JournalEntryCollection GetObjectEntries(Guid objectId, int start = 0, int count = 0)
        {
            // Neither the portal nor an extra filter is applied, and the default newest-first
            // order is used.
            return GetObjectEntries(objectId, false, null, start, count, false, null);
        }

        public static JournalEntryCollection GetObjectEntries(Guid objectId, bool allowedInPortal, string filter, int start = 0, int count = 0, bool isExportMode = false, string objectLinkTemplate = null, int timeOffset = 0)
        {
            return GetObjectEntries(objectId, allowedInPortal, filter, null, start, count, isExportMode, objectLinkTemplate, timeOffset);
        }

        public static JournalEntryCollection GetObjectEntries(Guid objectId, bool allowedInPortal, string filter, bool isPortalMode)
        {
            // No paging and default ordering; isPortalMode only reaches LoadEntries and does not
            // change the filter.
            return GetObjectEntries(objectId, allowedInPortal, filter, null, isPortalMode);
        }

        public static JournalEntryCollection GetObjectEntries(Guid objectId, bool allowedInPortal, string filter, string[] orderBy, int start = 0, int count = 0, bool isExportMode = false, string objectLinkTemplate = null, int timeOffset = 0)
        {
            string whereClause = GetWhereClause(objectId, filter, allowedInPortal);
            // In this overload allowedInPortal both limits rows to VisibleInPortal = 1 and is
            // passed as LoadEntries' isPortalMode.
            return LoadEntries(whereClause, orderBy, allowedInPortal, isExportMode, start, count, objectLinkTemplate, timeOffset);
        }

        public static JournalEntryCollection GetObjectEntries(Guid objectId, bool allowedInPortal, string filter, string[] orderBy, bool isPortalMode)
        {
            string whereClause = GetWhereClause(objectId, filter, allowedInPortal);
            return LoadEntries(whereClause, orderBy, isPortalMode);
        }

        /// <summary>
        /// For objectId X, filter "ActivityAction = 3" and allowedInPortal true, the result is
        /// "[Expression-ObjectID] = 'X' AND CreatedDate IS NOT NULL AND (ActivityAction = 3) AND
        /// VisibleInPortal = 1".
        /// </summary>
        private static string GetWhereClause(Guid objectId, string filter, bool allowedInPortal)
        {
            // An empty ID throws ArgumentNullException, not ArgumentException.
            if (objectId == Guid.Empty)
                throw new ArgumentNullException("objectId");

            string whereClause = string.Format("[Expression-ObjectID] = '{0}' AND CreatedDate IS NOT NULL", objectId);

            // The filter is wrapped in parentheses so an OR inside it cannot widen the conditions
            // ANDed around it.
            if (!string.IsNullOrEmpty(filter))
                whereClause += string.Format(" AND ({0})", filter);

            if (allowedInPortal)
                whereClause += " AND VisibleInPortal = 1";

            return whereClause;
        }
               
        /// <summary>
        /// Runs one FragmentRequestBase query and builds a display entry per row. Paging values go
        /// to the request as count then start, and rows default to newest first when orderBy is
        /// null.
        /// </summary>
        private static JournalEntryCollection LoadEntries(string whereExpression, string[] orderBy, bool isPortalMode = false, bool isExportMode = false, int start = 0, int count = 0, string objectLinkTemplate = null, int timeOffset = 0)
        {

            var entries = new JournalEntryCollection();

            // The creator's name is computed from the user class's DisplayExpression metadata.
            // Photo and gender feed the photo URL, and ObjID is the object the entry belongs to.
            var request = new FragmentRequestBase(JournalClass, ColumnSelectOption.AllAttributes,
                "ID, Creator, Creator[" + SPSDataEngineSchemaReader.ClassGetMetaInfo("SPSUserClassBase", "DisplayExpression") + "] As CreatorName, Creator.Photo as CreatorPhoto, Creator.Gender as CreatorGender, OriginalSolutionHTML as Comments, ActivityAction, ActivityAction.Image AS EntryImage, SolutionParams, CreatedDate, T(SPSCommonClassBase).TypeID as TypeID, [Expression-ObjectID] as ObjID, VisibleInPortal",
                count, start, orderBy ?? new[] { "CreatedDate", "DESC"})
            {
                Where = whereExpression
            };

            request.Load();

            foreach(DataRow row in request.DataSet.Tables[0].Rows ) {
                   
                // GUIDs that do not parse become Guid.Empty, and an unparsable ActivityAction
                // becomes 0.
                var typeId = ConvertHelper.ParseGuid(row["TypeID"], Guid.Empty);

                // ID is cast directly, so this relies on the column always holding a Guid.
                var id = (Guid)row["ID"];
                var objectId = ConvertHelper.ParseGuid(row["ObjID"], Guid.Empty);
                var entryType = ConvertHelper.ParseInt(row["ActivityAction"],0);
                var entryImage = ConvertHelper.ParseString(row["EntryImage"], "");

                JournalEntryParameterCollection parameters;
                // A DBNull parameter column gives null from the as-cast, and the entry gets null
                // parameters.
                var paramString = row["SolutionParams"] as string;
                if (paramString != null) {
                    parameters = JournalEntryParameterCollection.Deserialize(paramString);
                } else {
                    parameters = null;
                }

                // Comments are sanitized on every read, while the stored HTML stays as it was
                // saved. CreatedDate becomes null for DBNull through the as-cast.
                JournalEntryDisplayData entry = new JournalEntryDisplayData(id, objectId, typeId, entryType, parameters, isPortalMode, isExportMode, timeOffset)
                {
                    Creator = ConvertHelper.ParseGuid(row["Creator"], Guid.Empty),
                    CreatorName = row["CreatorName"].ToString(),
                    CreatorPhoto = UserProfileManager.GetUserPhotoUrl(row["CreatorPhoto"].ToString(), ConvertHelper.ParseInt(row["CreatorGender"], 0)),
                    Comments = row["Comments"].ToString().SanitizeHtml(),
                    CreatedDate = row["CreatedDate"] as DateTime?,
                    VisibleInPortal = ConvertHelper.ParseBool(row["VisibleInPortal"], false),
                    EntryImage = entryImage,
                    ObjectLinkTemplate = objectLinkTemplate
                };

                entries.Add(entry);
            }
            
            // Runs once over the whole collection after every row is loaded.
            entries.InitializeRelatedParameterValues();

            // Export data is taken from the first entry's object. The GetObjectEntries paths
            // filter on a single ObjectID, so every entry shares it.
            if (entries.Count > 0 & isExportMode)
            {
                var displayExpression = SPSDataEngineSchemaReader.TypeGetMetaInfo(entries[0].ObjectTypeId, "DisplayExpression");
                var displayValue = ConvertHelper.ParseString(ObjectReader.GetValue(entries[0].ObjectTypeId, entries[0].ObjectId, displayExpression), string.Empty);
                entries.DisplayString = displayValue;
                
                var objectType = SPSDataEngineSchemaReader.ObjectTypes.FromId(entries[0].ObjectTypeId);
                var autoNumberAttribute = objectType.AutoNumberAttribute;
                // The auto-number is read with a scalar query on the attribute's own class for
                // that object. A null result is stored as an empty string.
                var command = new ScalarQueryCommand(autoNumberAttribute.BelongsToSchemaObjectClass.ID, autoNumberAttribute.Name, string.Format("[Expression-ObjectID] = '{0}'", entries[0].ObjectId));
                command.Execute();
                entries.AutoNumberID = command.Result != null ? command.Result.ToString() : string.Empty;
            }

            return entries;
        }

        /// <summary>
        /// Looks up the pickup row whose Value equals the entry type; entry type 5 gives the filter
        /// "Value=5". Returns null when the pickup or the row is missing, which leaves the entry's
        /// own setting in place.
        /// </summary>
        private static bool? GetVisibilityInPortal(int entryType)
        {
            var pickup = PickupBroker.Instance.GetPickupDataTable("SPSJournalEntryPickupType");
            if (pickup == null) {
                return null;
            }

            var rows = pickup.Select(string.Format("Value={0}", entryType));
            if (rows.Length > 0) {
                return Convert.ToBoolean(rows[0]["VisibleInPortal"]);
            }

            return null;
        }

        #endregion
    }

    #region Private classes

    /// <summary>
    /// Immutable holder of a type ID, object ID and display string, all set only by the
    /// constructor.
    /// </summary>
    class ObjectDescriptor
    {
        #region Properties

        private Guid _typeId;

        public Guid TypeId
        {
            get { return _typeId; }
        }

        private Guid _objectId;

        public Guid ObjectId
        {
            get { return _objectId; }
        }

        private string _displayString;

        public string DisplayString
        {
            get { return _displayString; }
        }

        #endregion

        #region Constructors

        public ObjectDescriptor(Guid typeId, Guid objectId, string displayString)
        {
            _typeId = typeId;
            _objectId = objectId;
            _displayString = displayString;
        }

        #endregion
    }

    #endregion

}
