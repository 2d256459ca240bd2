namespace AuthLiteManagementUI {
    /// <summary>
    /// The key list's columns, valued by their index in the list view.  None (nothing sorted yet)
    /// and All (search every column) lie outside the column range.
    /// </summary>
    public enum AuthLiteColumns {
        None = -1,
        Username = 0,
        Domain = 1,
        PublicId = 2,
        KeyMode = 3,
        OtpCounter = 4,
        LastModified = 5,
        All = 6
    }
}
