/*
 * Shows the lines of LineCollection.Instance in a WPF window, filtered through group tabs built
 * from SettingsDlg.S.BIGroups. BuildTabs lays out the ordinary groups, then a pool tab, then a "+"
 * tab, and creates the pool and plus groups if they are missing. FilterCallback reads the GroupDef
 * in the selected tab's Tag to decide which lines show. Group membership is held as DisplayName
 * strings in GroupDef.Members and is changed by drag and drop, the Delete key and menus; each
 * change ends in Refresh, which runs the filter again. Double-click calls, transfers or picks up a
 * line, and OnChanges starts the blink timer for offering lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Data;
using System.Web;
using System.Diagnostics;
using System.Windows.Threading;
using System.ComponentModel;

namespace xCall
{
    /// <summary>
    /// Interaction-Logik für BusyIndicator.xaml
    /// </summary>
    public partial class BusyIndicator : WindowTemplate
    {
        /// <summary>
        /// Drives the icon blinking of offering lines every 500 ms. Started by OnChanges and
        /// stopped by _blinkTimer_Tick itself once no line is offering any more.
        /// </summary>
        DispatcherTimer _blinkTimer = new DispatcherTimer();

        /// <summary>
        /// Group list from the settings. BuildTabs may append pool and plus groups to it, and
        /// AddGroup and the "+" tab insert new groups before its last entry.
        /// </summary>
        List<GroupDef> _groups;
        /// <summary>
        /// Set in BuildTabs from a group flagged IsPool; FilterCallback and RemoveLine read its
        /// Members.
        /// </summary>
        GroupDef _poolGroup;
        /// <summary>
        /// The group flagged IsFav; it is used as the shown group whenever no tab is selected.
        /// </summary>
        GroupDef _favGroup;

        #region Properties
        App MyApp { get { return (App)Application.Current; } }
        #endregion
        #region "..structors" 

        public BusyIndicator() : base() 
        {            
            InitializeComponent();
        }

        #endregion

        /// <summary>
        /// Clears and rebuilds every tab from _groups: one tab per ordinary group in list order,
        /// then the pool tab, then the "+" tab last. The GroupDef goes into each tab's Tag, which
        /// the filter and the remove paths read.
        /// </summary>
        private void BuildTabs()
        {
            Tabs.Items.Clear();

            GroupDef poolGroup = null;
            GroupDef plusGroup = null;

            foreach (var aGroup in _groups) 
            {
                if (!aGroup.IsPool && !aGroup.IsPlus) 
                {
                    TabItem ti = new TabItem();
                    ti.Header = aGroup.Name;
                    ti.Tag = aGroup;
                    Tabs.Items.Add(ti);
                    // A favourites tab gets Rename and Add but no Delete.
                    SetContextMenu(ti, !aGroup.IsFav);
                }
                if (aGroup.IsPool) 
                { 
                    poolGroup = aGroup;
                    _poolGroup = aGroup;
                }
                if (aGroup.IsFav)
                    _favGroup = aGroup;
                if (aGroup.IsPlus) plusGroup = aGroup;
            }

            // With no pool group stored, one is created and appended to _groups, so the next
            // rebuild finds it.
            if (poolGroup == null)
            {
                poolGroup = new GroupDef();
                poolGroup.IsPool = true;
                poolGroup.Name = Strings.Pool;
                _groups.Add(poolGroup);
            }
            
            TabItem pool = new TabItem();
            pool.Tag = poolGroup;
            pool.Header = poolGroup.Name;
            // The pool tab cannot be deleted; the "+" tab below gets no menu and is not a drop
            // target.
            SetContextMenu(pool, false);
            Tabs.Items.Add(pool);


            if (plusGroup == null) 
            {
                plusGroup = new GroupDef();
                plusGroup.IsPlus = true;
                plusGroup.Name = "+";
                _groups.Add(plusGroup);
            }

            TabItem plus = new TabItem();
            plus.Tag = plusGroup;
            plus.Header = plusGroup.Name;
            Tabs.Items.Add(plus);

            // Favourites, pool and plus alone make a count of 3, so the strip is hidden unless the
            // logged-in filter is on; ShowGroups makes it visible again.
            if (_groups.Count < 4 && !SettingsDlg.S.BIShowLoggedinOnly) 
            {
                Tabs.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Adds Rename, an optional Delete and Add to a tab's menu, and makes the tab a drop target
        /// through DoDrop. The lambdas capture ti, so each menu acts on its own tab.
        /// </summary>
        private void SetContextMenu(TabItem ti, bool showDelete) 
        {
            ContextMenu cm = new ContextMenu();
            
            MenuItem miDel = new MenuItem();
            miDel.Header = Strings.DeleteGroup;
            miDel.Click += (s,e) => { RemoveGroup(ti); };

            MenuItem miRen = new MenuItem();
            miRen.Header = Strings.RenameGroup;
            miRen.Click += (s,e) => { RenameGroup(ti); };

            MenuItem miAdd = new MenuItem();
            miAdd.Header = Strings.AddGroup;
            miAdd.Click += new RoutedEventHandler(AddGroup);

            cm.Items.Add(miRen);
            if (showDelete)
                cm.Items.Add(miDel);
            cm.Items.Add(miAdd);
            ti.ContextMenu = cm;
            ti.AllowDrop = true;
            ti.Drop += new DragEventHandler(DoDrop);
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // _groups must be set before BuildTabs, and BuildTabs must run before the filter is
            // attached, because FilterCallback reads _favGroup and _poolGroup.
            _groups = SettingsDlg.S.BIGroups;
            BuildTabs();
            
            myList.ItemsSource = LineCollection.Instance;
            myList.Items.Filter = new Predicate<object>(FilterCallback);

            myList.Items.SortDescriptions.Add(
                new SortDescription("DisplayName", ListSortDirection.Ascending));

            // The interval is set here, but only OnChanges starts the timer.
            _blinkTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _blinkTimer.Tick += new EventHandler(_blinkTimer_Tick);
        }

        public void InitDone()
        {
            myContextMenu.DataContext = SettingsDlg.S;
        }

        
        // Menu

        private void Pinned(object sender, RoutedEventArgs e)
        {
            SettingsDlg.S.BIPinned = !SettingsDlg.S.BIPinned;
        }


        private void DisplayChanged(object sender, RoutedEventArgs e)
        {
            ChangeDisplayMode();
        }

        private void ShowGroups(object sender, RoutedEventArgs e)
        {
            // Undoes the collapse done in BuildTabs.
            Tabs.Visibility = System.Windows.Visibility.Visible;
        }

        private void OpenCalendar(object sender, RoutedEventArgs e)
        {
            // Acts on the selected list line, not on the clicked one; with no selection nothing
            // happens.
            Line Calling = myList.SelectedItem as Line;

            if (Calling == null) return;

            OutlookHelper.ShowCalendar(Calling.DisplayName);
        }

        private void SendMail(object sender, RoutedEventArgs e)
        {
            // The subject is the path-encoded callback text. The body is the caller info for the
            // first journal entry, escaped as URI data. The recipient is the line's DisplayName,
            // appended as it is.
            string Text = HttpUtility.UrlPathEncode(Strings.Callback);
            string Info = MyApp.CallerInfo(SettingsDlg.S.Journal[0]);
            Line Calling = myList.SelectedItem as Line;

            if (Calling == null) return;

            string mailBody = System.Uri.EscapeDataString(Info);

            Process.Start("mailto:" + Calling.DisplayName + "?subject=" + Text + "&body=" + mailBody);
        }

        /// <summary>
        /// Main line: never shown. Favourites: every line not in the pool. Pool with the logged-in
        /// filter on: every line without a user, plus members. Other groups: members only, and
        /// lines without a user are hidden when the filter is on. Example: filter on, User empty,
        /// Pool tab selected gives true; any other tab gives false.
        /// </summary>
        private bool FilterCallback(object item) 
        {
            Line aLine = item as Line;
            if (aLine.IsMain) return false;

            GroupDef currentGroup = _favGroup;

            if (Tabs.SelectedItem != null)
                currentGroup = ((TabItem)Tabs.SelectedItem).Tag as GroupDef;

            if (currentGroup.IsFav)
            {
                if (SettingsDlg.S.BIShowLoggedinOnly && string.IsNullOrEmpty(aLine.User))
                    return false;
                // Favourites are defined by exclusion: moving a name into the pool hides it there.
                if (_poolGroup.Members.Contains(aLine.DisplayName)) return false;
                return true;
            }
            else 
            {
                if (SettingsDlg.S.BIShowLoggedinOnly && currentGroup.IsPool && string.IsNullOrEmpty(aLine.User))
                    return true;
                
                if (SettingsDlg.S.BIShowLoggedinOnly && string.IsNullOrEmpty(aLine.User))
                    return false;
                return currentGroup.Members.Contains(aLine.DisplayName);
            }
        }

        // Interaction

        private void myList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // sender is the item container, and its DataContext is the line. An idle target is
            // called while the main line is idle, or a transfer is set up while it is connected.
            // An offering target is picked up. Any other state, or no main line, does nothing.
            ContentControl senderControl = sender as ContentControl;
            Line Calling = senderControl.DataContext as Line;
            if (Calling != null)
            {
                Line SourceLine = MyApp.MainLine;
                if (SourceLine != null) 
                {
                    switch (Calling.State) 
                    {
                        case Line.TermStateEnum.Idle:
                            if (SourceLine.State == Line.TermStateEnum.Idle)
                            {
                                MyApp.MakeCall(Calling.Address, "");
                            }
                            if (SourceLine.State == Line.TermStateEnum.Connected) 
                            {
                                SourceLine.SetupTransfer(Calling.Address, "");                                
                            }
                            break;
                        case Line.TermStateEnum.Offering:                        
                            SourceLine.PickUp(Calling.Address);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// An offering line starts the blink timer; Start on a running timer leaves it running.
        /// Refresh then runs the filter again so the change shows.
        /// </summary>
        public void OnChanges(Line aLine)
        {
            if (aLine.State == Line.TermStateEnum.Offering)
            {
                _blinkTimer.Start();
            }

            Refresh();
        }

        /// <summary>
        /// Every 500 ms each offering line's icon switches between the idle and busy images.
        /// </summary>
        void _blinkTimer_Tick(object sender, EventArgs e)
        {
            bool someOffering = false;
            foreach (Line aLine in LineCollection.Instance)
            {
                if (aLine.State == Line.TermStateEnum.Offering)
                {
                    someOffering = true;
                    if (aLine.Icon == "Images/Idle.png")
                    {
                        aLine.Icon = "Images/busy.png";
                    }
                    else
                    {
                        aLine.Icon = "Images/Idle.png";
                    }
                }
            }

            // The first tick that finds no offering line stops the timer, until OnChanges starts
            // it again.
            if (!someOffering) _blinkTimer.Stop();
        }

        #region Dragging

        void Move(object sender,MouseButtonEventArgs e)
        {
            DragMove();
        }

        #endregion

        protected override void OnMinimize() 
        {
            // Minimizing only hides the window and records it as not visible in the settings.
            SettingsDlg.S.BIVisible = false;
            Hide();
        }

        protected override void WindowTemplate_Closing(object sender, CancelEventArgs e)
        {
            Log.W("BI Closing");
            // Without _forceClose, closing is cancelled and turned into hiding, so the window
            // stays in place for showing again.
            if (!_forceClose) 
            {
                e.Cancel = true;
                Hide();
                SettingsDlg.S.BIVisible = false;
            }
        }

        #region DisplayMode

        private void ChangeDisplayMode() 
        {
            // Toggles between 0 and 1; any other stored mode stays as it is.
            switch (SettingsDlg.S.BIDisplayMode) 
            {
                case 0:
                    SettingsDlg.S.BIDisplayMode = 1;
                    break;
                case 1:
                    SettingsDlg.S.BIDisplayMode = 0;
                    break;
            }
            SetDisplayMode();
        }

        public void SetDisplayMode() 
        {
            // Mode 1 maps to the "Large" template; every other value, including unknown ones, maps
            // to "Small".
            string templateKey = "Small";
            switch (SettingsDlg.S.BIDisplayMode)
            {
                case 0:
                    templateKey = "Small";                    
                    break;
                case 1:
                    templateKey = "Large";                    
                    break;
            }            
            myList.ItemTemplate = (DataTemplate)this.Resources[templateKey];

        }

        #endregion

        // Aktionen auf Teilnehmern
      

        private void Line_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is rebuilt on each opening from the selected line; with no selection it is
            // left empty.
            Line Calling = myList.SelectedItem as Line;
            ContextMenu cm = ((StackPanel)sender).ContextMenu;
            cm.Items.Clear();
            if (Calling == null) return;
            
            MenuItem mi = new MenuItem();
            mi.Click += new RoutedEventHandler(SendMail);
            mi.Header = Strings.SendMessage;
            cm.Items.Add(mi);

            if (SettingsDlg.S.OutlookAvailable)
            {
                MenuItem miOpen = new MenuItem();
                miOpen.Header = Strings.OpenCalendar;
                miOpen.Click += new RoutedEventHandler(OpenCalendar);                
                cm.Items.Add(miOpen);

            }
            // Chat is offered only to logged-in lines; the item's Tag carries the line to Chat.
            if (!string.IsNullOrEmpty(Calling.User)) 
            {
                MenuItem miOpen = new MenuItem();
                miOpen.Header = Strings.Chat;
                miOpen.Click += new RoutedEventHandler(Chat);
                miOpen.Tag = Calling;
                cm.Items.Add(miOpen);
            }
            // Absence needs a licence, access and a current or default user; the item shows
            // checked when the line already has an absence.
            if (SettingsDlg.S.AbsencesLicensed && SettingsDlg.S.AccessToAbsences && (!string.IsNullOrEmpty(Calling.User) || !string.IsNullOrEmpty(Calling.DefaultUser)))
            {

                MenuItem miAbsence = new MenuItem()
                {
                    Header = Strings.Absence,
                };
                if (!string.IsNullOrEmpty(Calling.Absence))
                {
                    miAbsence.IsChecked = true;
                }
                miAbsence.Click += new RoutedEventHandler(MakeAbsence);
                cm.Items.Add(miAbsence);

            }
            // Index 0 is the first ordinary group, taken here to be favourites, as is no selected
            // tab (-1, the collapsed tab strip). Only there can a line be removed through the menu.
            if (Tabs.SelectedIndex <= 0) // Fav
            {
                MenuItem miRemove = new MenuItem();
                miRemove.Click += new RoutedEventHandler(RemoveItem);
                miRemove.Header = Strings.Remove;
                cm.Items.Add(miRemove);
            }

        }
        private void MakeAbsence(Object sender, RoutedEventArgs e)
        {
            // Uses the selection at click time.
            Line Calling = myList.SelectedItem as Line;
            MyApp.SetAbsence(Calling);
        }

        private void Chat(Object sender, RoutedEventArgs e)
        {
            MenuItem Sender = sender as MenuItem;
            // The line comes from the Tag set when the menu was built, not from the current
            // selection.
            Line l = Sender.Tag as Line;
            MyApp.Chat.AddHeader(l.User);
        }

        private void RemoveItem(Object sender, RoutedEventArgs e)
        {
            Line Calling = myList.SelectedItem as Line;
            // Tabs run ordinary groups, pool, "+", not in _groups order, so the shown group is
            // looked up by the tab's Tag. With no tab selected, favourites is used, as in
            // FilterCallback.
            int groupIdx = _groups.IndexOf(Tabs.SelectedItem != null ? ((TabItem)Tabs.SelectedItem).Tag as GroupDef : _favGroup);
            RemoveLine(Calling, groupIdx);
        }

        private void myList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {

                // The shown group, found as in RemoveItem.
                int groupIdx = _groups.IndexOf(Tabs.SelectedItem != null ? ((TabItem)Tabs.SelectedItem).Tag as GroupDef : _favGroup);

                // count is fixed first and index 0 is read on each pass. Each RemoveLine ends in
                // Refresh, and a line the filter now hides leaves SelectedItems, so the next
                // selected line moves to index 0. Example: 3 selected gives three passes, each
                // taking the item that is first at that moment.
                for (int z = 0, count = myList.SelectedItems.Count; z < count; z++)
                {
                    Line ln = myList.SelectedItems[0] as Line;
                    RemoveLine(ln, groupIdx);
                }
            }
        }

        /// <summary>
        /// A removed line is added to the pool group, so the favourites no longer list it. It is
        /// then dropped from the given group. The existence check keeps the pool free of
        /// duplicates.
        /// </summary>
        private void RemoveLine(Line line, int groupIdx)
        {
            if (!_poolGroup.Members.Contains(line.DisplayName))
                _poolGroup.Members.Add(line.DisplayName);
            // Removing a name that is not in Members changes nothing.
            _groups[groupIdx].Members.Remove(line.DisplayName);
            Refresh();
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting the "+" tab asks for a name. On OK that plus group becomes an ordinary
            // group in place, and a new plus group is added. On cancel the "+" tab stays selected
            // and nothing changes.
            if (e.AddedItems.Count == 1)
            {
                TabItem ti = e.AddedItems[0] as TabItem;
                
                GroupDef gd = ti.Tag as GroupDef;

                if (gd.IsPlus) 
                {
                    DialogSimpleEntry dl = new DialogSimpleEntry();
                    dl.txtText.Text = Strings.EnterGroupName;
                    dl.txtEntry.Text = "Neue Gruppe";
                    if (dl.ShowDialog() == true)
                    {
                        gd.Name = dl.txtEntry.Text;
                        ti.Header = gd.Name;
                        gd.IsPlus = false;

                        TabItem plusTi = new TabItem();
                        GroupDef plus = new GroupDef();                        
                        plusTi.Tag = plus;
                        plus.IsPlus = true;
                        plus.Name = "+";
                        // The new plus group goes before the last entry of _groups; BuildTabs
                        // still puts the plus tab last, whatever its list position.
                        _groups.Insert(_groups.Count-1,plus);

                        BuildTabs();
                    }
                }
            }
            // Every selection change runs the filter again for the newly shown group.
            Refresh();
        }

        private void Tabs_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The tab strip's own menu is rebuilt on each opening and holds only Add.
            if (Tabs.ContextMenu == null)
                Tabs.ContextMenu = new ContextMenu();
            Tabs.ContextMenu.Items.Clear();
            MenuItem miAdd = new MenuItem();
            miAdd.Click += new RoutedEventHandler(AddGroup);
            miAdd.Header = Strings.AddGroup;
            Tabs.ContextMenu.Items.Add(miAdd);
        }

        void AddGroup(object sender, RoutedEventArgs e)
        {
            
            DialogSimpleEntry dl = new DialogSimpleEntry();
            dl.txtText.Text = Strings.EnterGroupName;
            dl.txtEntry.Focus();
            if (dl.ShowDialog() == true)
            {
                // The new group starts with an empty member list and goes before the last entry of
                // _groups. The rebuild then places it among the ordinary tabs.
                GroupDef gd = new GroupDef();
                gd.Name = dl.txtEntry.Text;
                gd.Members = new System.Collections.Generic.List<string>();
                _groups.Insert(_groups.Count-1,gd);
                BuildTabs();
            }
        }

        private void RemoveGroup(TabItem ti)
        {
            GroupDef removeGd = null;
            // Groups are matched by Name against the tab header, not through the tab's Tag; with
            // duplicate names the last match is removed.
            foreach (var gd in _groups)
            {
                if (gd.Name == ti.Header.ToString())
                {
                    removeGd = gd;
                }
            }
            if (removeGd != null)
            {
                _groups.Remove(removeGd);
                // Only this tab is removed, with no rebuild; the group's member names go with it.
                Tabs.Items.Remove(ti);
            }
        }

        private void RenameGroup(TabItem ti)
        {
            // Every group whose Name equals the header opens its own dialog. After a rename, the
            // later groups are compared with the new header.
            foreach (var gd in _groups)
            {
                if (gd.Name == ti.Header.ToString())
                {
                    DialogSimpleEntry dl = new DialogSimpleEntry();
                    dl.txtText.Text = Strings.EnterGroupName;
                    dl.txtEntry.Text = gd.Name;
                    if (dl.ShowDialog() == true)
                    {
                        gd.Name = dl.txtEntry.Text;
                        ti.Header = gd.Name;
                    }
                }
            }
        }

        private void myList_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ContentControl senderControl = sender as ContentControl;
            if (senderControl != null)
            {
                Line Calling = senderControl.DataContext as Line;
                // Starts a drag that carries the pressed line and allows copy or move; DoDragDrop
                // returns only when the drag ends.
                DragDrop.DoDragDrop(myList.Parent, Calling, DragDropEffects.Copy | DragDropEffects.Move);
            }
        }

        private void DoDrop(object sender, DragEventArgs e)
        {
            TabItem senderTab = sender as TabItem;
            Object o = e.Data.GetData(typeof(Line));
            if (senderTab != null && o != null)
            {
                Line line = o as Line;
                // The name is added once to the group named like the target tab. Unless the key
                // state is exactly ControlKey, it is removed from every other group, the pool
                // included. Example: a drag from A to B without Ctrl leaves the line in B only,
                // and also takes it out of the pool, so favourites list it again.
                foreach (var gd in _groups)
                {
                    if (gd.Name == senderTab.Header.ToString())
                    {
                        if (!gd.Members.Contains(line.DisplayName))
                            gd.Members.Add(line.DisplayName);
                    }
                    else
                    {
                        if (e.KeyStates != DragDropKeyStates.ControlKey)
                        {
                            gd.Members.Remove(line.DisplayName);
                        }
                    }
                }
                Refresh();
            }
        }

        public void Refresh()
        {
            // Runs FilterCallback and the DisplayName sort again on the default view of
            // LineCollection.Instance, the view that myList.Items filters.
            ICollectionView view = CollectionViewSource.GetDefaultView(myList.ItemsSource);
            view.Refresh();
        }
    }
}
