/*
 * Lets the user edit a tree of meter groups kept in the database named by Step1.databaseName,
 * using the connection string from Step2.connectionString. On load the control points one shared
 * connection at that string, builds the tree from tbGroups, tbMeterGroups and tbMeters (root
 * groups first, then each level below by recursion), and fills the meter combo box from tbMeters.
 * Button handlers add, rename and remove groups and assign or unassign meters. Each change is
 * written to the database first and then copied into the tree items. All queries share
 * sqlConnGlobal and the single sqlRdr field, so every method closes any reader still open before
 * it runs its own command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using UIMsgBoxAlertService;
using UtilityMng;
using WizardSettings;
using System.Windows;
using DevExpress.Xpf.Editors;
using System.Data.SqlClient;
using System.Windows.Input;
using System.Windows.Media;

namespace ProEnergyWizardPlugin
{
    public partial class Step4_5 : StepBase, IWizardElement
    {
        /// <summary>
        /// The one reader field shared by all methods. By default a SqlConnection allows only one
        /// open reader, so each method closes whatever reader is still here before executing, and
        /// closes its own once it has read it.
        /// </summary>
        private SqlDataReader sqlRdr;
        /// <summary>
        /// Created without a connection string in the constructor. UserControl_Loaded sets the
        /// string, and every database method reopens the connection if it finds it closed.
        /// </summary>
        private SqlConnection sqlConnGlobal;
        private List<MeterItem> metersList;

        /// <summary>
        /// When true at load time, UserControl_Loaded rebuilds the tree even if it already has
        /// items. Loaded then sets it back to false.
        /// </summary>
        public static bool projectChanged;

        public List<MeterItem> MetersList
        {
            get; set;
        }

        public Step4_5():base()
        {
            InitializeComponent();
            // metersList and MetersList point to the same list instance. FillMeters clears and
            // refills it through the property.
            metersList = new List<MeterItem>();
            MetersList = metersList;
            sqlConnGlobal = new SqlConnection();
            projectChanged = false;

        }

        public bool Execute()
        {
            try
            {
                return false;
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Rebuilds the top level of trvGroups from root groups (ParentGroupID null), then fills
        /// every level below through FillGroupsLevel. The query left-joins each group to its meter
        /// links, so a group with no meters gives one row with column 4 null, and a group with
        /// meters gives one row per meter, sorted by GroupID. For example, group 7 with meters A
        /// and B gives two rows: the first finds no node 7, so it creates the group node with child
        /// A, and the second finds node 7 and adds B.
        /// </summary>
        private void FillGroupsTree()
        {
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                    sqlConnGlobal.Open();

                SqlCommand com = new SqlCommand("select grp.GroupID, grp.GroupName, grp.GroupDescr, grp.ParentGroupID, tmg.GroupID, met.MeterName, met.MeterID, met.meterDescr from " + Step1.databaseName + ".dbo.tbGroups grp left join " + Step1.databaseName + ".dbo.tbMeterGroups as tmg on tmg.GroupID = grp.GroupID left join " + Step1.databaseName + ".dbo.tbMeters met on tmg.MeterId = met.MeterId where grp.ParentGroupID is NULL order by grp.GroupID asc", sqlConnGlobal);
                // Closes any reader left open by an earlier call, because this connection can hold
                // only one open reader at a time.
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = com.ExecuteReader();

                // Cleared first so that a reload (F5 or a changed project) does not duplicate
                // nodes.
                trvGroups.Items.Clear();
                while (sqlRdr.Read())
                {
                    // Column 4 is tmg.GroupID, which is null only when the group has no meter
                    // link. Such a group yields a single row, so it is added directly without
                    // looking for an existing node.
                    if (sqlRdr.IsDBNull(4))
                        trvGroups.Items.Add(new MenuItem { Title = sqlRdr.GetString(1) + " " + sqlRdr.GetString(2), Name = sqlRdr.GetString(1), Description = sqlRdr.GetString(2), GroupId = sqlRdr.GetInt32(0), Parent = null, MeterId = 0, isGroup = true, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DimGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White) });
                    else
                    {
                        // Looks only among the top-level items for a node made by an earlier row
                        // of the same group.
                        MenuItem parentItem = GetGroupItem(sqlRdr.GetInt32(0));
                        if (parentItem == null)
                        {
                            parentItem = new MenuItem { Title = sqlRdr.GetString(1) + " " + sqlRdr.GetString(2), Name = sqlRdr.GetString(1), Description = sqlRdr.GetString(2), GroupId = sqlRdr.GetInt32(0), Parent = null, MeterId = 0, isGroup = true, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DimGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White) };
                            trvGroups.Items.Add(parentItem);
                            parentItem.Items.Add(new MenuItem { Title = sqlRdr.GetString(5) + " " + sqlRdr.GetString(7), Name = sqlRdr.GetString(5), Description = "", GroupId = sqlRdr.GetInt32(0), Parent = parentItem, MeterId = sqlRdr.GetInt32(6), isGroup = false, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) });
                        }
                        else
                        {
                            parentItem.Items.Add(new MenuItem { Title = sqlRdr.GetString(5) + " " + sqlRdr.GetString(7), Name = sqlRdr.GetString(5), Description = "", GroupId = sqlRdr.GetInt32(0), Parent = parentItem, MeterId = sqlRdr.GetInt32(6), isGroup = false, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) });
                        }
                    }
                }
                // The reader must be closed before recursing, because FillGroupsLevel opens its
                // own reader on the same connection.
                sqlRdr.Close();

                foreach (MenuItem item in trvGroups.Items)
                {
                    // Each root group loads its subtree recursively, one query per group. Items
                    // with GroupId 0 are skipped.
                    if (item.GroupId != 0)
                        FillGroupsLevel(item);
                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                // A failure here or anywhere in the recursion shows this one message. The tree
                // keeps whatever nodes were already added.
                Step1.wizShowErr(ProEnergyWizardPlugin.Properties.Resources.Error_in_step_initialize__May_be_error_in_database_management);
            }

        }

        /// <summary>
        /// Loads the direct children of itemLevel and their meters, then recurses into each child group.
        /// It uses the same row layout and grouping rules as FillGroupsTree, but looks groups up
        /// only among itemLevel's direct children.
        /// </summary>
        private void FillGroupsLevel(MenuItem itemLevel)
        {
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                    sqlConnGlobal.Open();

                // Same columns and joins as the root query, limited to the direct children of
                // itemLevel.
                SqlCommand com = new SqlCommand(
                        "select grp.GroupID, grp.GroupName, grp.GroupDescr, grp.ParentGroupID, tmg.GroupID, met.MeterName, met.MeterID, met.MeterDescr from " + Step1.databaseName + ".dbo.tbGroups grp " +
                        " left join " + Step1.databaseName + ".dbo.tbMeterGroups as tmg on tmg.GroupID = grp.GroupID" +
                        $" left join {Step1.databaseName}.dbo.tbMeters met on tmg.MeterId = met.MeterId where grp.ParentGroupID = {itemLevel.GroupId} " +
                        " order by grp.GroupID asc", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = com.ExecuteReader();

                while (sqlRdr.Read())
                {
                    if (sqlRdr.IsDBNull(4))
                        itemLevel.Items.Add(new MenuItem { Title = sqlRdr.GetString(1) + " " + sqlRdr.GetString(2), Name = sqlRdr.GetString(1), Description = sqlRdr.GetString(2), GroupId = sqlRdr.GetInt32(0), Parent = itemLevel, MeterId = 0, isGroup = true, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DimGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White) });
                    else
                    {
                        MenuItem parentItem = GetGroupItem(sqlRdr.GetInt32(0), itemLevel);
                        // A row whose group is not yet among itemLevel's children creates that
                        // group node under itemLevel, together with its first meter. Later rows
                        // for the same GroupID land in the else branch.
                        if (parentItem == null && itemLevel.MeterId == 0)
                        {
                            parentItem = new MenuItem { Title = sqlRdr.GetString(1) + " " + sqlRdr.GetString(2), Name = sqlRdr.GetString(1), Description = sqlRdr.GetString(2), GroupId = sqlRdr.GetInt32(0), Parent = itemLevel, MeterId = 0, isGroup = true, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DimGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White) };
                            itemLevel.Items.Add(parentItem);
                            parentItem.Items.Add(new MenuItem { Title = sqlRdr.GetString(5) + " " + sqlRdr.GetString(7), Name = sqlRdr.GetString(5), Description = "", GroupId = sqlRdr.GetInt32(0), Parent = parentItem, MeterId = sqlRdr.GetInt32(6), isGroup = false, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) });
                        }
                        else
                        {
                            parentItem.Items.Add(new MenuItem { Title = sqlRdr.GetString(5) + " " + sqlRdr.GetString(7), Name = sqlRdr.GetString(5), Description = "", GroupId = sqlRdr.GetInt32(0), Parent = parentItem, MeterId = sqlRdr.GetInt32(6), isGroup = false, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) });
                        }
                    }
                }
                // Closed before the recursion below, which runs its own reader on the shared
                // connection.
                sqlRdr.Close();

                // Recursion adds items only to each child's Items, never to itemLevel.Items. That
                // keeps this enumeration valid. Meter nodes sit under child groups, and the
                // isGroup check skips any non-group item.
                foreach (MenuItem item in itemLevel.Items)
                {
                    if (item.isGroup)
                        FillGroupsLevel(item);
                }

            }
            catch (Exception ex)
            {
                string s = ex.Message;
                // Passed up to FillGroupsTree, which shows the error once.
                throw;
            }

        }

        /// <summary>
        /// Loads every meter with MeterID &gt; 0 into MetersList, showing each as name, a space,
        /// then description. It then rebinds cbMeters. Errors are caught here without a message,
        /// leaving the list filled only as far as the reader got.
        /// </summary>
        private void FillMeters()
        {
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                    sqlConnGlobal.Open();

                SqlCommand com = new SqlCommand("select MeterID, MeterName, MeterDescr from " + Step1.databaseName + ".dbo.tbMeters where MeterID > 0", sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = com.ExecuteReader();
                MetersList.Clear();
                while (sqlRdr.Read())
                {
                    MetersList.Add(new MeterItem { MeterID = sqlRdr.GetInt32(0), MeterName = sqlRdr.GetString(1) + " " + sqlRdr.GetString(2) });
                }
                sqlRdr.Close();
                DataContext = this;
                // ItemsSource is set to null first so that the combo box re-reads the same list
                // instance. List<T> raises no change notifications.
                cbMeters.ItemsSource = null;
                cbMeters.ItemsSource = MetersList;
            }
            catch (Exception ex)
            {
                string s = ex.Message;
            }
        }

        /// <summary>
        /// Saves each descendant of it in pre-order: the child row first, then its subtree. A
        /// parent's row is therefore written before its children's rows. The ids returned by
        /// SaveGroupItem are not stored back into the items.
        /// </summary>
        private void SaveGroupItems(MenuItem it)
        {
            foreach (MenuItem i in it.Items)
            {
                SaveGroupItem(i);
                SaveGroupItems(i);
            }
        }

        /// <summary>
        /// Updates the row when tbGroups already holds it-&gt;GroupId; otherwise inserts a new row.
        /// It returns the group's id, or 0 on failure. A new item carries GroupId 0, so unless a
        /// row with GroupID 0 exists, it is inserted and the new id is read back as max(GroupID).
        /// </summary>
        private int SaveGroupItem(MenuItem it)
        {
            int id = 0;
            // Opened outside the try, so a failure to open reaches the caller instead of the error
            // message below.
            if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                sqlConnGlobal.Open();

            try
            {
                if (IsGroupIDExisting(it.GroupId))
                {
                    // A null Parent stores the group as a root (ParentGroupID null). Otherwise the
                    // parent node's GroupId is written as ParentGroupID.
                    if (it.Parent == null)
                    {
                        SqlCommand com = new SqlCommand("update " + Step1.databaseName + ".dbo.tbGroups set GroupDescr=@GroupDescr, GroupName=@GroupName, ParentGroupID= null where GroupID = " + it.GroupId.ToString(), sqlConnGlobal);
                        // ?? "" stores empty text rather than passing a null value to the
                        // parameter.
                        com.Parameters.AddWithValue("@GroupDescr", it.Description ?? "");
                        com.Parameters.AddWithValue("@GroupName", it.Name ?? "");
                        com.ExecuteNonQuery();
                    }
                    else
                    {
                        SqlCommand com = new SqlCommand("update " + Step1.databaseName + ".dbo.tbGroups set GroupDescr=@GroupDescr, GroupName=@GroupName, ParentGroupID=" + it.Parent.GroupId.ToString() + " where GroupID = " + it.GroupId.ToString(), sqlConnGlobal);
                        com.Parameters.AddWithValue("@GroupDescr", it.Description ?? "");
                        com.Parameters.AddWithValue("@GroupName", it.Name ?? "");
                        com.ExecuteNonQuery();
                    }
                    id = it.GroupId;
                }
                else
                {
                    SqlCommand com;
                    if (it.Parent == null)
                    {
                        com = new SqlCommand("insert into " + Step1.databaseName + ".dbo.tbGroups (GroupName,GroupDescr,ParentGroupID) values(@GroupName,@GroupDescr,null)", sqlConnGlobal);
                        com.Parameters.AddWithValue("@GroupName", it.Name ?? "");
                        com.Parameters.AddWithValue("@GroupDescr", it.Description ?? "");
                        com.ExecuteNonQuery();
                    }
                    else
                    {
                        com = new SqlCommand("insert into " + Step1.databaseName + ".dbo.tbGroups (GroupName,GroupDescr,ParentGroupID) values(@GroupName,@GroupDescr," + it.Parent.GroupId.ToString() + ")", sqlConnGlobal);
                        com.Parameters.AddWithValue("@GroupName", it.Name ?? "");
                        com.Parameters.AddWithValue("@GroupDescr", it.Description ?? "");
                        com.ExecuteNonQuery();
                    }
                    // The id of the row just inserted is taken as the highest GroupID in the
                    // table. The loop keeps the last value read.
                    com = new SqlCommand("select max(GroupID) as MaxID from " + Step1.databaseName + ".dbo.tbGroups", sqlConnGlobal);
                    if (sqlRdr != null) sqlRdr.Close();
                    sqlRdr = com.ExecuteReader();
                    if (sqlRdr.HasRows)
                    {
                        while (sqlRdr.Read())
                            id = sqlRdr.GetInt32(0);
                    }
                    else
                        id = 0;
                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                Step1.wizShowErr(ProEnergyWizardPlugin.Properties.Resources.Error_in_update_a_group);
                // 0 tells the caller the save failed. AddGroupButton_Click then leaves the tree
                // unchanged.
                id = 0;
            }
            // Closes the max(GroupID) reader on both the success and the error path.
            if (sqlRdr != null) sqlRdr.Close();

            return id;
        }

        /// <summary>
        /// Searches only the direct children of MI and returns the first with a matching GroupId,
        /// or null.
        /// </summary>
        private MenuItem GetGroupItem(int GroupID, MenuItem MI)
        {
            foreach (MenuItem item in MI.Items)
            {
                if (item.GroupId == GroupID)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Searches only the top-level items of trvGroups and returns the first match, or null.
        /// </summary>
        private MenuItem GetGroupItem(int GroupID)
        {
            foreach (MenuItem item in trvGroups.Items)
            {
                if (item.GroupId == GroupID)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// True when a row with this GroupID exists. Any error counts as false, which makes
        /// SaveGroupItem take the insert path.
        /// </summary>
        private bool IsGroupIDExisting(int GroupID)
        {
            try
            {
                if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                    sqlConnGlobal.Open();

                SqlCommand com = new SqlCommand("select GroupID from " + Step1.databaseName + ".dbo.tbGroups where GroupID=" + GroupID.ToString(), sqlConnGlobal);
                if (sqlRdr != null) sqlRdr.Close();
                sqlRdr = com.ExecuteReader();
                if (sqlRdr.HasRows)
                {
                    sqlRdr.Close();
                    return true;
                }
                else
                {
                    sqlRdr.Close();
                    return false;
                }

            }
            catch
            {
                if (sqlRdr != null) sqlRdr.Close();
                return false;
            }
        }

        /// <summary>
        /// With a group selected, the new group becomes its child. With nothing selected, it
        /// becomes a root. A selected meter node (MeterId != 0) is refused with a message. The row
        /// is inserted first, and the node is added only when a positive id comes back, so the tree
        /// and the table agree. Name is left unset, so the row gets an empty GroupName while the
        /// node shows the New_group title.
        /// </summary>
        private void AddGroupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mItem = (MenuItem)trvGroups.SelectedItem;

                if (mItem != null && mItem.MeterId != 0)
                {
                    Step1.wizShowErr(ProEnergyWizardPlugin.Properties.Resources.The_selected_item_is_a_meter__We_can_not_insert_a_new_group);
                }
                else
                {
                    MenuItem newItem;
                    if (trvGroups.SelectedItem != null)
                        newItem = new MenuItem { Title = ProEnergyWizardPlugin.Properties.Resources.New_group, Description = "", GroupId = 0, Parent = mItem, MeterId = 0, isGroup = true, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White) };
                    else
                        newItem = new MenuItem { Title = ProEnergyWizardPlugin.Properties.Resources.New_group, Description = "", GroupId = 0, Parent = null, MeterId = 0, isGroup = true, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White) };
                    int id = SaveGroupItem(newItem);
                    if (id > 0)
                    {
                        newItem.GroupId = id;
                        if (trvGroups.SelectedItem != null)
                        {
                            mItem.Items.Add(newItem);
                            // Expanded so that the new child is visible at once.
                            mItem.IsExpanded = true;
                        }
                        else
                        {
                            trvGroups.Items.Add(newItem);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
            }
        }

        /// <summary>
        /// Opens the edit panel filled with the selected item's name and description. It collapses
        /// the meter-assign panel and hides spModAss until btSave_Click or btCancel_Click shows it
        /// again.
        /// </summary>
        private void ModifyGroupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mItem = (MenuItem)trvGroups.SelectedItem;
                if (mItem != null)
                {
                    spModifyItem.Visibility = System.Windows.Visibility.Visible;
                    txbxGroupName.Text = mItem.Name;
                    txbxGroupDescr.Text = mItem.Description;
                    spMeterAssign.Visibility = System.Windows.Visibility.Collapsed;
                    spModAss.Visibility = System.Windows.Visibility.Hidden;
                    txbxGroupName.Focus();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Children are removed depth first, then the selected group itself, which stays when one
        /// of its children could not be removed. The meter list is then reloaded.
        /// </summary>
        private void RemoveGroupButton_Click(object sender, RoutedEventArgs e)
        {
            if (Step1.wizShowYesNo(ProEnergyWizardPlugin.Properties.Resources.Are_you_sure_to_remove_a_group__Removing_a_group_will_remove_all_meters_assignement_to_it) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes)
            {
                MenuItem mItem = (MenuItem)trvGroups.SelectedItem;
                // Clears the subtree first. The selected group is removed only when every child
                // went, since the tables are not asked to cascade.
                RemoveGroups(mItem);
                if (mItem == null || mItem.Items.Count == 0)
                    RemoveGroup(mItem);
                // Reloads the combo box after the removal.
                FillMeters();
            }
        }

        /// <summary>
        /// Always takes Items[0], because each successful RemoveGroup takes that child out of
        /// mI.Items and so shrinks the list. Grandchildren are removed before their parent, and a
        /// child whose removal failed stops the loop, leaving it and its parents in place.
        /// </summary>
        private void RemoveGroups(MenuItem mI)
        {
            try
            {
                while (mI.Items.Count > 0)
                {
                    MenuItem child = mI.Items[0];
                    RemoveGroups(child);
                    if (child.Items.Count == 0)
                        RemoveGroup(child);
                    // A failed delete keeps the node (RemoveGroup has shown the error), so stop
                    // rather than try the same child again forever.
                    if (mI.Items.Contains(child))
                        break;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Deletes the group row and its meter links in one transaction, then takes the node out of
        /// its parent's Items, or out of the tree root when there is no parent. The node is removed
        /// only after the commit, so a failed delete leaves it in place. RemoveGroups relies on
        /// that to stop.
        /// </summary>
        private void RemoveGroup(MenuItem mI)
        {
            if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                sqlConnGlobal.Open();

            SqlCommand com;
            // The connection is opened and the transaction begun outside the try, so failures
            // there reach the caller.
            SqlTransaction transact = sqlConnGlobal.BeginTransaction();

            try
            {
                MenuItem parentItem = mI.Parent;

                com = new SqlCommand("delete from " + Step1.databaseName + ".dbo.tbGroups where GroupID = " + mI.GroupId.ToString(), sqlConnGlobal);
                com.Transaction = transact;
                com.ExecuteNonQuery();

                com = new SqlCommand("delete from " + Step1.databaseName + ".dbo.tbMeterGroups where GroupID = " + mI.GroupId.ToString(), sqlConnGlobal);
                com.Transaction = transact;
                com.ExecuteNonQuery();

                transact.Commit();
                if (parentItem != null)
                    parentItem.Items.Remove(mI);
                else
                    trvGroups.Items.Remove(mI);
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                // After a successful Commit the transaction's Connection is null. An error thrown
                // after the commit, while removing the node, therefore skips both the rollback and
                // the message.
                if (transact.Connection != null)
                {
                    transact.Rollback();
                    Step1.wizShowErr(ProEnergyWizardPlugin.Properties.Resources.Error_in_removing_a_group);
                }
            }
        }

        /// <summary>
        /// Links MeterID to the selected group through USP_InsertOrDeleteMeterGroup, passing 0 as
        /// the last argument; MeterRemove passes 1. It then adds a meter node under the group.
        /// </summary>
        private void MeterAssign(int MeterID, string MeterName)
        {
            try
            {

                MenuItem mItem = (MenuItem)trvGroups.SelectedItem;
                if (mItem != null)
                {
                    if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                        sqlConnGlobal.Open();

                    SqlCommand com = new SqlCommand(string.Format("exec {0}.dbo.USP_InsertOrDeleteMeterGroup {1},{2},0", Step1.databaseName, MeterID, mItem.GroupId), sqlConnGlobal);
                    com.ExecuteNonQuery();

                    // A meter node is added only if the group has no child with this MeterId, so
                    // assigning the same meter twice does not duplicate the node.
                    if (!mItem.Items.Any(n => n.MeterId == MeterID))
                    {
                        MenuItem newItem = new MenuItem { Title = MeterName, Description = "", GroupId = mItem.GroupId, Parent = mItem, MeterId = MeterID, ItemBackGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray), ItemForeGround = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) };
                        mItem.Items.Add(newItem);
                    }
                    mItem.IsExpanded = true;

                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                Step1.wizShowErr(ProEnergyWizardPlugin.Properties.Resources.Error_in_assign_a_meter);
            }
        }

        /// <summary>
        /// Expects the selection to be a meter node; SelectedItemChanged shows MeterRemoveButton
        /// only for those. The meter's MeterId and the GroupId of the group it sits in go to the
        /// procedure with 1 as the last argument. The node is then removed from its parent.
        /// </summary>
        private void MeterRemove()
        {
            try
            {
                MenuItem mItem = (MenuItem)trvGroups.SelectedItem;
                if (mItem != null)
                {
                    if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                        sqlConnGlobal.Open();

                    SqlCommand com = new SqlCommand(string.Format("exec {0}.dbo.USP_InsertOrDeleteMeterGroup {1},{2},1", Step1.databaseName, mItem.MeterId, mItem.GroupId), sqlConnGlobal);
                    com.ExecuteNonQuery();

                    MenuItem parent = mItem.Parent;
                    parent.Items.Remove(mItem);
                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
                Step1.wizShowErr(ProEnergyWizardPlugin.Properties.Resources.Error_in_removing_a_meter);
            }
        }

        /// <summary>
        /// Runs each time the control loads. It points the connection at the current Step2
        /// connection string and does nothing when that string is null or empty. The tree is
        /// rebuilt only when it is empty or projectChanged is set, while the meter list is reloaded
        /// every time.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(Step2.connectionString))
                {
                    if (sqlConnGlobal.State == System.Data.ConnectionState.Closed)
                    {
                        sqlConnGlobal.ConnectionString = Step2.connectionString;
                        sqlConnGlobal.Open();
                    }
                    else
                    {
                        // ConnectionString can be changed only while the connection is closed, so
                        // an open connection is closed before the new string is set.
                        sqlConnGlobal.Close();
                        sqlConnGlobal.ConnectionString = Step2.connectionString;
                        sqlConnGlobal.Open();
                    }

                    if (trvGroups.Items.Count == 0 || projectChanged)
                    {
                        FillGroupsTree();
                        MeterAssignButton.Visibility = System.Windows.Visibility.Collapsed;
                        MeterRemoveButton.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    FillMeters();
                    spModifyItem.Visibility = System.Windows.Visibility.Collapsed;
                    spMeterAssign.Visibility = System.Windows.Visibility.Collapsed;
                    projectChanged = false;

                    // Reached only when every step above succeeded. A failure shows the exception
                    // message and leaves CanExecuteNext as it was.
                    CanExecuteNext = true;
                }
            }
            catch (Exception ex)
            {
                Step1.wizShowErr(ex.Message);
            }
        }

        /// <summary>
        /// Copies the edit fields into the selected node, using the same "name description" Title
        /// format as the loaders. It then writes the node with SaveGroupItem. SaveGroupItem shows
        /// its own error, and the panel closes either way.
        /// </summary>
        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mItem = (MenuItem)trvGroups.SelectedItem;
            if (mItem != null)
            {
                mItem.Title = txbxGroupName.Text + " " + txbxGroupDescr.Text;
                mItem.Name = txbxGroupName.Text;
                mItem.Description = txbxGroupDescr.Text;

                SaveGroupItem(mItem);

                spModifyItem.Visibility = System.Windows.Visibility.Collapsed;
                spModAss.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows the group buttons for group nodes and only the meter-remove button for meter
        /// nodes. With nothing selected, the group buttons stay visible so that a root group can be
        /// added.
        /// </summary>
        private void trvGroups_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            MenuItem mItem = (MenuItem)trvGroups.SelectedItem;

            if (mItem != null)
            {
                spMeterAssign.Visibility = System.Windows.Visibility.Collapsed;
                spModAss.Visibility = System.Windows.Visibility.Visible;
                if (mItem.isGroup)
                {
                    MeterAssignButton.Visibility = System.Windows.Visibility.Visible;
                    MeterRemoveButton.Visibility = System.Windows.Visibility.Collapsed;
                    AddGroupButton.Visibility = System.Windows.Visibility.Visible;
                    ModifyGroupButton.Visibility = System.Windows.Visibility.Visible;
                    RemoveGroupButton.Visibility = System.Windows.Visibility.Visible;
                }
                else if (!mItem.isGroup)
                {
                    MeterAssignButton.Visibility = System.Windows.Visibility.Collapsed;
                    MeterRemoveButton.Visibility = System.Windows.Visibility.Visible;
                    AddGroupButton.Visibility = System.Windows.Visibility.Hidden;
                    ModifyGroupButton.Visibility = System.Windows.Visibility.Hidden;
                    RemoveGroupButton.Visibility = System.Windows.Visibility.Hidden;
                    spModifyItem.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    AddGroupButton.Visibility = System.Windows.Visibility.Visible;
                    ModifyGroupButton.Visibility = System.Windows.Visibility.Visible;
                    RemoveGroupButton.Visibility = System.Windows.Visibility.Visible;
                }

                // While the edit panel is open, its fields follow the newly selected item.
                if (spModifyItem.Visibility != Visibility.Collapsed)
                {
                    txbxGroupName.Text = mItem.Name;
                    txbxGroupDescr.Text = mItem.Description;
                }
            }
            else
            {
                AddGroupButton.Visibility = System.Windows.Visibility.Visible;
                ModifyGroupButton.Visibility = System.Windows.Visibility.Visible;
                RemoveGroupButton.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void btCancel_Click(object sender, RoutedEventArgs e)
        {
            spModifyItem.Visibility = System.Windows.Visibility.Collapsed;
            spModAss.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Assigns the chosen meter to the selected group and reloads the combo box. With no meter
        /// chosen, the cast of SelectedValue throws, the catch swallows it, and the assign panel
        /// stays open.
        /// </summary>
        private void btSaveMA_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MeterAssign((int)cbMeters.SelectedValue, ((MeterItem)cbMeters.SelectedItem).MeterName);
                FillMeters();
                spModAss.Visibility = System.Windows.Visibility.Visible;
                spMeterAssign.Visibility = System.Windows.Visibility.Collapsed;
            }
            catch
            {

            }
        }

        private void btCancelMA_Click(object sender, RoutedEventArgs e)
        {
            spModAss.Visibility = System.Windows.Visibility.Visible;
            spMeterAssign.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the meter-assign panel and hides spModAss until btSaveMA_Click or btCancelMA_Click
        /// restores it.
        /// </summary>
        private void MeterAssignButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem mItem = (MenuItem)trvGroups.SelectedItem;
                spModifyItem.Visibility = System.Windows.Visibility.Collapsed;
                spMeterAssign.Visibility = System.Windows.Visibility.Visible;
                spModAss.Visibility = System.Windows.Visibility.Hidden;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Asks for confirmation, then unlinks the selected meter and reloads the combo box.
        /// </summary>
        private void MeterRemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (Step1.wizShowYesNo(ProEnergyWizardPlugin.Properties.Resources.Are_you_sure_to_remove_a_meter_) == UIMsgBoxAlertService.ComponentService.CustomDialogResults.Yes)
            {
                MeterRemove();
                FillMeters();
            }
        }

        /// <summary>
        /// Clears the selected node's IsSelected flag. With no selected item, AddGroupButton_Click
        /// creates a root group.
        /// </summary>
        private void btGroupUnselect_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mItem = (MenuItem)trvGroups.SelectedItem;

            if (mItem != null)
            {
                mItem.IsSelected = false;

            }
        }

        /// <summary>
        /// F5 rebuilds the whole tree from the database through FillGroupsTree.
        /// </summary>
        private void trvGroups_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                FillGroupsTree();
            }
        }
    }

}
