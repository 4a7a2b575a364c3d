/*
 * Keeps two in-memory name lists in step with edits in the groups and contacts grids, and reads
 * directory objects into a local-to-cloud name map. When a column-2 cell finishes editing, the
 * name typed there is taken out of liCloudSAMs or liCloudContactName. A contact cell that starts
 * editing first puts its current name back, but only if that name came from
 * liOriginalCloudContactName. Each time a text editor opens, its suggestion list is rebuilt from
 * the matching list, so a name typed into one row stops being offered in the others.
 * GetMappedObjects searches the local directory over LDAP for objects whose linking attribute
 * equals a given name and fills a dictionary from local name to cloud account.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Windows.Forms;
using ObbeLix;
using System.Runtime.CompilerServices;

namespace GalmeTec
{
    public partial class Form5 : Form
    {
        /// <summary>
        /// After a group cell in column 2 is edited, the name now in it is dropped from
        /// liCloudSAMs. The editor built in ListGroups_EditingControlShowing then stops suggesting
        /// that name for any other row.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ListGroups_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            string szEmail = "";
            // Pushes the editor's text into the cell, so the Value read below is the edited text.
            ListGroups.CommitEdit(DataGridViewDataErrorContexts.Commit);
            if (e.ColumnIndex == 2)
            {
                if (ListGroups.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null)
                {
                    szEmail = ListGroups.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
                }
                else
                {
                    szEmail = "";
                }
                // An empty cell or a name that is not in the list leaves liCloudSAMs unchanged.
                if (szEmail != "" && liCloudSAMs.Contains(szEmail))
                {
                    liCloudSAMs.Remove(szEmail);
                }
            }
        }

        /// <summary>
        /// Builds a fresh AutoCompleteStringCollection from liCloudSAMs each time an editor opens,
        /// so the suggestions reflect every removal made since the last edit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ListGroups_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            try
            {
                TextBox textBox = null;
                AutoCompleteStringCollection stringCollection = new AutoCompleteStringCollection();
                stringCollection.AddRange(liCloudSAMs.ToArray());
                // Non-text columns give a control that is not a TextBox, so the cast yields null
                // and no suggestions are attached.
                textBox = e.Control as TextBox;
                if (textBox != null)
                {
                    // Suggest mode shows matching names in a drop-down without filling the text
                    // in.
                    textBox.AutoCompleteMode = AutoCompleteMode.Suggest;
                    textBox.AutoCompleteCustomSource = stringCollection;
                    textBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
                }
            }
            catch
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void tabPageContacts_Enter(object sender, EventArgs e)
        {
            // Records the contacts tab as the one last entered, for code that later reads
            // szTabToFocus.
            szTabToFocus = "Contacts";
        }

        /// <summary>
        /// Runs when a contact cell starts editing. Rows whose column 0 or column 1 is still null
        /// are left alone in every column. For other rows, only column 2 is handled: its current
        /// name is made available again and the row's column-0 checkbox is ticked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ListContacts_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            bool fValue = false;
            string szValue = "";
            if (ListContacts.Rows[e.RowIndex].Cells[0].Value == null)
            {
                return;
            }
            if (ListContacts.Rows[e.RowIndex].Cells[1].Value == null)
            {
                return;
            }
            // The checkbox value is read through its string form, so "True" gives true and "False"
            // gives false.
            fValue = Convert.ToBoolean(ListContacts.Rows[e.RowIndex].Cells[0].Value.ToString());
            if (e.ColumnIndex != 2)
            {
                return;
            }
            if (ListContacts.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null)
            {
                szValue = ListContacts.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
            }
            else
            {
                szValue = "";
            }
            // A name goes back only if it is one of the original cloud names and is not already
            // listed, so typed names never enter the suggestions. Example: a cell holding a listed
            // cloud name that was removed at its last end-edit is re-added here, then removed
            // again by ListContacts_CellEndEdit if it is kept.
            if (szValue != "" && !liCloudContactName.Contains(szValue) && liOriginalCloudContactName.Contains(szValue))
            {
                liCloudContactName.Add(szValue);
            }
            // Editing the name marks the row as selected in column 0.
            if (!fValue)
            {
                ListContacts.Rows[e.RowIndex].Cells[0].Value = true;
            }
        }

        /// <summary>
        /// Mirror of ListGroups_CellEndEdit for contacts: the committed column-2 name is removed
        /// from liCloudContactName, so it is no longer suggested for other rows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ListContacts_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            string szEmail = "";
            ListContacts.CommitEdit(DataGridViewDataErrorContexts.Commit);
            if (e.ColumnIndex == 2)
            {
                if (ListContacts.Rows[e.RowIndex].Cells[e.ColumnIndex].Value != null)
                {
                    szEmail = ListContacts.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
                }
                else
                {
                    szEmail = "";
                }
                if (szEmail != "" && liCloudContactName.Contains(szEmail))
                {
                    liCloudContactName.Remove(szEmail);
                }
            }
        }

        /// <summary>
        /// Rebuilds the contact editor's suggestions from liCloudContactName each time an editor
        /// opens. For the row being edited, that list includes the name ListContacts_CellBeginEdit
        /// just put back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ListContacts_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            try
            {
                TextBox textBox = null;
                AutoCompleteStringCollection stringCollection = new AutoCompleteStringCollection();
                stringCollection.AddRange(liCloudContactName.ToArray());

                textBox = e.Control as TextBox;
                if (textBox != null)
                {
                    textBox.AutoCompleteMode = AutoCompleteMode.Suggest;
                    textBox.AutoCompleteCustomSource = stringCollection;
                    textBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills the caller's dictionary with one entry per directory object whose linking
        /// attribute equals szObjectName. The key is the object's local name and the value is its
        /// cloud account. Every failure, from connecting to adding keys, is caught and ignored, so
        /// the dictionary may be left partly filled or unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetMappedObjects(string szObjectType, string szObjectName, ref Dictionary<string, string> dictionary)
        {
            try
            {
                string szLocalDirectoryName = "LDAP://" + szLocalDomain + "/" + szLocalADRoot ;
                string szFilter = "";
                szObjectType = szObjectType.ToLower();    // the tabs pass "Group", "Contact"
                switch (szObjectType)
                {
                    case "user":
                        // The name is escaped before it goes into the filter, so characters such
                        // as parentheses or asterisks in it match literally. Each object type also
                        // uses its own configured linking attribute.
                        szFilter = "(&(objectCategory=person)(objectClass=user)("+szUserLinkingAttribute+"="+EscapeLdapFilterValue(szObjectName)+"))";
                        break;
                    case "group":
                        szFilter = "(&(objectCategory=group)(objectClass=group)("+szGroupLinkingAttribute+"="+EscapeLdapFilterValue(szObjectName)+"))";
                        break;
                    case "contact":
                        szFilter = "(&(objectCategory=person)(objectClass=contact)("+szContactLinkingAttribute+"="+EscapeLdapFilterValue(szObjectName)+"))";
                        break;
                }

                // Values 1 and 2 turn on TLS 1.0 to 1.2 through ServicePointManager. That setting
                // applies to the whole process, not just this search.
                switch (lSSL)
                {
                    case 1:
                    case 2:
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        break;
                }

                // Any nonzero lSSL selects an SSL bind. Zero selects a secure bind with signing
                // and sealing. Example: lSSL = 0 gives Secure|Signing|Sealing, and lSSL = 2 gives
                // Secure|SecureSocketsLayer.
                AuthenticationTypes auth = Convert.ToBoolean(lSSL) ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;
                
                DirectoryEntry localObject = new DirectoryEntry(szLocalDirectoryName, szLocalAdmin, szLocalAdminPwd, auth);
                DirectorySearcher searchLocal = new DirectorySearcher(localObject);
                // A nonzero page size turns on paged searching, so FindAll can return more results
                // than a single server reply holds.
                searchLocal.PageSize = int.MaxValue;
                searchLocal.Filter = szFilter;
                searchLocal.PropertiesToLoad.Add("sAMAccountname");
                searchLocal.PropertiesToLoad.Add("ObjectClass");
                searchLocal.PropertiesToLoad.Add("ObjectGuid");
                searchLocal.PropertiesToLoad.Add(szUserLinkingAttribute);
                searchLocal.PropertiesToLoad.Add(szGroupLinkingAttribute);
                searchLocal.PropertiesToLoad.Add(szContactLinkingAttribute);

                SearchResultCollection src = searchLocal.FindAll();
                
                if (src != null)
                {
                    foreach (SearchResult objSearchResult in src)
                    {
                        string szCloudAccount = "";
                        string szLocalAccount = "";
                        string szLinkedAttribute = "";
                        // Users and groups are keyed by the first sAMAccountName value. A missing
                        // attribute gives an empty key.
                        if (szObjectType == "user")
                        {
                            if (objSearchResult.Properties["sAMAccountname"] != null && objSearchResult.Properties["sAMAccountname"].Count > 0)
                            {
                                szLocalAccount = objSearchResult.Properties["sAMAccountname"][0].ToString();
                            }
                            else
                            {
                                szLocalAccount = "";
                            }
                            if (objSearchResult.Properties[szUserLinkingAttribute] != null && objSearchResult.Properties[szUserLinkingAttribute].Count > 0)
                            {
                                szLinkedAttribute = objSearchResult.Properties[szUserLinkingAttribute][0].ToString();
                            }
                            else
                            {
                                szLinkedAttribute = "";
                            }
                        }
                        else if (szObjectType == "group")
                        {
                            if (objSearchResult.Properties["sAMAccountname"] != null && objSearchResult.Properties["sAMAccountname"].Count > 0)
                            {
                                szLocalAccount = objSearchResult.Properties["sAMAccountname"][0].ToString();
                            }
                            else
                            {
                                szLocalAccount = "";
                            }
                            if (objSearchResult.Properties[szGroupLinkingAttribute] != null && objSearchResult.Properties[szGroupLinkingAttribute].Count > 0)
                            {
                                szLinkedAttribute = objSearchResult.Properties[szGroupLinkingAttribute][0].ToString();
                            }
                            else
                            {
                                szLinkedAttribute = "";
                            }
                        }
                        else if (szObjectType == "contact")
                        {
                            if (objSearchResult.Properties["ObjectGuid"] != null && objSearchResult.Properties["ObjectGuid"].Count > 0)
                            {
                                // Contacts are keyed by their objectGUID, converted from its raw
                                // bytes into the standard Guid string.
                                szLocalAccount = new Guid((byte[])objSearchResult.Properties["ObjectGuid"][0]).ToString();
                            }
                            else
                            {
                                szLocalAccount = "";
                            }
                            if (objSearchResult.Properties[szContactLinkingAttribute] != null && objSearchResult.Properties[szContactLinkingAttribute].Count > 0)
                            {
                                szLinkedAttribute = objSearchResult.Properties[szContactLinkingAttribute][0].ToString();
                            }
                            else
                            {
                                szLinkedAttribute = "";
                            }
                        }

                        // Only objects with a linking value get a cloud lookup. The Office365
                        // connector uses GetCloudObjectAccount, and the other connectors use
                        // GetCloudObjectAccountExternal. Without a linking value the cloud account
                        // stays empty.
                        if (szLinkedAttribute != "")
                        {
                            if (connectorType == Connector.Office365)
                            {
                                szCloudAccount = GetCloudObjectAccount(szLinkedAttribute, szObjectType);
                            }
                            else
                            {
                                szCloudAccount = GetCloudObjectAccountExternal(szLinkedAttribute, szObjectType);
                            }
                        }
                        // Add throws on a key already present, for example two objects with an
                        // empty local name. The exception goes to the catch below, so only entries
                        // added before it remain.
                        dictionary.Add(szLocalAccount, szCloudAccount);
                    }
                }
                
                // The search results, searcher and directory entry are released here, but only
                // when the search completes without an exception.
                src.Dispose();
                searchLocal.Dispose();
                localObject.Close();
                localObject.Dispose();
            }
            catch
            {
            }
        }

    }
}
