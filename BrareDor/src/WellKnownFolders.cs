namespace PRINELOR
{
    /// <summary>
    /// Enumerated list of well known Exchange folders (as defined by Exchange Server Web
    /// Services).
    /// </summary>
    public enum WellKnownFolders
    {
        /// <summary>
        /// Get the calendar folder that is owned by the user.
        /// </summary>
        Calendar,

        /// <summary>
        /// Get the contacts folder that is owned by the user.
        /// </summary>
        Contacts,

        /// <summary>
        /// Get the deleted items folder that is owned by the user.
        /// </summary>
        DeletedItems,

        /// <summary>
        /// Get the drafts folder that is owned by the user.
        /// </summary>
        Drafts,

        /// <summary>
        /// Get the inbox folder that is owned by the user.
        /// </summary>
        Inbox,

        /// <summary>
        /// Get the journal folder that is owned by the user.
        /// </summary>
        Journal,

        /// <summary>
        /// Get the junk email folder that is owned by the user.
        /// </summary>
        JunkEmail,

        /// <summary>
        /// Get the message root folder (the parent folder of all other folders) that is owned by the user.
        /// </summary>
        MsgFolderRoot,

        /// <summary>
        /// Get the notes folder that is owned by the user.
        /// </summary>
        Notes,

        /// <summary>
        /// Get the outbox folder that is owned by the user.
        /// </summary>
        Outbox,

        /// <summary>
        /// Get the root folder.
        /// </summary>
        Root,

        /// <summary>
        /// Get the search folder that is owned by the user.
        /// </summary>
        SearchFolders,

        /// <summary>
        /// Get the sent items folder that is owned by the user.
        /// </summary>
        SentItems,

        /// <summary>
        /// Get the tasks folder that is owned by the user.
        /// </summary>
        Tasks,

        /// <summary>
        /// Get the voice mail folder that is owned by the user.
        /// </summary>
        VoiceMail
    };
}
