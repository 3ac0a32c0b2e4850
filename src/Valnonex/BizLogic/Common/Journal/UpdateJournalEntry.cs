/*
 * Request to change an existing journal entry's portal visibility, identified by a fixed ID.
 */
using System;
using Valnonex.Contracts.Platform.Journal;

namespace Valnonex.BizLogic.Common.Journal
{
    public class UpdateJournalEntry
    {
        public Guid Id { get; private set; }
        public bool? VisibleInPortal { get; set; }

        public UpdateJournalEntry(Guid id)
        {
            Id = id;
        }
    }
}
