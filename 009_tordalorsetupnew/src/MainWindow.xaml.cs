/*
 * Runs a setup wizard window that checks which server components are present on the machine and
 * launches each component's installer on request. A tree of nodes picks a tab page, and the tab
 * strip itself is hidden; each page shows an ok or error image taken from the check box for that
 * component. On load the window decides between single-server and multi-server mode from which
 * admin installer is present, then runs the full check on a BackgroundWorker, and on completion it
 * re-shows the selected page. Each install button finds its installer by file-name prefix through
 * _chkUtil, runs it, probes that one component again, and writes the result into _setting.
 * _setting is the window's DataContext and holds the flags and version texts that every handler
 * reads and writes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;

namespace tordalor_setup_new
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in Window_Loaded and true when no installer starting with
        /// "tordalor-multi-admin-" is found; _checkAll and MobilityButton_Click read it to pick the
        /// admin installer prefix and to skip the database checks.
        /// </summary>
        private bool signal_server_mode = false;
        /// <summary>
        /// The window's DataContext; the background check and every install handler write their
        /// flags and version strings into it.
        /// </summary>
        setting _setting;
        /// <summary>
        /// Does all the probing used here: installer lookup by prefix, file versions, registry
        /// versions, installed display names and database checks.
        /// </summary>
        check_util _chkUtil;
        /// <summary>
        /// A single worker reused for every full check; checkAll refuses to start it again while it
        /// is busy.
        /// </summary>
        BackgroundWorker _backgroundWorker;
        
        public MainWindow()
        {
            InitializeComponent();
            _setting = new setting();
            // Assigned right after InitializeComponent, so the named elements exist and the view
            // has its data source before any check writes to _setting.
            DataContext = _setting;
            // Setting Visibility.Collapsed on every tab item container hides the tab headers, so
            // pages can only be reached through the tree, via view_image_tree_iten.
            Style style = new Style();
            style.Setters.Add(new Setter(TabControl.VisibilityProperty, Visibility.Collapsed));
            tabControl1.ItemContainerStyle = style;
            // The prerequisites node is the starting page; its tab is chosen through the same
            // tree-to-tab mapping that user clicks use.
            treeItem_pre.IsSelected = true;
            myTreeView.Focus();

            _chkUtil = new check_util();

            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.DoWork +=new DoWorkEventHandler(backgroundWorker_DoWork);
            _backgroundWorker.RunWorkerCompleted +=new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);

            String str = "";
            // Changes the lyncVer label text when either of the two alternative core installers is
            // found next to the tool; || stops at the first match, so the second lookup runs only
            // if the first fails.
            if (_chkUtil.getFullPath("tordalorSkype4B15-core", ref str) || _chkUtil.getFullPath("tordalorSkype4B19-core", ref str)) lyncVer.Text = "Skype for business";
        }
        void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread once _checkAll has finished; mapping the current tree node to
            // its tab again lets the page image reflect the fresh flags.
            TreeViewItem treeItem = (TreeViewItem)(myTreeView.SelectedItem);
            view_image_tree_iten(treeItem);
            // Clears the wait cursor that checkAll set, ending the busy state the user sees.
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
        public void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread, so it must not block on dialogs; every result goes into
            // _setting.
            _checkAll();
        }

        /// <summary>
        /// RunWorkerAsync throws while the worker is still busy, so a check asked for while the
        /// previous one still runs is skipped. The wait cursor set here is cleared in
        /// backgroundWorker_RunWorkerCompleted.
        /// </summary>
        private void checkAll() 
        {
            if (_backgroundWorker.IsBusy)
                return;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            _backgroundWorker.RunWorkerAsync();
        }
        private void checkBox_flag(System.Windows.Controls.CheckBox box, bool isChk)
        {
            // Dispatcher.Invoke sets IsChecked synchronously on the thread that owns the box, so
            // this can be called from the worker thread.
            box.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    box.IsChecked = isChk;
                }));
        }
        private void _checkAll() 
        {
            // Each probe result is written straight into _setting; the order matters only because
            // treeItem_pre_flag below combines five of these flags.
            _setting.AddToDomainFlag = _chkUtil.CheckAdding2Domain();
            _setting.netFramFlag = _chkUtil.CheckDotNetFrameWork();
            _setting.lync2010Flag = _chkUtil.CheckLyncServerInstalled();
            _setting.UCMAFlag = _chkUtil.CheckUCMA();
            
            // The TFTP result is stored, but it is not part of the prerequisites flag below.
            _setting.TFTPFlag = _chkUtil.check_if_app_install("SolarWinds TFTP Server") ;
            _setting.PHPFlag = _chkUtil.check_if_app_install("Dorbevio Applications Infrastructure") ;

            // The prerequisites node is green only when all five are true: domain membership,
            // .NET, the server components, UCMA and the infrastructure package; the install
            // handlers recompute this same expression.
            _setting.treeItem_pre_flag = _setting.AddToDomainFlag && _setting.UCMAFlag && _setting.netFramFlag && _setting.lync2010Flag && _setting.PHPFlag;

            // GetFileVersion takes a file-name prefix; the code treats an empty string as "no
            // installer found", which gives the text "Version : ".
            String setupVersion = _chkUtil.GetFileVersion("UcmaRuntimeSetup");
            _setting.UCMAversion = string.Format("Version : {0}", setupVersion);

            // The core installers CoreButton_Click runs, in its order of preference.
            setupVersion = _chkUtil.GetFileVersion("tordalorLync2013-core-");
            if (setupVersion == "") setupVersion = _chkUtil.GetFileVersion("tordalorSkype4B15-core");
            if (setupVersion == "") setupVersion = _chkUtil.GetFileVersion("tordalorSkype4B19-core");
            String instVersion = _chkUtil.getInstaledVersion("SOFTWARE\\Dorbevio\\TORDALOR\\TORDALOR Core");
            // Here the core counts as installed whenever its registry key holds any version,
            // whereas CoreButton_Click uses CheckVersion against the installer's version.
            _setting.coreFlag = instVersion != "";
            // Both versions are shown only when the product is installed and they differ; for
            // example, setup "2.1" and installed "2.0" give "Version : 2.1 \nInstalled : 2.0",
            // while an equal or missing installed version gives "Version : 2.1".
            if (_setting.coreFlag && setupVersion!=instVersion)
                _setting.CoreVersion = string.Format("Version : {0} \nInstalled : {1}", setupVersion,instVersion);
            else
                _setting.CoreVersion = string.Format("Version : {0}", setupVersion);

            setupVersion = _chkUtil.GetFileVersion("TORDALOR-Switch-x64-");
            instVersion = _chkUtil.getInstaledVersion("SOFTWARE\\Dorbevio\\TORDALOR\\TORDALOR Switch");
            _setting.switchFlag = instVersion != "";
            if (_setting.switchFlag && setupVersion != instVersion)
                _setting.SwitchVersion = string.Format("Version : {0} \nInstalled : {1}", setupVersion,instVersion);
            else
                _setting.SwitchVersion = string.Format("Version : {0}", setupVersion);

            // The admin installer prefix depends on the mode chosen in Window_Loaded;
            // MobilityButton_Click makes the same choice.
            if(signal_server_mode)
                setupVersion = _chkUtil.GetFileVersion("tordalor-admin-setup_");
            else
                setupVersion = _chkUtil.GetFileVersion("tordalor-multi-admin-");

            // Either display name counts as installed, and the version is read from whichever
            // registry key is non-empty. The "TORDALOR Web" key is tried first.
            _setting.mobiltyFlag = _chkUtil.check_if_app_install("TORDALOR Web Admin") ;
            if (!_setting.mobiltyFlag) 
                _setting.mobiltyFlag = _chkUtil.check_if_app_install("TORDALORWebAdmin") ;

            instVersion = _chkUtil.getInstaledVersion("SOFTWARE\\Wow6432Node\\Dorbevio\\TORDALOR\\TORDALOR Web");
            if(instVersion=="")
                instVersion = _chkUtil.getInstaledVersion("SOFTWARE\\Wow6432Node\\Dorbevio\\TORDALOR\\TORDALORWeb");

            // Uses the same two-line format as the core and switch checks, based on whichever
            // display name and registry key were found above.
            if (_setting.mobiltyFlag && setupVersion != instVersion)
                _setting.MobilityVersion = string.Format("Version : {0} \nInstalled : {1}", setupVersion, instVersion);
            else
                _setting.MobilityVersion = string.Format("Version : {0}", setupVersion);

            setupVersion = _chkUtil.GetFileVersion("jabberd-");
            // The XMPP flag comes from the installed display name here, while xmppButton_Click
            // uses the version under its registry key instead.
            _setting.xmppFlag = _chkUtil.check_if_app_install("XMPP Environment");
            _setting.XmppVersion = string.Format("Version : {0}", setupVersion);

            setupVersion = _chkUtil.GetFileVersion("drarivia_tordalor_hasp");
            // For the license driver, CheckVersion compares the installer's file version with the
            // driver's registry key, so both the flag and the version come from the installer
            // found by prefix.
            _setting.LicenseFlag = _chkUtil.CheckVersion("SOFTWARE\\Aladdin Knowledge Systems\\HASP\\Driver\\Installer", setupVersion);
            _setting.LicenseVersion = string.Format("Version : {0}", setupVersion);

            // Database checks run only in multi-server mode; in single-server mode the database
            // flags keep their earlier values and the tree nodes for them have been removed.
            if (!signal_server_mode)
            {
                setupVersion = _chkUtil.GetFileVersion("setup_TORDALOR_core_db_");
                _setting.dbInstanceFlag = _chkUtil.check_if_app_install("TORDALOR core database");
                _setting.DbInstanceVersion = string.Format("Version : {0}", setupVersion);

                setupVersion = _chkUtil.GetFileVersion("setup_TORDALOR_schema_");
                _setting.dbSchemFlag = _chkUtil.CheckDatabaseExists("tordalor_db");
                _setting.DbSchemVersion = string.Format("Version : {0}", setupVersion);

                // Data is looked for only when the instance is installed; otherwise the flag is
                // forced to false without querying.
                if (_setting.dbInstanceFlag)
                    _setting.schemaDataFlag = _chkUtil.CheckDatabaseDataExists();
                else
                    _setting.schemaDataFlag = false;

                setupVersion = _chkUtil.GetFileVersion("setup_TORDALOR_db_Data_");
                _setting.DbDataVersion = string.Format("Version : {0}", setupVersion);

                setupVersion = _chkUtil.GetFileVersion("setup_TORDALOR_sync_srvcs_");
                _setting.syncFlag = _chkUtil.check_if_app_install("TORDALOR Database Syncronize Ver") ;
                _setting.SyncVersion = string.Format("Version : {0}", setupVersion);

                // The database group counts as complete when the instance and schema exist; the
                // data flag is added only while its check box is visible. For example, instance
                // and schema true with data false gives false if the box is shown and true if it
                // is hidden.
                _setting.SQLserverFlag = _setting.dbInstanceFlag && _setting.dbSchemFlag;
                if (schemaDataFlag.IsVisible)
                    _setting.SQLserverFlag = _setting.SQLserverFlag && _setting.schemaDataFlag;
            }
        }
        private void tabItemAddDomain_Initialized(object sender, EventArgs e)
        {

        }
        private void hide_image()
        {
            // Used for pages that have no single component flag, such as prerequisites, so that no
            // stale result stays on screen.
            ok_image.Visibility = System.Windows.Visibility.Hidden;
            err_image.Visibility = System.Windows.Visibility.Hidden;

        }
        private void view_image(System.Windows.Controls.CheckBox b)
        {
            // IsChecked is a bool?, so a box in the indeterminate state (null) makes this cast
            // throw.
            bool flag = (bool)(b.IsChecked);
            if (flag)
            {
                ok_image.Visibility = System.Windows.Visibility.Visible;
                err_image.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                ok_image.Visibility = System.Windows.Visibility.Hidden;
                err_image.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void tabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // AddedItems[0] is the newly selected tab; each component tab shows the result of its
            // own check box, and any other tab hides both images.
            TabItem ti = (TabItem)(e.AddedItems[0]);
            if (ti == tabItemAddDomain)
                view_image(AddToDomainFlag);
            else if (ti == tabItemNetFramwork)
                view_image(netFramFlag);
            else if (ti == tabItemLync)
                view_image(lync2010Flag);
            else if (ti == tabItemMobilityPlus)
                view_image(mobiltyFlag);
            else if (ti == tabItemCore)
                view_image(coreFlag);
            else if (ti == tabItemSwitch)
                view_image(switchFlag);
            else if (ti == tabItemUCMA)
                view_image(UCMAFlag);
            else if (ti == tabItemTFTP)
                view_image(tFtpFlag);
            else if (ti == tabItemPHP)
                view_image(phpFlag);
            else if (ti == tabItemLicense)
                view_image(LicenseFlag);
            else if (ti == tabItemSync)
                view_image(syncFlag);
            else if (ti == tabItemDbInstance)
                view_image(dbInstanceFlag);
            else if (ti == tabItemDbScheme)
                view_image(dbSchemFlag);
            else if (ti == tabItemDbData)
                view_image(schemaDataFlag);
            else if (ti == tabItemXMPP)
                view_image(xmppFlag);
            else
                hide_image();
        }

        private void view_image_tree_iten(TreeViewItem item)
        {
            // Maps each tree node to its hidden tab page; a node that matches none leaves the page
            // unchanged. Setting SelectedItem triggers tabControl1_SelectionChanged, which updates
            // the images.
            if (item == treeItem_AddToDomain)
                tabControl1.SelectedItem = tabItemAddDomain;
            else if (item == treeItem_netFram)
                tabControl1.SelectedItem = tabItemNetFramwork;
            else if (item == treeItem_sqlServer)
                tabControl1.SelectedItem = tabItemSqlServer;
            else if (item == treeItem_lync2010)
                tabControl1.SelectedItem = tabItemLync;
            else if (item == treeItem_mobiltyPlus)
                tabControl1.SelectedItem = tabItemMobilityPlus;
            else if (item == treeItem_Core)
                tabControl1.SelectedItem = tabItemCore;
            else if (item == treeItem_TFTP)
                tabControl1.SelectedItem = tabItemTFTP;
            else if (item == treeItem_Switch)
                    tabControl1.SelectedItem = tabItemSwitch;
            else if (item == treeItem_UCMA)
                tabControl1.SelectedItem = tabItemUCMA;
            else if (item == treeItem_PHP)
                tabControl1.SelectedItem = tabItemPHP;
            else if (item == treeItem_License)
                tabControl1.SelectedItem = tabItemLicense;
            else if (item == treeItem_sync)
                tabControl1.SelectedItem = tabItemSync;
            else if (item == treeItem_pre)
                tabControl1.SelectedItem = tabItemPreRequest;
            else if (item == treeItem_dbInstance)
                tabControl1.SelectedItem = tabItemDbInstance;
            else if (item == treeItem_dbScheme)
                tabControl1.SelectedItem = tabItemDbScheme;
            else if (item == treeItem_dbData)
                tabControl1.SelectedItem = tabItemDbData;
            else if (item == treeItem_xmpp)
                tabControl1.SelectedItem = tabItemXMPP;
        }

        private void myTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue is the node just selected; the cast expects every tree item to be a
            // TreeViewItem.
            TreeViewItem treeItem = (TreeViewItem)(e.NewValue);
            view_image_tree_iten(treeItem);
        }

        private void TFTPButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs the TFTP server installer found by this prefix; if it is missing, runSetupFile
            // shows an error and the checks below still run.
            String str = "SolarWindsTftpServer";
            runSetupFile(str);
            _setting.TFTPFlag = _chkUtil.check_if_app_install("SolarWinds TFTP Server");
            // Recomputed after every prerequisite install, so the prerequisites node follows the
            // newest single-component result.
            _setting.treeItem_pre_flag = _setting.AddToDomainFlag && _setting.UCMAFlag && _setting.netFramFlag && _setting.lync2010Flag && _setting.PHPFlag;
            view_image(tFtpFlag);
            if (_setting.TFTPFlag == true)
            {
                try
                {
                    // Configuration runs only after the server is found installed; the folder
                    // comes from application settings and is created if absent.
                    System.IO.Directory.CreateDirectory(tordalor_setup.Properties.Settings.Default.tftp_dir);
                    String localPath = "C:\\Program Files (x86)\\SolarWinds\\TFTPServer\\TFTPSettings.xml";
                    // WriteAllText replaces the server's settings file at this fixed path with the
                    // text stored in application settings.
                    System.IO.File.WriteAllText(localPath, tordalor_setup.Properties.Settings.Default.tftp_setting);

                    string serviceName = "SolarWinds TFTP Server";
                    // The start mode is set before the service is started, so the service runs now
                    // and under the new mode later.
                    ShellUtil.changeServiceStartMode(serviceName, 2);
                    ShellUtil.StartService(serviceName);
                }
                catch (Exception except)
                {
                    // A failure in any of the folder, file or service steps stops the rest;
                    // TFTPFlag keeps the value found above.
                    MessageBox.Show(except.Message, "Error");
                }

            }
        }

        private void lync2010Button_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled while the file dialog and the chosen installer run, and
            // enabled again afterwards whether or not a file was picked.
            lync2010Button.IsEnabled = false;
            OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Title = "Lync Server 2010 Components Installation";
            openFileDialog.InitialDirectory = @"c:\";
            openFileDialog.Filter = "exe files (*.exe)|*.exe|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;
            // ShowDialog returns bool?; only an explicit true (a file was chosen) launches the
            // process with no arguments.
            if (openFileDialog.ShowDialog() == true)
            {
                _chkUtil.CreateProcess(openFileDialog.FileName, "");
            }
            lync2010Button.IsEnabled = true;


            // Probed again even when the dialog was cancelled, so the flag always reflects the
            // machine.
            _setting.lync2010Flag = _chkUtil.CheckLyncServerInstalled(); 
            view_image(lync2010Flag);
            _setting.treeItem_pre_flag = _setting.AddToDomainFlag && _setting.UCMAFlag && _setting.netFramFlag && _setting.lync2010Flag && _setting.PHPFlag;

        }
        private void runSetupFile(String name)
        {
            runSetupFile(name, "");
        }
        private void runSetupFile(String startStr, String parm)
        {
            String full = "";
            // getFullPath resolves a file-name prefix to a full path through the ref argument; a
            // false result means no match, and nothing is launched.
            if (_chkUtil.getFullPath(startStr, ref full) == false)
            {
                MessageBox.Show(string.Format("Could not find file start with {0}", startStr), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The found path is passed to CreateProcess together with the given argument string;
            // the one-argument overload passes "".
            _chkUtil.CreateProcess(full, parm);
        }
        private void runSetupBat(String startStr)
        {
            String full = "";
            if (_chkUtil.getFullPath(startStr, ref full) == false)
            {
                MessageBox.Show(string.Format("Could not find file start with {0}", startStr), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // The path is quoted so spaces survive; for example, C:\a b\x.bat becomes /c "C:\a
            // b\x.bat", and cmd.exe ends after the batch file.
            String parm = String.Format("/c \"{0}\"", full);
            _chkUtil.CreateProcess("cmd.exe", parm);
        }

        private void CoreButton_Click(object sender, RoutedEventArgs e)
        {
            String full = "";
            String str = "tordalorLync2013-core-";
            // Prefixes are tried in this order and the first one found is used; if neither of the
            // first two matches, the third is used without checking, and runSetupFile reports it
            // when it is missing.
            if (!_chkUtil.getFullPath(str, ref full)) // not LYNC 2013
            {
                str = "tordalorSkype4B15-core";
                if (!_chkUtil.getFullPath(str, ref full)) // not SKYPE 4 BUSIMESS 15
                    str = "tordalorSkype4B19-core";  // SKYPE 4 BUSIMESS 19
            }
            // The installer is resolved again by prefix inside runSetupFile; the path in full is
            // only used for the existence test.
            runSetupFile(str);

            // Only the first core variant is followed by the "msodbcsql" installer.
            if (str == "tordalorLync2013-core-")
                runSetupFile("msodbcsql");

            String version = _chkUtil.GetFileVersion(str);
            // The flag is true per CheckVersion against the core registry key and the chosen
            // installer's version, not just when any version is present.
            _setting.coreFlag = _chkUtil.CheckVersion("SOFTWARE\\Dorbevio\\TORDALOR\\TORDALOR Core", version);
            view_image(coreFlag);
        }
        private void MobilityButton_Click(object sender, RoutedEventArgs e)
        {
            String str = "tordalor-admin-setup_"; ;
            // Same mode choice as in _checkAll; the initial assignment above is always
            // overwritten.
            if (signal_server_mode)
                str = "tordalor-admin-setup_";
            else
                str = "tordalor-multi-admin-";

            runSetupFile(str);
            String version = _chkUtil.GetFileVersion(str);
            // Only the "TORDALOR Web" key is checked here, while _checkAll also tries
            // "TORDALORWeb" and the display names.
            _setting.mobiltyFlag = _chkUtil.CheckVersion("SOFTWARE\\Wow6432Node\\Dorbevio\\TORDALOR\\TORDALOR Web", version);
            view_image(mobiltyFlag);

        }

        private void SwitchButton_Click(object sender, RoutedEventArgs e)
        {
            String str = "TORDALOR-Switch-x64-";
            runSetupFile(str);
            String version = _chkUtil.GetFileVersion("TORDALOR-Switch-x64-");
            _setting.switchFlag = _chkUtil.CheckVersion("SOFTWARE\\Dorbevio\\TORDALOR\\TORDALOR Switch", version);
            view_image(switchFlag);
        }

        private void PHPButton_Click(object sender, RoutedEventArgs e)
        {
            // Both runtime packages get the same quiet, no-restart arguments, and they run before
            // the infrastructure installer.
            String str = "vcredist_x86";
            runSetupFile(str," /install /quiet /norestart");
            str = "vcredist_x64";
            runSetupFile(str, " /install /quiet /norestart");

            // The infrastructure installer runs last, with no arguments; its display name then
            // decides PHPFlag.
            str = "DRARIVIA_TORDALOR_infrastructure";
            runSetupFile(str);

            _setting.PHPFlag = _chkUtil.check_if_app_install("Dorbevio Applications Infrastructure");
            view_image(phpFlag);
            _setting.treeItem_pre_flag = _setting.AddToDomainFlag && _setting.UCMAFlag && _setting.netFramFlag && _setting.lync2010Flag && _setting.PHPFlag;
        }

        private void UCMAButton_Click(object sender, RoutedEventArgs e)
        {
            // The Windows feature is installed through a PowerShell script before the UCMA runtime
            // setup runs.
            String str = "Install-WindowsFeature server-media-foundation";
            String output = ShellUtil.RunPsScript(str);
            str = "UcmaRuntimeSetup";
            runSetupFile(str);

            _setting.UCMAFlag = _chkUtil.CheckUCMA();
            view_image(UCMAFlag);
            _setting.treeItem_pre_flag = _setting.AddToDomainFlag && _setting.UCMAFlag && _setting.netFramFlag && _setting.lync2010Flag && _setting.PHPFlag; 
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            String str = "drarivia_tordalor_hasp";
            // The arguments "-i -cm" are passed unchanged to the license installer.
            runSetupFile(str, "-i -cm");
            String version = _chkUtil.GetFileVersion("drarivia_tordalor_hasp");
            // The result uses the same registry key and version comparison as _checkAll.
            _setting.LicenseFlag = _chkUtil.CheckVersion("SOFTWARE\\Aladdin Knowledge Systems\\HASP\\Driver\\Installer", version);
            view_image(LicenseFlag);
        }

        private void syncButton_Click(object sender, RoutedEventArgs e)
        {
            String str = "setup_TORDALOR_sync_srvcs_";
            runSetupFile(str);
            String version = _chkUtil.GetFileVersion(str);
            // The sync flag comes from the installed display name; the installer version is not
            // part of the decision.
            _setting.syncFlag = _chkUtil.check_if_app_install("TORDALOR Database Syncronize Ver");
            view_image(syncFlag);
        }
        private void DbInstanceButton_Click(object sender, RoutedEventArgs e)
        {
            String str = "setup_TORDALOR_core_db_";
            runSetupFile(str);
            String version = _chkUtil.GetFileVersion(str);
            // After the instance installer, the group flag is rebuilt below so the database node
            // follows the new result.
            _setting.dbInstanceFlag = _chkUtil.check_if_app_install("TORDALOR core database");
            view_image(dbInstanceFlag);
            // Same combination as in _checkAll: instance and schema, plus data only when its box
            // is visible.
            _setting.SQLserverFlag = _setting.dbInstanceFlag && _setting.dbSchemFlag;
            if (schemaDataFlag.IsVisible)
                _setting.SQLserverFlag = _setting.SQLserverFlag && _setting.schemaDataFlag;
        }

        private void DbSchemButton_Click(object sender, RoutedEventArgs e)
        {
            // Precondition: the schema needs the instance; the test is == false, so only an
            // unchecked box blocks, not a null one.
            if (dbInstanceFlag.IsChecked == false)
            {
                MessageBox.Show("Before you install the schema You must install first the Database instance ", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            String str;
            // When joining an existing TORDALOR, the schema is copied instead of being created.
            if (joinTORDALOR.IsChecked == true)
                str = "tordalor_copy_schema";
            else
                str = "setup_TORDALOR_schema_";
            // Either installer is judged the same way afterwards, by whether the database named
            // "tordalor_db" exists.
            runSetupFile(str);
            _setting.dbSchemFlag = _chkUtil.CheckDatabaseExists("tordalor_db");
            view_image(dbSchemFlag);
            _setting.SQLserverFlag = _setting.dbInstanceFlag && _setting.dbSchemFlag;
            if (schemaDataFlag.IsVisible)
                _setting.SQLserverFlag = _setting.SQLserverFlag && _setting.schemaDataFlag;
        }

        private void DbDataButton_Click(object sender, RoutedEventArgs e)
        {
            // Data needs both the instance and the schema; either box being unchecked stops here
            // before any installer runs.
            if (dbInstanceFlag.IsChecked==false || dbSchemFlag.IsChecked == false)
            {
                MessageBox.Show("Before you install the data You must install first the  Database instance and the schema", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            String str = "setup_TORDALOR_db_Data_";
            runSetupFile(str);
            // The data flag is checked again after the installer, then included in the group flag
            // only if its box is visible.
            _setting.schemaDataFlag = _chkUtil.CheckDatabaseDataExists();
            view_image(schemaDataFlag);

            _setting.SQLserverFlag = _setting.dbInstanceFlag && _setting.dbSchemFlag;
            if (schemaDataFlag.IsVisible)
                _setting.SQLserverFlag = _setting.SQLserverFlag && _setting.schemaDataFlag;
        }

        private void xmppButton_Click(object sender, RoutedEventArgs e)
        {
            String str2013 = "jabberd-";
            runSetupFile(str2013);
            String version = _chkUtil.GetFileVersion("jabberd-");
            // Unlike _checkAll, which checks the display name, this compares the installer version
            // with the XMPP registry key.
            _setting.xmppFlag = _chkUtil.CheckVersion("SOFTWARE\\Wow6432Node\\Dorbevio\\TORDALOR\\XMPP", version);
            view_image(xmppFlag);

        }
        private void radioButton2_Checked(object sender, RoutedEventArgs e)
        {
            // Only the window title changes; the mode and the checks stay as they are.
            Title = "Mobility Plus - Deployment Wizard ";
        }

        private void radioButton1_Checked(object sender, RoutedEventArgs e)
        {
            Title = "TORDALOR - Deployment Wizard ";
            // Leaving the XMPP tab when switching to TORDALOR mode falls back to the prerequisites
            // page. The radio buttons only change the title and tab; they do not change
            // signal_server_mode.
            if (tabControl1.SelectedItem == tabItemXMPP)
                tabControl1.SelectedItem = tabItemPreRequest;
        }

        private void Grid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F5 reruns the full background check, which checkAll ignores while one is running; F1
            // opens the about box modally.
            if (e.Key == System.Windows.Input.Key.F5)
                checkAll();
            else if (e.Key == System.Windows.Input.Key.F1)
            {
                // ShowDialog blocks this window until the about box closes.
                WPFAboutBox1 box = new WPFAboutBox1(this);
                box.ShowDialog();
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            WPFAboutBox1 box = new WPFAboutBox1(this);
            box.ShowDialog();
        }

        private void help_click(object sender, RoutedEventArgs e)
        {
            Button myButton = sender as Button;
            // The button's Tag selects a help address from application settings; a Tag that
            // matches no key is passed to Process.Start unchanged.
            String url = myButton.Tag.ToString();
            
            if (url == "pre")
                url = tordalor_setup.Properties.Settings.Default.help_pre;
            else if (url == "admin")
                url = tordalor_setup.Properties.Settings.Default.help_admin;
            else if (url == "db_instance")
                url = tordalor_setup.Properties.Settings.Default.help_db_instance;
            else if (url == "xmpp")
                url = tordalor_setup.Properties.Settings.Default.help_xmpp;
            else if (url == "db_schem")
                url = tordalor_setup.Properties.Settings.Default.help_db_schem;
            else if (url == "db_data")
                url = tordalor_setup.Properties.Settings.Default.help_db_data;
            else if (url == "core")
                url = tordalor_setup.Properties.Settings.Default.help_core;
            else if (url == "switch")
                url = tordalor_setup.Properties.Settings.Default.help_switch;
            else if (url == "ucma")
                url = tordalor_setup.Properties.Settings.Default.help_ucma;
            else if (url == "php")
                url = tordalor_setup.Properties.Settings.Default.help_php;
            else if (url == "tftp")
                url = tordalor_setup.Properties.Settings.Default.help_tftp;
            else if (url == "license")
                url = tordalor_setup.Properties.Settings.Default.help_license;
            else if (url == "sync")
                url = tordalor_setup.Properties.Settings.Default.help_sync;
            else if (url == "domain")
                url = tordalor_setup.Properties.Settings.Default.help_domain;
            else if (url == ".net")
                url = tordalor_setup.Properties.Settings.Default.help_net;
            else if (url == "database")
                url = tordalor_setup.Properties.Settings.Default.help_database;
            else if (url == "lync")
                url = tordalor_setup.Properties.Settings.Default.help_lync;

            // Any failure to open the address is shown together with the address that was tried.
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("{0}\n{1}",ex.Message,url),"help");
            }
        }

        /// <summary>
        /// Mode is decided here, before the first check, because _checkAll reads
        /// signal_server_mode. If no installer starting with "tordalor-multi-admin-" is found, the tool
        /// runs in single-server mode and the database and sync nodes are removed from the tree.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            String version = _chkUtil.GetFileVersion("tordalor-multi-admin-");
            if (version == "")
            {
                // With the tab headers hidden, removing these nodes makes the database and sync
                // pages unreachable in single-server mode.
                myTreeView.Items.Remove(treeItem_sqlServer);
                myTreeView.Items.Remove(treeItem_sync);
                // Set before checkAll so that _checkAll picks the single-server admin prefix and
                // skips the database section.
                signal_server_mode = true;
            }

            checkAll();
        }

        private void DomainButton_Click(object sender, RoutedEventArgs e)
        {
            WindowDomain newWin = new WindowDomain();
            newWin.Owner = this;
            newWin.ShowDialog();
            // isOK is read after the modal dialog closes; when it is false, nothing is checked
            // again.
            if (!newWin.isOK)
                return;
            MessageBox.Show("Changes will take effect after you restart this computer", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            // The domain state is probed again right away and the prerequisites flag is rebuilt;
            // the message above says the change takes effect after a restart.
            _setting.AddToDomainFlag = _chkUtil.CheckAdding2Domain();
            _setting.treeItem_pre_flag = _setting.AddToDomainFlag && _setting.UCMAFlag && _setting.netFramFlag && _setting.lync2010Flag && _setting.PHPFlag;
            view_image(AddToDomainFlag);

        }
 


    }
}
