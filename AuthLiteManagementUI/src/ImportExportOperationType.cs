namespace AuthLiteManagementUI {
    /// <summary>
    /// What an import or export operation does; the report dialog names it.
    /// </summary>
    enum ImportExportOperationType {
        Import,
        Export
    }
}
