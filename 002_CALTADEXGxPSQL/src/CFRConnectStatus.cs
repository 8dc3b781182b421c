namespace CALTADEX.GxP.SQL
{
    /// <summary>
    /// Result of opening the CFR SQLite database. Every value except OK is a failure.
    /// </summary>
    public enum CFRConnectStatus
    {
        OK, // Opened the CFR SQLite database successfully
        FailInvalidDbVersion, // Invalid database version
        FailNoSqlFile, // No SQL file found
        FailCfrFolderNotFound, // CFR folder not found
        FailOther // Failed for another reason
    }
}
