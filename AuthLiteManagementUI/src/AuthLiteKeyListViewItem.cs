using System;
using System.Windows.Forms;
using Melvator.AuthLite.DataStore;

namespace AuthLiteManagementUI
{
    /// <summary>
    /// Associates an AuthLiteKey with a ListViewItem.  The associated key can be accessed via the Data property.
    /// </summary>
    public class AuthLiteKeyListViewItem : ListViewItem
    {
        private AuthLiteKey key;

        private bool isIntegrated;

        public AuthLiteKey Data
        {
            get { return key; }
        }

        public bool IsIntegrated
        {
            get { return this.isIntegrated; }
        }

        public AuthLiteKeyListViewItem()
        {
        }

        /// <summary>
        /// Column order is user, domain, public id, mode, counter, last modified; GetComparison and
        /// Matches index SubItems by AuthLiteColumns, so the two must stay in step.
        /// </summary>
        public AuthLiteKeyListViewItem(AuthLiteKey key, bool isIntegrated)
        {
            this.key = key;
            this.isIntegrated = isIntegrated;
            
            Name = key.PublicId;
            Text = key.Username == null ? "<not set>" : key.Username;
            SubItems.Add(key.Domain == null ? "<not set>" : key.Domain);
            SubItems.Add(key.PublicId);            
            SubItems.Add(isIntegrated ? "Integrated" : "Split");
            SubItems.Add(Convert.ToString(key.OtpCounter));
            // The "s" format gives sortable local time, so the text comparison used for sorting
            // orders this column by date.
            SubItems.Add( key.LastModified.ToLocalTime().ToString("s") );


            // Image 1 marks integrated keys, 0 split ones.
            ImageIndex = isIntegrated ? 1 : 0;
        }

        public static Comparison<ListViewItem> GetComparison(AuthLiteColumns columnNumber)
        {
            switch (columnNumber)
            {
                case AuthLiteColumns.Username:
                    // Text is also SubItems[0], so the default branch would give the same order.
                    return delegate(ListViewItem left, ListViewItem right) { return string.Compare(left.Text, right.Text, true); };
                case AuthLiteColumns.OtpCounter:
                    // The counter compares by its number, so 9 sorts before 10.
                    return delegate(ListViewItem left, ListViewItem right) { return Nullable.Compare(((AuthLiteKeyListViewItem)left).Data.OtpCounter, ((AuthLiteKeyListViewItem)right).Data.OtpCounter); };
                default:
                    // Every other column is compared as case-insensitive text.
                    return delegate(ListViewItem left, ListViewItem right) { return string.Compare(left.SubItems[(int)columnNumber].Text, right.SubItems[(int)columnNumber].Text, true); };
            }
        }

        /// <summary>
        /// Gets a Comparison that can be used to sort an array or list of AuthLiteKeyListViewItems.
        /// </summary>
        public static Comparison<AuthLiteKeyListViewItem> GetSubclassComparison(AuthLiteColumns columnNumber)
        {
            Comparison<ListViewItem> comparison = GetComparison(columnNumber);
            return delegate(AuthLiteKeyListViewItem left, AuthLiteKeyListViewItem right) { return comparison(left, right); };
        }

        /// <summary>
        /// Returns true if this instance matches the given search pattern, otherwise false.
        /// </summary>
        /// <param name="pattern">The search pattern.  The pattern is always compared in a case-insensitve manner.</param>
        /// <param name="columnNumber">The column to match the search pattern against.  Use All to search in all columns.</param>
        /// <param name="exact">Whether or not the pattern must match a column exactly.  If false, only a substring match is performed.</param>
        public bool Matches(string pattern, AuthLiteColumns columnNumber, bool exact)
        {
            bool result;
            // Lowercasing both sides gives the case-insensitive match; a null pattern throws here.
            pattern = pattern.ToLower();
            
            switch (columnNumber)
            {
                case AuthLiteColumns.Username:
                    result = exact ? Text.ToLower().Equals(pattern) : Text.ToLower().Contains(pattern);
                    break;
                // None searches all columns just as All does.
                case AuthLiteColumns.None:
                case AuthLiteColumns.All:
                    result = exact ? Text.ToLower().Equals(pattern) : Text.ToLower().Contains(pattern);
                    if (!result)
                    {
                        // SubItems includes the Text as its first entry, so the user column is
                        // checked twice.
                        foreach (ListViewItem.ListViewSubItem s in SubItems)
                        {
                            result = exact ? s.Text.ToLower().Equals(pattern) : s.Text.ToLower().Contains(pattern);
                            if (result)
                            {
                                break;
                            }
                        }
                    }
                    break;
                default:
                    result = exact ? SubItems[(int)columnNumber].Text.ToLower().Equals(pattern) : SubItems[(int)columnNumber].Text.ToLower().Contains(pattern);
                    break;
            }

            return result;
        }
    }
}
