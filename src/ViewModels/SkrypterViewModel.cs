/*
 * Drives a WPF tool that runs SQL text or ordered lists of .sql files against many SQL Server
 * databases on a saved list of servers. The constructor loads the UI language, the encrypted
 * server list, the query used to list databases, and saved name fragments, and then starts a
 * background update check. The user loads each server's databases with LoadDatabases, checks
 * databases by hand, all at once, or by name fragment, and then runs ExecuteStringScriptAsync or
 * ExecuteFileScriptAsync. Those two methods open one connection per database (and, for files, per
 * file), log through log4net, and set the tri-state IsDBOK and IsServerOK flags that the view
 * shows. The Servers collection, each server's DBs list, and the IsBusy, myVisibility and
 * ScriptInfo progress values are shared across every region. Settings and lists are stored in a
 * folder under the user's Documents folder.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Collections.ObjectModel;
using log4net;
using System.Windows.Input;
using Skrypter.Models;
using System.Windows;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.Threading.Tasks;
using System.Xml.Xsl;
using System.Security.Cryptography;
using Skrypter.Others;
using System.Threading;
using System.Globalization;
using Microsoft.Win32;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Diagnostics;
using System.Reflection;

namespace Skrypter.ViewModels
{
    /// <summary>
    /// Each ICommand property builds a new CommandHandler on every get, with a can-execute delegate
    /// that returns true, so no command is ever disabled by this class. Apart from the two DropFile
    /// commands, which are created once in the constructor, every property raises OnPropertyChanged
    /// with its own name as a literal string, so renaming a property also means changing that
    /// string.
    /// </summary>
    public class SkrypterViewModel : NotifyPropertyChangeClass
    {

        #region Update

        /// <summary>
        /// The five named log4net loggers split output by purpose. Typed-query runs go to LogQuery
        /// and file runs to LogFile. Session markers for file runs go to LogStart and LogStop.
        /// Database-listing failures and update-check failures go to LogBases.
        /// </summary>
        private static readonly ILog LogQuery = LogManager.GetLogger("LogQ");
        private static readonly ILog LogFile = LogManager.GetLogger("LogF");
        private static readonly ILog LogStart = LogManager.GetLogger("StartSessionLog");
        private static readonly ILog LogStop = LogManager.GetLogger("StopSessionLog");
        private static readonly ILog LogBases = LogManager.GetLogger("LogBasesConn");

        /// <summary>
        /// UpdateApp concatenates this folder directly with an installer file name, so the value
        /// has to end with a path separator.
        /// </summary>
        private readonly string updatefilepath = "\\\\updates.example\\Shared\\Skrypter\\";

        /// <summary>
        /// UpdateApp appends installers found on the update share to this list, and it numbers
        /// their FileID values from the list's current count.
        /// </summary>
        private ObservableCollection<FilesModel> _updatefiles;

        public ObservableCollection<FilesModel> UpdateFiles
        {
            get
            {
                return _updatefiles;
            }

            set
            {
                _updatefiles = value;
                OnPropertyChanged("UpdateFiles");
            }
        }

        /// <summary>
        /// Backing field for UpdateCheckBox. LoadCheckUpdateState seeds it from the user setting
        /// before CheckForUpdate reads it.
        /// </summary>
        private bool _cbupdate;

        public bool UpdateCheckBox
        {
            get
            {
                return _cbupdate;
            }

            set
            {
                // The equality guard stops a save of the settings file when a binding writes back
                // the same value.
                if (_cbupdate == value)
                    return;

                _cbupdate = value;
                OnPropertyChanged("UpdateCheckBox");

                // Each real change is written to user settings at once, so the choice survives a
                // restart.
                Properties.Settings.Default.checkUpdate = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Goes through the property setter, so loading a stored true value also saves the settings
        /// again.
        /// </summary>
        private void LoadCheckUpdateState()
        {
            UpdateCheckBox = Properties.Settings.Default.checkUpdate;
        }

        /// <summary>
        /// Called without await from the constructor, so construction never waits for it. The
        /// two-second sleep and the whole update check run on a thread-pool thread. UpdateApp
        /// therefore shows its message box and changes UpdateFiles from that thread, not the UI
        /// thread.
        /// </summary>
        private async void CheckForUpdate()
        {
            await Task.Run(() =>
            {
                Thread.Sleep(2000);
                if (UpdateCheckBox)
                {
                    UpdateApp();
                }
            });
        }

        private void UpdateApp()
        {

            string currentVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string[] updatename = new string[2] { "SkrypterSetup_", ".exe" };

            try
            {
                // This first search looks only at the top folder and decides whether the recursive
                // search below runs at all.
                string[] files = Directory.GetFiles(updatefilepath, "SkrypterSetup*.exe");
                int countfiles = files.Count();

                if (files != null && countfiles != 0)
                {
                    // This search includes subfolders, so installers in nested folders also become
                    // candidates.
                    foreach (string file in Directory.GetFiles(updatefilepath, "SkrypterSetup*.exe", SearchOption.AllDirectories))
                    {
                        var updatefile = new FilesModel
                        {
                            FileID = UpdateFiles.Count + 1,
                            FileName = Path.GetFileName(file),
                            FilePath = Path.GetDirectoryName(file)
                        };
                        UpdateFiles.Add(updatefile);
                    }

                    if (UpdateFiles != null)
                    {
                        string maxupdate = UpdateFiles.OrderBy(m => new Version(m.FileName.Replace(updatename[0], string.Empty).Replace(updatename[1], string.Empty))).Last().FileName;

                        var updatevernr = maxupdate;

                        // Strips the same two fragments again to get the bare version text that
                        // goes into the message and into maxversion.
                        foreach (string u in updatename)
                        {
                            updatevernr = updatevernr.Replace(u, string.Empty);
                        }

                        Version maxversion = new Version(updatevernr);
                        Version currentversion = new Version(currentVer);

                        if (maxversion > currentversion)
                        {

                            MessageBoxResult result = MessageBox.Show(Application.Current.FindResource("Update") as string + Environment.NewLine + Environment.NewLine +
                            Application.Current.FindResource("UpdateOld") + currentVer + Environment.NewLine +
                            Application.Current.FindResource("UpdateNew") + updatevernr + Environment.NewLine + Environment.NewLine +
                            Application.Current.FindResource("UpdateInstaller") + Environment.NewLine + maxupdate, Application.Current.FindResource("Confirmation") as string, MessageBoxButton.YesNo);
                            if (result == MessageBoxResult.Yes)
                            {
                                string sourcePath = updatefilepath + maxupdate;
                                string tempPath = System.IO.Path.GetTempPath();
                                string targetPath = tempPath + maxupdate;

                                // The copy overwrites any earlier copy in the temp folder. The
                                // program keeps running after Process.Start, so the installer runs
                                // alongside it.
                                File.Copy(sourcePath, tempPath + maxupdate, true);

                                if (File.Exists(targetPath))
                                {
                                    Process.Start(targetPath);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures are only logged, together with the share path. The user sees nothing
                // when an update check fails.
                LogBases.Error(updatefilepath+ " - " + ex);
            }
        }
        #endregion

        #region WindowStatusChange

        /// <summary>
        /// Bound to the window's close button. WinClose does the persisting or the clearing before
        /// the window goes away.
        /// </summary>
        public ICommand CloseWindow
        {
            get
            {
                return new CommandHandler(() => WinClose(), () => true);
            }
        }

        public ICommand CmdMin
        {
            get
            {
                return new CommandHandler(() => OnCmdMin(), () => true);
            }
        }

        /// <summary>
        /// Backing field for CurWindowState. The view binds its window state to this property, so
        /// setting it minimizes the window.
        /// </summary>
        private WindowState _curWindowState;
        

        /// <summary>
        /// get set properties
        /// </summary>
        public WindowState CurWindowState
        {
            get
            {
                return _curWindowState;
            }
            set
            {
                _curWindowState = value;
                OnPropertyChanged("CurWindowState");
            }
        }

        /// <summary>
        /// When ServerExcludeInfo is true, the server list is saved so that each server's
        /// IncludeServer flag survives a restart. SaveToFile also clears the loaded databases
        /// first. Otherwise only the database lists are cleared and nothing is written. CloseAction
        /// has to be assigned by the view before this runs, or invoking it throws a
        /// NullReferenceException.
        /// </summary>
        private void WinClose()
        {

            if (ServerExcludeInfo == true)
            {
                SaveToFile();
            }
            else
            {
                ClearDBs();
            }
            
            CloseAction();
        }
        public Action CloseAction { get; internal set; }

        /// <summary>
        /// Minimizes only through the bound property. No window reference is held here.
        /// </summary>
        private void OnCmdMin()
        {
            CurWindowState = WindowState.Minimized;
        }

        #endregion

        #region Language

        /// <summary>
        /// Runs RefreshCombo when the language selection changes.
        /// </summary>
        public ICommand RefreshSelectedItems
        {
            get
            {
                return new CommandHandler(() => RefreshCombo(), () => true);
            }
        }

        /// <summary>
        /// A plain auto-property with no change notification, so setting it in code does not update
        /// the combo box. ChangeSelectedLang reads its LanguageName.
        /// </summary>
        public LanguageSelector SLanguage
        { get; set; }

        /// <summary>
        /// Always holds two entries, the current language first. FillComboLang replaces the whole
        /// collection.
        /// </summary>
        private ObservableCollection<LanguageSelector> _languages;
        public ObservableCollection<LanguageSelector> Languages
        {
            get
            {
                return _languages;
            }
            set
            {
                _languages = value;
                OnPropertyChanged("Languages");
            }
        }

        /// <summary>
        /// Works out the startup culture in this order: the saved Language.txt file, then the
        /// chooseLanguage setting, then en-US. Both fallbacks write their result to Language.txt,
        /// so later starts read the file. This method also creates the app folder. The constructor
        /// calls it first because the later writers in this class (SaveToFile, SaveToTextFile,
        /// SaveDbNameToFile) expect the folder to exist and do not create it.
        /// </summary>
        private void LoadLanguage()
        {
            string filelang = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "Language.txt");
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter");
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (File.Exists(filelang))
            {
                // The file's whole text is used as a culture name, so stray characters such as a
                // trailing newline end up in that name.
                CultureInfo.CurrentCulture = new CultureInfo(File.ReadAllText(filelang));
            }
            else
            {
                if (Properties.Settings.Default.chooseLanguage != null && Properties.Settings.Default.chooseLanguage != "")
                {

                    CultureInfo.CurrentCulture = new CultureInfo(Properties.Settings.Default.chooseLanguage);

                    SaveToTextFile(CultureInfo.CurrentCulture.ToString(), filelang);

                }
                else
                {
                    CultureInfo.CurrentCulture = new CultureInfo("en-US");

                    SaveToTextFile(CultureInfo.CurrentCulture.ToString(), filelang);

                }
            }
        }

        /// <summary>
        /// Compares the selected display name with the localized name stored under the "pl-PL"
        /// resource key. Any other selection falls back to en-US. The culture is changed and
        /// persisted before SetLanguageDictionary, because that method picks its dictionary from
        /// the current thread culture. SLanguage must not be null here.
        /// </summary>
        private void ChangeSelectedLang()
        {
            string filelang = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "Language.txt");
            if (SLanguage.LanguageName == Application.Current.FindResource("pl-PL") as string)
            {
                CultureInfo.CurrentCulture = new CultureInfo("pl-PL");
                SaveToTextFile(CultureInfo.CurrentCulture.ToString(), filelang);
            }
            else
            {
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                SaveToTextFile(CultureInfo.CurrentCulture.ToString(), filelang);
            }
            SetLanguageDictionary();
        }

        /// <summary>
        /// Loads the language XAML dictionary that matches the thread culture and appends it to the
        /// application resources. Older dictionaries are not removed. WPF resolves a key from the
        /// most recently added merged dictionary first, so each switch takes effect. Setting
        /// CultureInfo.CurrentCulture changes Thread.CurrentThread.CurrentCulture, which is why
        /// this switch sees the value set elsewhere.
        /// </summary>
        private void SetLanguageDictionary()
        {
            string filelang = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "Language.txt");

            ResourceDictionary dict = new ResourceDictionary();

            switch (Thread.CurrentThread.CurrentCulture.ToString())
            {
                case "pl-PL":
                    dict.Source = new Uri(@"..\Resources\LanguagePL.xaml", UriKind.Relative);
                    break;
                case "en-US":
                    dict.Source = new Uri(@"..\Resources\LanguageEN.xaml", UriKind.Relative);
                    break;
                // Any culture other than the two supported ones is forced to en-US and saved.
                // FillComboLang can then look up a display name for the current culture.
                default:
                    dict.Source = new Uri(@"..\Resources\LanguageEN.xaml", UriKind.Relative);
                    CultureInfo.CurrentCulture = new CultureInfo("en-US");

                    SaveToTextFile(CultureInfo.CurrentCulture.ToString(), filelang);
                    break;
            }

            Application.Current.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Builds the two-entry language list with the current culture at Id 1 and the other
        /// language at Id 2. Display names come from resources keyed by culture name, so
        /// SetLanguageDictionary must already have run. The constructor selects the first entry,
        /// which makes the combo show the active language.
        /// </summary>
        public void FillComboLang()
        {

            if (Thread.CurrentThread.CurrentCulture.ToString() == "pl-PL")
            {
                Languages = new ObservableCollection<LanguageSelector>()
                {
                    new LanguageSelector()
                    {
                    Id = 1,
                    LanguageName = Application.Current.FindResource(Thread.CurrentThread.CurrentCulture.ToString()) as string
                    },
                    new LanguageSelector()
                    {
                    Id = 2,
                    LanguageName = Application.Current.FindResource("en-US") as string
                    }
                };
            }
            else
            {
                Languages = new ObservableCollection<LanguageSelector>()
                {
                    new LanguageSelector()
                    {
                    Id = 1,
                    LanguageName = Application.Current.FindResource(Thread.CurrentThread.CurrentCulture.ToString()) as string
                    },
                    new LanguageSelector()
                    {
                    Id = 2,
                    LanguageName = Application.Current.FindResource("pl-PL") as string
                    }
                };
            }
        }

        /// <summary>
        /// The order matters. The culture and dictionary are switched first, so FillComboLang reads
        /// the display names in the new language and lists the new culture first.
        /// </summary>
        public void RefreshCombo()
        {
            ChangeSelectedLang();
            FillComboLang();
        }
        #endregion

        #region Servers

        /// <summary>
        /// Commands for the server editor. Each one works on the form fields (ServersNameText,
        /// ServersUserText, ServersPassText, WinAuthentication) and on the SServers selection.
        /// </summary>
        public ICommand AddServerCommand
        {
            get
            {
                return new CommandHandler(() => AddServerToList(), () => true);
            }
        }

        public ICommand SelectedItemList
        {
            get
            {
                return new CommandHandler(() => LoadServerInfo(), () => true);
            }
        }

        public ICommand RemoveServerCommand
        {
            get
            {
                return new CommandHandler(() => RemoveServerFromList(), () => true);
            }
        }

        public ICommand UpdateServerCommand
        {
            get
            {
                return new CommandHandler(() => UpdateServerInList(), () => true);
            }
        }

        public ICommand TestServerCommand
        {
            get
            {
                return new CommandHandler(() => TestServerConnection(), () => true);
            }
        }

        public ICommand ClearServerCommand
        {
            get
            {
                return new CommandHandler(() => ClearTextBoxes(), () => true);
            }
        }

        public ICommand MoveServerUp
        {
            get
            {
                return new CommandHandler(() => ServerUp(), () => true);
            }
        }

        public ICommand MoveServerDown
        {
            get
            {
                return new CommandHandler(() => ServerDown(), () => true);
            }
        }

        /// <summary>
        /// Backing field for Servers. Reordering, removal and loading replace the whole collection
        /// instead of changing it in place, and the setter raises a change so that bound lists
        /// rebind to the new instance.
        /// </summary>
        private ObservableCollection<ServerModel> _servers;

        public ObservableCollection<ServerModel> Servers
        {
            get
            {
                return _servers;
            }
            set
            {
                _servers = value;
                OnPropertyChanged("Servers");
            }
        }
        /// <summary>
        /// Name field of the server editor form. It is filled from the selection by LoadServerInfo
        /// and emptied by ClearTextBoxes.
        /// </summary>
        public string ServersNameText
        {
            get
            {
                return _serversName;
            }
            set
            {
                _serversName = value;
                this.OnPropertyChanged("ServersNameText");
            }
        }

        /// <summary>
        /// Backing field for ServerExcludeInfo, the setting that decides whether IncludeServer
        /// flags are kept.
        /// </summary>
        private bool _serverExclude;

        /// <summary>
        /// There is no equality guard, so every assignment, including the one in the constructor,
        /// saves the settings file. When false, LoadFromFile resets IncludeServer on every server
        /// and WinClose does not save the list, so per-server exclusions last only for the session.
        /// </summary>
        public bool ServerExcludeInfo
        {
            get
            {
                return _serverExclude;
            }
            set
            {
                _serverExclude = value;
                OnPropertyChanged("ServerExcludeInfo");
                Properties.Settings.Default.ServerExcludINF = value;
                Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// User-name field of the editor form. It is required for non-Windows-authentication adds,
        /// updates and connection tests.
        /// </summary>
        public string ServersUserText
        {
            get
            {
                return _serversUser;
            }
            set
            {
                _serversUser = value;
                this.OnPropertyChanged("ServersUserText");
            }
        }

        /// <summary>
        /// Password field of the editor form. Like the user name, it must be non-empty for
        /// SQL-authentication adds, updates and tests.
        /// </summary>
        public string ServersPassText
        {
            get
            {
                return _serversPass;
            }
            set
            {
                _serversPass = value;
                this.OnPropertyChanged("ServersPassText");
            }
        }

        /// <summary>
        /// Backing field for SServers. UpdateServerInList, RemoveServerFromList, ServerUp and
        /// ServerDown all act on this object, and UpdateServerInList finds its entry by the
        /// server's name.
        /// </summary>
        private ServerModel _sservers;
        public ServerModel SServers
        {
            get
            {
                return _sservers;
            }
            set
            {
                _sservers = value;
                OnPropertyChanged("SServers");
            }
        }

        /// <summary>
        /// Shared by both branches of TestServerConnection and replaced on each test. No other
        /// method uses it.
        /// </summary>
        SqlConnection _cnn;
        string _serversName;
        string _serversUser;
        string _serversPass;

        /// <summary>
        /// Tests the form's values, not the saved server, so a connection can be tried before
        /// adding. Both connection strings are built up front, but only one is used: SSPI when
        /// WinAuthentication is set, otherwise user and password. An empty name, or empty
        /// credentials without Windows authentication, makes it return without any message. The
        /// connection opens on a thread-pool thread while IsBusy is true, and the result message
        /// box is shown from that thread.
        /// </summary>
        private async void TestServerConnection()
        {
            string sServerName = ServersNameText;
            string sUserID = ServersUserText;
            string sPassWord = ServersPassText;

            string sConnectionString = $"Server={sServerName};User Id={sUserID};Password={sPassWord};Encrypt=False";
            string sConnectionStringWinAuth = $"Server={sServerName};Integrated Security=SSPI;Encrypt=False";

            if (ServersNameText != null)
            {
                if (ServersNameText != "")
                {
                    if (WinAuthentication)
                    {
                        IsBusy = true;
                        await Task.Run(() =>
                        {
                            try
                            {
                                _cnn = new SqlConnection(sConnectionStringWinAuth);
                                _cnn.Open();
                                // SqlConnection.Open throws when it cannot connect, so a failed
                                // connection ends up in the catch block rather than at this state
                                // check.
                                if (_cnn.State.ToString() == "Open")
                                {
                                    System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("TestServerConOK") as string, System.Windows.Application.Current.FindResource("ConnectionTest") as string, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                                }
                                _cnn.Close();
                            }

                            catch (Exception)
                            {
                                System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("TestServerConFail") as string, System.Windows.Application.Current.FindResource("ConnectionTest") as string, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);


                            }
                        });
                        IsBusy = false;
                    }
                    else
                    {
                        if (ServersUserText != null && ServersPassText != null)
                        {
                            if (ServersUserText != "" && ServersPassText != "")
                            {
                                IsBusy = true;
                                await Task.Run(() =>
                                {
                                    try
                                    {
                                        _cnn = new SqlConnection(sConnectionString);
                                        _cnn.Open();
                                        if (_cnn.State.ToString() == "Open")
                                        {
                                            System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("TestServerConOK") as string, System.Windows.Application.Current.FindResource("ConnectionTest") as string, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                                        }
                                        _cnn.Close();
                                    }

                                    catch (Exception)
                                    {
                                        System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("TestServerConFail") as string, System.Windows.Application.Current.FindResource("ConnectionTest") as string, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);

                                    }
                                });
                                IsBusy = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the form to the selected server's entry, which is found by the selection's
        /// current name. If the name is unchanged, only the credentials and auth mode change. A
        /// rename is accepted only when no other entry has the new name. Otherwise the form is
        /// reloaded from the selection. Each accepted change is saved at once through SaveToFile,
        /// which also empties every server's loaded databases. Invalid input returns without any
        /// message.
        /// </summary>
        private void UpdateServerInList()
        {
            if (ServersNameText != null)
            {
                if (ServersNameText != "")
                {
                    if (WinAuthentication)
                    {
                        if (SServers != null)
                        {
                            var selectedserver = Servers.FirstOrDefault(i => i.ServerName == SServers.ServerName);
                            if (selectedserver != null)
                            {
                                if (SServers.ServerName == ServersNameText)
                                {
                                    // The Windows-authentication branch leaves the stored user
                                    // name and password as they were, so switching back later
                                    // keeps the old credentials on the model.
                                    selectedserver.IsWinAuthentication = WinAuthentication;
                                    SaveToFile();
                                }
                                else
                                {
                                    if (!Servers.Any(i => i.ServerName == ServersNameText))
                                    {
                                        selectedserver.ServerName = ServersNameText;
                                        selectedserver.IsWinAuthentication = WinAuthentication;
                                        SaveToFile();
                                    }

                                    else
                                    {
                                        // Duplicate names are compared as exact, case-sensitive
                                        // strings. For example, "SQL01" and "sql01" count as
                                        // different servers.
                                        System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("ServerExist") as string);
                                        // Reloading from the selection puts the old name back in
                                        // the form, so a rejected rename leaves no stale text.
                                        LoadServerInfo();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (ServersUserText != null && ServersPassText != null)
                        {
                            if (ServersUserText != "" && ServersPassText != "")
                            {
                                if (SServers != null)
                                {
                                    var selectedserver = Servers.FirstOrDefault(i => i.ServerName == SServers.ServerName);
                                    if (selectedserver != null)
                                    {
                                        if (SServers.ServerName == ServersNameText)
                                        {
                                            selectedserver.ServerUserName = ServersUserText;
                                            selectedserver.ServerPassword = ServersPassText;
                                            selectedserver.IsWinAuthentication = WinAuthentication;
                                            SaveToFile();


                                        }
                                        else
                                        {
                                            if (!Servers.Any(i => i.ServerName == ServersNameText))
                                            {
                                                selectedserver.ServerName = ServersNameText;
                                                selectedserver.ServerUserName = ServersUserText;
                                                selectedserver.ServerPassword = ServersPassText;
                                                selectedserver.IsWinAuthentication = WinAuthentication;
                                                SaveToFile();
                                            }

                                            else
                                            {
                                                System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("ServerExist") as string);
                                                LoadServerInfo();
                                            }
                                        }

                                    }

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs both a non-empty name field and a selection, and asks for confirmation. After
        /// removal, IDs are renumbered from 1 and the list is replaced by a sorted copy. ServerUp,
        /// ServerDown and AddServerToList rely on IDs running 1..Count in list order.
        /// </summary>
        private void RemoveServerFromList()
        {
            if (ServersNameText != null && ServersNameText != "" && SServers != null)
            {
                MessageBoxResult result = MessageBox.Show(System.Windows.Application.Current.FindResource("DelServer") as string, System.Windows.Application.Current.FindResource("Confirmation") as string, MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    // The match is by reference and the selected object comes from the list, so
                    // Single finds exactly one item. If it found none, Single would throw.
                    Servers.Remove(Servers.Where(i => i == SServers).Single());
                    RenumberServersID();
                    // The renumbered order already matches the list, so this sort mainly creates a
                    // new collection instance and raises the Servers change notification.
                    Servers = new ObservableCollection<ServerModel>(Servers.OrderBy(q => q.ServerID));

                    SaveToFile();
                }
            }
        }

        /// <summary>
        /// Rewrites ServerID to match list position. For example, after removing ID 2 of 1,2,3, the
        /// remaining servers become 1 and 2.
        /// </summary>
        public void RenumberServersID()
        {
            for (int i = 0; i < Servers.Count; i++)
            {
                Servers[i].ServerID = i + 1;
            }
        }

        /// <summary>
        /// Copies the selected server into the editor form. Setting WinAuthentication also toggles
        /// IsEnableUserPass through its setter. With no selection, the form is cleared instead.
        /// </summary>
        private void LoadServerInfo()
        {

            if (SServers != null)
            {
                ServersNameText = SServers.ServerName;
                ServersUserText = SServers.ServerUserName;
                ServersPassText = SServers.ServerPassword;
                WinAuthentication = SServers.IsWinAuthentication;
            }
            else
            {
                ClearTextBoxes();
            }
        }

        /// <summary>
        /// Adds the form's server with the next ID (Count + 1), saves the list and clears the form.
        /// A Windows-authentication entry stores no credentials. A SQL-authentication entry needs a
        /// user and password and leaves IsWinAuthentication at the model's default. A duplicate
        /// name shows a message and clears only the name field. Input that fails the empty checks
        /// does nothing.
        /// </summary>
        private void AddServerToList()
        {
            if (ServersNameText != null)
            {
                if (ServersNameText != "")
                {
                    if (WinAuthentication)
                    {
                        if (!Servers.Any(i => i.ServerName == ServersNameText))
                        {
                            var newserver = new ServerModel
                            {
                                ServerID = Servers.Count + 1,
                                ServerName = ServersNameText,
                                IsWinAuthentication = true
                            };
                            Servers.Add(newserver);
                            // SaveToFile runs ClearDBs first, so adding a server also empties the
                            // database lists that were loaded for the other servers.
                            SaveToFile();
                            ClearTextBoxes();
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("ServerExist") as string);
                            ServersNameText = "";
                        }
                    }
                    else
                    {
                        if (ServersUserText != null && ServersPassText != null)
                        {
                            if (ServersUserText != "" && ServersPassText != "")
                            {
                                if (!Servers.Any(i => i.ServerName == ServersNameText))
                                {
                                    var newserver = new ServerModel
                                    {
                                        ServerID = Servers.Count + 1,
                                        ServerName = ServersNameText,
                                        ServerUserName = ServersUserText,
                                        ServerPassword = ServersPassText
                                    };
                                    Servers.Add(newserver);
                                    SaveToFile();
                                    ClearTextBoxes();
                                }
                                else
                                {
                                    System.Windows.MessageBox.Show(System.Windows.Application.Current.FindResource("ServerExist") as string);
                                    ServersNameText = "";
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Setting WinAuthentication to false also sets IsEnableUserPass to true through the
        /// setter, which enables the credential boxes again.
        /// </summary>
        private void ClearTextBoxes()
        {
            ServersNameText = "";
            ServersUserText = "";
            ServersPassText = "";
            WinAuthentication = false;
        }

        /// <summary>
        /// Swaps the selected server's ID with the server just above it, then rebuilds the
        /// collection sorted by ID and saves. For example, if the selection has ID 3, the server
        /// with ID 2 becomes 3 and the selection becomes 2. The lookup expects IDs to run 1..Count.
        /// A gap would make FirstOrDefault return null and the assignment throw.
        /// </summary>
        private void ServerUp()
        {
            if (SServers != null)
            {
                if (SServers.ServerID > 1)
                {

                    int currentID = SServers.ServerID;

                    Servers.FirstOrDefault(s => s.ServerID == currentID - 1).ServerID =
                        currentID;

                    SServers.ServerID -= 1;

                    Servers = new ObservableCollection<ServerModel>(Servers.OrderBy(q => q.ServerID));

                    SaveToFile();
                }
            }

        }

        /// <summary>
        /// The mirror of ServerUp. The upper bound is Servers.Count, which is the last valid ID
        /// when IDs run 1..Count, so the bottom server cannot move down.
        /// </summary>
        private void ServerDown()
        {
            if (SServers != null)
            {
                if (SServers.ServerID < Servers.Count)
                {
                    int currentID = SServers.ServerID;

                    Servers.FirstOrDefault(s => s.ServerID == currentID + 1).ServerID =
                        currentID;

                    SServers.ServerID += 1;

                    Servers = new ObservableCollection<ServerModel>(Servers.OrderBy(q => q.ServerID));

                    SaveToFile();
                }
            }
        }
        #endregion

        #region StringServer

        /// <summary>
        /// The StringServer region holds the SQL query that LoadDatabases runs on every server to
        /// list database names. IsReadOnlyTB locks the editing box between edits.
        /// </summary>
        public ICommand EditStringServerCommand
        {
            get
            {
                return new CommandHandler(() => EditServerString(), () => true);
            }
        }


        public ICommand SaveStringServerCommand
        {
            get
            {
                return new CommandHandler(() => SaveServerString(), () => true);
            }
        }
        public ICommand RemoveStringServerCommand
        {
            get
            {
                return new CommandHandler(() => ClearServerString(), () => true);
            }
        }

        /// <summary>
        /// True while the query box is locked. Saving locks it, and Edit or Clear unlocks it.
        /// </summary>
        public bool IsReadOnlyTB
        {
            get
            {
                return _isIsReadOnlyTB;
            }
            set
            {
                if (_isIsReadOnlyTB == value)
                    return;
                else
                {
                    _isIsReadOnlyTB = value;
                    OnPropertyChanged("IsReadOnlyTB");
                }
            }
        }

        public string StringServer
        {
            get
            {
                return _stringServer;
            }
            set
            {
                if (_stringServer == value)
                    return;
                else
                {
                    _stringServer = value;
                    OnPropertyChanged("StringServer");
                }
            }
        }

        /// <summary>
        /// Locks the box and writes the current query to ServerString.txt. A null query leaves the
        /// file as it was, because SaveToTextFile skips null text.
        /// </summary>
        private void SaveServerString()
        {
            string filestring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "ServerString.txt");

            IsReadOnlyTB = true;
            SaveToTextFile(StringServer, filestring);
        }
        /// <summary>
        /// Clearing changes only the in-memory query and unlocks the box. The file keeps the
        /// previous query until SaveServerString runs.
        /// </summary>
        private void ClearServerString()
        {
            if (StringServer != "" && StringServer != null)
            {


                MessageBoxResult result = MessageBox.Show(Application.Current.FindResource("Sure") as string,
                    Application.Current.FindResource("Confirmation") as string, MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    IsReadOnlyTB = false;
                    StringServer = "";
                }
            }
        }

        private void EditServerString()
        {
            IsReadOnlyTB = false;
        }

        /// <summary>
        /// A missing file is replaced by the default query, which is also written out, so later
        /// starts read the file. LoadDatabases reads a column called "name" from each row, so any
        /// custom query has to return a column with that name.
        /// </summary>
        public void LoadServerStringFromFile()
        {
            string filestring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "ServerString.txt");

            if (File.Exists(filestring))
            {
                StringServer = File.ReadAllText(filestring);
            }
            else
            {
                StringServer = "SELECT * FROM master.sys.databases where state_desc ='ONLINE' order by name";
                SaveToTextFile(StringServer, filestring);

            }
        }

        string _stringServer;
        bool _isIsReadOnlyTB;

        #endregion

        #region ServerSaveLoad

        /// <summary>
        /// Writes the whole Servers collection, with BinaryFormatter, through a DES encryptor to
        /// DataServers.dat. FileMode.Create replaces any earlier file. LoadFromFile must use the
        /// same key and IV bytes, or the data cannot be read back. ClearDBs runs first, so database
        /// lists and check and status flags are empty when serialized. The same call also empties
        /// them in the running UI, and the user has to refresh the databases after any server edit.
        /// </summary>
        private void SaveToFile()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "DataServers.dat");

            ClearDBs();
            byte[] key = System.Text.Encoding.ASCII.GetBytes("KEY_HERE");
            byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8 };

            var desProvider = new DESCryptoServiceProvider();
            using (FileStream fsStream = new FileStream(file, FileMode.Create, FileAccess.Write))
            using (CryptoStream cs = new CryptoStream(fsStream, desProvider.CreateEncryptor(key, iv), CryptoStreamMode.Write))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(cs, Servers);
            }
        }

        /// <summary>
        /// ClearDBs loops over Servers without a null check, which is why the constructor creates
        /// an empty collection before calling this. If the file exists, the decrypted collection
        /// replaces it. When ServerExcludeInfo is false, the stored IncludeServer flags are then
        /// reset so that every server is queried.
        /// </summary>
        private void LoadFromFile()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "DataServers.dat");

            ClearDBs();
            if (File.Exists(file))
            {
                byte[] key = System.Text.Encoding.ASCII.GetBytes("KEY_HERE");
                byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8 };

                var desProvider = new DESCryptoServiceProvider();
                using (FileStream fsStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (CryptoStream cs = new CryptoStream(fsStream, desProvider.CreateDecryptor(key, iv), CryptoStreamMode.Read))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    Servers = (ObservableCollection<ServerModel>)formatter.Deserialize(cs);
                }
            }

            if (ServerExcludeInfo == false)
            {
                IncludeAllServers();
            }

        }

        /// <summary>
        /// Sets the flag to false on every server. LoadDatabases skips servers whose IncludeServer
        /// is true, so false here means the server is included.
        /// </summary>
        private void IncludeAllServers()
        {
            if (Servers != null)
            {
                for (int i = 0; i < Servers.Count; i++)
                {
                    Servers[i].IncludeServer = false;
                }
            }
        }

        /// <summary>
        /// Null text is skipped and any existing file stays unchanged. Other values are written
        /// with ToString and replace the file's contents. The target folder must already exist.
        /// </summary>
        public void SaveToTextFile(object text, string fileName)
        {
            if (text != null)
            {
                File.WriteAllText(fileName, text.ToString());
            }
        }
        #endregion

        #region Databases

        public ICommand RefreshBases
        {
            get
            {
                return new CommandHandler(() => LoadDatabases(), () => true);
            }
        }

        /// <summary>
        /// Clears all database lists, then on a thread-pool thread runs StringServer on each server
        /// whose IncludeServer is false, with a five-second connection timeout. Each returned
        /// "name" value becomes a Database entry for that server. A failing server is logged,
        /// marked IsServerOK = false and reported in a message box, and the loop moves on. A server
        /// that succeeds gets IsServerOK = null, the neutral state.
        /// </summary>
        public async void LoadDatabases()
        {
            if (Servers != null)
            {
                IsBusy = true;
                ClearDBs();
                // Declared outside the lambda and reassigned for each server inside the background
                // loop.
                string CorrectConnectionString;

                await Task.Run(() =>
                {
                    for (int i = 0; i < Servers.Count; i++)
                    {
                        // Servers flagged IncludeServer = true are skipped entirely. Their DBs
                        // stay empty and their status flags keep the values ClearDBs set.
                        if (Servers[i].IncludeServer == false)
                        {


                            if (Servers[i].IsWinAuthentication)
                            {
                                CorrectConnectionString = "Data Source=" + Servers[i].ServerName + "; Integrated Security=SSPI;Connection Timeout=5;Encrypt=False";
                            }
                            else
                            {
                                CorrectConnectionString = "Data Source=" + Servers[i].ServerName + "; User ID=" + Servers[i].ServerUserName + "; Password=" + Servers[i].ServerPassword + ";Connection Timeout=5;Encrypt=False";
                            }

                            using (SqlConnection sqlConnection = new SqlConnection(CorrectConnectionString))
                            {
                                SqlCommand command = new SqlCommand(StringServer, sqlConnection);
                                try
                                {
                                    sqlConnection.Open();
                                    if (sqlConnection.State.ToString() == "Open")
                                    {
                                        SqlDataReader reader = command.ExecuteReader();
                                        while (reader.Read())
                                        {
                                            string dbfromserver = reader["name"].ToString();

                                            // DBs is bound to the UI, so additions go through the
                                            // dispatcher. Invoke is synchronous, so the background
                                            // loop waits and i still refers to the same server
                                            // when the UI thread runs the lambda.
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                Servers[i].DBs.Add(new Models.Database(Servers[i])
                                                {
                                                    DbName = dbfromserver

                                                });
                                            });
                                        }
                                        reader.Close();
                                    }
                                    sqlConnection.Close();
                                    // Success leaves the status neutral rather than setting it to
                                    // true. Green and red states come from script runs.
                                    Servers[i].IsServerOK = null;
                                }


                                catch (Exception ex)
                                {
                                    LogBases.Error(Servers[i].ServerName + " - " + ex + "\r\n");
                                    Servers[i].IsServerOK = false;
                                    System.Windows.MessageBox.Show(Servers[i].ServerName + " - " + System.Windows.Application.Current.FindResource("TestServerConFail"), System.Windows.Application.Current.FindResource("ConnectionFail") as string, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);

                                }
                            }
                        }

                    }
                });

                IsBusy = false;
            }
        }

        /// <summary>
        /// Empties each server's database list and resets its check and status flags. Servers whose
        /// DBs is null are skipped. Servers itself must not be null. Several methods call this
        /// before saving, loading or refreshing.
        /// </summary>
        public void ClearDBs()
        {
            for (int i = 0; i < Servers.Count; i++)
            {

                if (Servers[i].DBs != null)
                {
                    Servers[i].DBs.Clear();
                    Servers[i].IsServerChecked = false;
                    Servers[i].IsServerOK = null;
                }
            }
        }
        #endregion

        #region CheckComboBases
        /// <summary>
        /// The CheckComboBases region keeps a list of database-name fragments in DBNames.xml.
        /// CheckBaseFromCB checks, on every server, each loaded database whose name contains the
        /// fragment chosen in the combo box.
        /// </summary>
        public ICommand AddCheckCommand
        {
            get
            {
                return new CommandHandler(() => AddtoCB(), () => true);
            }
        }

        public ICommand RemvoeCheckCommand
        {
            get
            {
                return new CommandHandler(() => RemoveFromCB(), () => true);
            }
        }

        public string DBNameText
        {
            get
            {
                return _cbDbName;
            }
            set
            {
                _cbDbName = value;
                this.OnPropertyChanged("DBNameText");
            }
        }

        /// <summary>
        /// Backing field for CBNamseBase. The constructor starts it empty, LoadDbFromFile can
        /// replace it, and AddtoCB and RemoveFromCB change it in place and save it.
        /// </summary>
        ObservableCollection<CBNames> _cbbase;
        public ObservableCollection<CBNames> CBNamseBase
        {
            get
            {
                return _cbbase;
            }
            set
            {
                _cbbase = value;
                OnPropertyChanged("CBNamseBase");
            }
        }

        /// <summary>
        /// Backing field for the list-box selection, which is used only for removing entries.
        /// </summary>
        private CBNames _sNameBase;
        public CBNames SelectedNameBase
        {
            get
            {
                return _sNameBase;
            }
            set
            {
                _sNameBase = value;
                OnPropertyChanged("SelectedNameBase");
            }
        }

        /// <summary>
        /// Backing field for the combo-box selection, which chooses the fragment CheckBaseFromCB
        /// matches. It is separate from SelectedNameBase.
        /// </summary>
        private CBNames _sNameBaseCB;
        public CBNames SelectedNameBaseInCombo
        {
            get
            {
                return _sNameBaseCB;
            }
            set
            {
                _sNameBaseCB = value;
                OnPropertyChanged("SelectedNameBaseInCombo");
            }
        }

        string _cbDbName;

        /// <summary>
        /// Public with a public settable property and the implicit parameterless constructor, which
        /// XmlSerializer needs to write and read DBNames.xml.
        /// </summary>
        public class CBNames
        {
            public string CBName { get; set; }

        }

        /// <summary>
        /// Adds the typed fragment when it is non-empty and not already listed (exact,
        /// case-sensitive match), saves the whole list, and clears the text box. A duplicate only
        /// clears the box.
        /// </summary>
        private void AddtoCB()
        {
            if (DBNameText != null)
            {
                if (DBNameText != "")
                {
                    if (!CBNamseBase.Any(i => i.CBName == DBNameText))
                    {

                        var newdb = new CBNames
                        {
                            CBName = DBNameText
                        };
                        CBNamseBase.Add(newdb);
                        SaveDbNameToFile();
                        DBNameText = "";
                    }
                    else
                    {
                        DBNameText = "";
                    }
                }
            }
        }

        /// <summary>
        /// Clears the text box, removes the list-box selection and saves the list. Single matches
        /// by reference, so the selection must be an item of the current collection.
        /// </summary>
        private void RemoveFromCB()
        {
            if (SelectedNameBase != null)
            {
                DBNameText = "";
                CBNamseBase.Remove(CBNamseBase.Where(i => i == SelectedNameBase).Single());
                SaveDbNameToFile();
            }
        }

        /// <summary>
        /// StreamWriter with a path overwrites the file, so the XML always reflects the whole
        /// current list.
        /// </summary>
        public void SaveDbNameToFile()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "DBNames.xml");

            var writer = new XmlSerializer(typeof(ObservableCollection<CBNames>));
            using (StreamWriter stream = new StreamWriter(file))
            {
                writer.Serialize(stream, CBNamseBase);
            }
        }

        /// <summary>
        /// A missing file leaves the empty collection created by the constructor. A found file
        /// replaces it with the deserialized list.
        /// </summary>
        public void LoadDbFromFile()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "DBNames.xml");

            XmlSerializer reader = new XmlSerializer(typeof(ObservableCollection<CBNames>));
            if (File.Exists(file))
            {
                using (StreamReader stream = new StreamReader(file))
                {
                    CBNamseBase = reader.Deserialize(stream) as ObservableCollection<CBNames>;
                }
            }
        }

        public ICommand CheckAllBases
        {
            get
            {
                return new CommandHandler(() => CheckAll(), () => true);
            }
        }

        public ICommand UnCheckAllBases
        {
            get
            {
                return new CommandHandler(() => UnCheckAll(), () => true);
            }
        }

        public ICommand CheckCBBases
        {
            get
            {
                return new CommandHandler(() => CheckBaseFromCB(), () => true);
            }
        }

        /// <summary>
        /// Changes only servers that have loaded databases. It sets the server-level check and
        /// resets the server status to neutral. Per-database IsDbChecked is not set here.
        /// </summary>
        private void CheckAll()
        {
            for (int i = 0; i < Servers.Count; i++)
            {
                if (Servers[i].DBs.Count != 0)
                {
                    Servers[i].IsServerChecked = true;
                    Servers[i].IsServerOK = null;
                }

            }
        }

        /// <summary>
        /// The counterpart of CheckAll, with the same skip for servers that have no loaded
        /// databases.
        /// </summary>
        private void UnCheckAll()
        {
            for (int i = 0; i < Servers.Count; i++)
            {
                if (Servers[i].DBs.Count != 0)
                {
                    Servers[i].IsServerChecked = false;
                    Servers[i].IsServerOK = null;
                }

            }
        }

        /// <summary>
        /// Marks every loaded database whose name contains the chosen fragment. The match is an
        /// ordinal, case-sensitive substring test. For example, "Sales" checks "Sales" and
        /// "SalesArchive" but not "sales_old". Databases that do not match are not unchecked, so
        /// repeated runs add to the checked set. Every server's status is reset to neutral.
        /// </summary>
        private void CheckBaseFromCB()
        {
            if (SelectedNameBaseInCombo != null)
            {
                for (int i = 0; i < Servers.Count; i++)
                {
                    Servers[i].IsServerOK = null;
                    if (Servers[i].DBs != null)
                    {
                        for (int j = 0; j < Servers[i].DBs.Count; j++)
                        {
                            if (Servers[i].DBs[j].DbName.Contains(SelectedNameBaseInCombo.CBName))
                            {
                                Servers[i].DBs[j].IsDbChecked = true;
                            }

                        }
                    }

                }
            }
        }
        #endregion

        #region QueryString
        /// <summary>
        /// The QueryString region holds the free-text SQL box: saving it to a .sql file, loading it
        /// from a dropped .sql file, clearing it, and clearing its log.
        /// </summary>
        public ICommand SaveScript
        {
            get
            {
                return new CommandHandler(() => SaveScriptToFile(), () => true);
            }
        }

        /// <summary>
        /// Assigned once in the constructor as a RelayCommand over DropFileCommandS, which receives
        /// the drop's data object as its parameter.
        /// </summary>
        public ICommand DropFileS { get; set; }

        public ICommand ClearQueryString
        {
            get
            {
                return new CommandHandler(() => ClearQuery(), () => true);
            }
        }

        public ICommand ClearLogFileQuery
        {
            get
            {
                return new CommandHandler(() => ClearQueryLog(), () => true);
            }
        }

        public string QueryString
        {
            get
            {
                return _queryString;
            }
            set
            {
                _queryString = value;
                this.OnPropertyChanged("QueryString");
            }
        }

        string _queryString;

        /// <summary>
        /// Writes the query box to the chosen file with File.WriteAllText's default UTF-8 encoding.
        /// Nothing is written when the dialog is cancelled.
        /// </summary>
        private void SaveScriptToFile()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "SQL Files|*.sql";
            saveFileDialog.DefaultExt = ".sql";
            var dialogRes = saveFileDialog.ShowDialog();
            if (dialogRes == true)
            {
                File.WriteAllText(saveFileDialog.FileName, QueryString);
            }
        }


        /// <summary>
        /// For each dropped path that exists as a file, the query box is cleared first and is then
        /// filled only if the extension is exactly ".sql" (case-sensitive, so ".SQL" is ignored).
        /// With several files the last .sql wins, and a later non-.sql file leaves the box empty.
        /// Folders are ignored. The file is read as Windows-1250, the same encoding used for file
        /// runs.
        /// </summary>
        private void DropFileCommandS(object obj)
        {
            if (obj != null)
            {

                IDataObject iDataObject = obj as IDataObject;
                if (iDataObject != null)
                {
                    object droppedObject = iDataObject.GetData(DataFormats.FileDrop, true);
                    //files is the files dropped
                    string[] getFiles = droppedObject as string[];

                    #region Files

                    if (getFiles != null)
                    {
                        if (getFiles.Length != 0)
                        {

                            foreach (string file in getFiles)
                            {
                                if (File.Exists(file))
                                {
                                    ClearQuery();
                                    if (Path.GetExtension(file) == ".sql")
                                    {
                                        string readFile = File.ReadAllText(file, System.Text.Encoding.GetEncoding("Windows-1250"));

                                        QueryString = readFile;
                                    }

                                }

                            }
                        }
                    }
                }


                #endregion
            }

        }

        /// <summary>
        /// Empties the query text box by setting QueryString to an empty string.
        /// </summary>
        private void ClearQuery()
        {
            QueryString = "";
        }

        /// <summary>
        /// After confirmation, truncates logQuery.log to zero length instead of deleting it, so the
        /// file stays in place for the logger.
        /// </summary>
        private void ClearQueryLog()
        {
            string cleanuplog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "Logs\\logQuery.log");
            MessageBoxResult result = MessageBox.Show(Application.Current.FindResource("SureLog") as string, Application.Current.FindResource("Confirmation") as string, MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {

                if (File.Exists(cleanuplog))
                {
                    File.WriteAllText(cleanuplog, string.Empty);
                }
            }
        }
        #endregion

        #region SqlScripts

        /// <summary>
        /// The SqlScripts region manages the ordered list of .sql files for file runs. FileID is
        /// the execution order and is kept at 1..Count by Renumber and by the swap in MoveFileUp
        /// and MoveFileDown.
        /// </summary>
        public ICommand AddFileCommand
        {
            get
            {
                return new CommandHandler(() => FileBrowser(), () => true);
            }
        }

        public ICommand RemoveFileCommand
        {
            get
            {
                return new CommandHandler(() => RemoveFile(), () => true);
            }
        }

        public ICommand MoveUpCommand
        {
            get
            {
                return new CommandHandler(() => MoveFileUp(), () => true);
            }
        }

        public ICommand MoveDownCommand
        {
            get
            {
                return new CommandHandler(() => MoveFileDown(), () => true);
            }
        }

        public ICommand RemoveAllFileCommand
        {
            get
            {
                return new CommandHandler(() => RemoveAllFiles(), () => true);
            }
        }

        /// <summary>
        /// Assigned once in the constructor as a RelayCommand over DropFileCommand for
        /// drag-and-drop onto the file list.
        /// </summary>
        public ICommand DropFile { get; set; }

        public ICommand OpenFile
        {
            get
            {
                return new CommandHandler(() => OpenScriptFile(), () => true);
            }
        }

        public ICommand OpenFolder
        {
            get
            {
                return new CommandHandler(() => OpenScriptFolder(), () => true);
            }
        }

        public ICommand ClearLogFile
        {
            get
            {
                return new CommandHandler(() => ClearLog(), () => true);
            }
        }

        /// <summary>
        /// The same as ClearQueryLog, but for logFile.log, the log written by file runs.
        /// </summary>
        private void ClearLog()
        {
            string cleanuplog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "Logs\\logFile.log");
            MessageBoxResult result = MessageBox.Show(Application.Current.FindResource("SureLog") as string, Application.Current.FindResource("Confirmation") as string, MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {


                if (File.Exists(cleanuplog))
                {
                    File.WriteAllText(cleanuplog, string.Empty);
                }
            }
        }

        /// <summary>
        /// Hands the full path of the selected script to Process.Start. The path is built by
        /// joining FilePath and FileName with a backslash.
        /// </summary>
        private void OpenScriptFile()
        {
            if (SSqlFile != null)
            {
                System.Diagnostics.Process.Start(SSqlFile.FilePath + "\\" + SSqlFile.FileName);
            }
        }

        /// <summary>
        /// The "/select," argument makes Explorer open the containing folder with the file
        /// highlighted.
        /// </summary>
        private void OpenScriptFolder()
        {
            if (SSqlFile != null)
            {
                System.Diagnostics.Process.Start("explorer.exe", "/select," + SSqlFile.FilePath + "\\" + SSqlFile.FileName);
            }
        }
        /// <summary>
        /// Adds dropped items to the file list. Folders are searched recursively for *.sql, and
        /// single files are added only when the extension is exactly ".sql". IDs continue from
        /// Count + 1 in the order found. The same file is not filtered out, so dropping it twice
        /// adds it twice and it then runs twice.
        /// </summary>
        private void DropFileCommand(object obj)
        {
            if (obj != null)
            {

                IDataObject iDataObject = obj as IDataObject;
                if (iDataObject != null)
                {
                    object droppedObject = iDataObject.GetData(DataFormats.FileDrop, true);
                    //files is the files dropped
                    string[] getFiles = droppedObject as string[];

                    #region Folders

                    if (getFiles != null)
                    {
                        if (getFiles.Length != 0)
                        {

                            foreach (string file in getFiles)
                            {
                                if (Directory.Exists(file))
                                {
                                    foreach (string files in Directory.GetFiles(file, "*.sql", SearchOption.AllDirectories))
                                    {
                                        var sqlfile = new FilesModel
                                        {
                                            FileID = SqlFiles.Count + 1,
                                            FileName = Path.GetFileName(files),
                                            FilePath = Path.GetDirectoryName(files)
                                        };
                                        SqlFiles.Add(sqlfile);
                                    }
                                }
                                else if (File.Exists(file))
                                {
                                    if (Path.GetExtension(file) == ".sql")
                                    {
                                        var sqlfile = new FilesModel
                                        {
                                            FileID = SqlFiles.Count + 1,
                                            FileName = Path.GetFileName(file),
                                            FilePath = Path.GetDirectoryName(file)
                                        };
                                        SqlFiles.Add(sqlfile);
                                    }
                                }
                            }
                        }
                    }

                    #endregion
                }
            }
        }

        /// <summary>
        /// Adds the selected files in dialog order with IDs continuing from Count + 1. The
        /// extension check also drops any file that does not end in exactly ".sql", even if the
        /// dialog let it through.
        /// </summary>
        public void FileBrowser()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "SQL Files|*.sql";
            openFileDialog.DefaultExt = ".sql";

            var dialogRes = openFileDialog.ShowDialog();

            // Stored in the files field before the result is checked. A cancelled dialog gives an
            // empty array, and the loop below does not run.
            files = openFileDialog.FileNames;

            if (dialogRes == true)
            {
                foreach (string file in files)
                {
                    if (Path.GetExtension(file) == ".sql")
                    {
                        var sqlfile = new FilesModel
                        {
                            FileID = SqlFiles.Count + 1,
                            FileName = Path.GetFileName(file),
                            FilePath = Path.GetDirectoryName(file)
                        };
                        SqlFiles.Add(sqlfile);
                    }
                }
            }
        }

        /// <summary>
        /// Single matches the selected object by reference. Renumber then closes the gap in IDs.
        /// The list order is unchanged, so no rebuild is needed.
        /// </summary>
        private void RemoveFile()
        {
            if (SSqlFile != null)
            {
                SqlFiles.Remove(SqlFiles.Where(i => i == SSqlFile).Single());
                Renumber();
            }

        }

        /// <summary>
        /// Rewrites FileID to match list position, which the move methods rely on.
        /// </summary>
        public void Renumber()
        {
            for (int i = 0; i < SqlFiles.Count; i++)
            {
                SqlFiles[i].FileID = i + 1;
            }
        }

        /// <summary>
        /// Swaps the selected file's ID with the file above it, then replaces the list with a copy
        /// sorted by ID. For example, if the selection has ID 2, the file with ID 1 becomes 2 and
        /// the selection becomes 1. ExecuteFileScriptAsync runs files in list order.
        /// </summary>
        private void MoveFileUp()
        {
            if (SSqlFile != null)
            {
                if (SSqlFile.FileID > 1)
                {


                    int currentID = SSqlFile.FileID;

                    SqlFiles.FirstOrDefault(s => s.FileID == currentID - 1).FileID =
                        currentID;

                    SSqlFile.FileID -= 1;

                    SqlFiles = new ObservableCollection<FilesModel>(SqlFiles.OrderBy(q => q.FileID));
                }
            }
        }

        /// <summary>
        /// The mirror of MoveFileUp. The bottom file, whose ID equals Count, cannot move down.
        /// </summary>
        private void MoveFileDown()
        {
            if (SSqlFile != null)
            {
                if (SSqlFile.FileID < SqlFiles.Count)
                {
                    int currentID = SSqlFile.FileID;

                    SqlFiles.FirstOrDefault(s => s.FileID == currentID + 1).FileID =
                        currentID;

                    SSqlFile.FileID += 1;

                    SqlFiles = new ObservableCollection<FilesModel>(SqlFiles.OrderBy(q => q.FileID));
                }
            }
        }

        /// <summary>
        /// Empties the list, so the next added file gets ID 1.
        /// </summary>
        private void RemoveAllFiles()
        {
            SqlFiles.Clear();
        }

        /// <summary>
        /// Backing field for SqlFiles. The constructor creates it, and the move methods replace it
        /// with a sorted copy.
        /// </summary>
        private ObservableCollection<FilesModel> _sqlfiles;

        public ObservableCollection<FilesModel> SqlFiles
        {
            get
            {
                return _sqlfiles;
            }
            set
            {
                _sqlfiles = value;
                OnPropertyChanged("SqlFiles");
            }
        }

        /// <summary>
        /// Backing field for SSqlFile. RemoveFile, the move methods and the open commands act on
        /// this selection.
        /// </summary>
        private FilesModel _sfiles;

        public FilesModel SSqlFile
        {
            get
            {
                return _sfiles;
            }
            set
            {
                _sfiles = value;
                OnPropertyChanged("SSqlFile");
            }
        }

        /// <summary>
        /// Holds the file names from the last open-file dialog, written by FileBrowser.
        /// </summary>
        string[] files;

        public string SqlFileName
        {
            get
            {
                return _fileSqlName;
            }
            set
            {
                _fileSqlName = value;
                OnPropertyChanged("SqlFileName");
            }
        }
        public string SqlFilePath
        {
            get
            {
                return _fileSqlPath;
            }
            set
            {
                _fileSqlPath = value;
                OnPropertyChanged("SqlFilePath");
            }
        }
        public int SqlFileID
        {
            get
            {
                return _idfile;
            }
            set
            {
                _idfile = value;
                OnPropertyChanged("SqlFileID");
            }
        }

        private int _idfile;
        private string _fileSqlName;
        private string _fileSqlPath;
        #endregion

        #region Execution

        public ICommand ExecuteQueryString
        {
            get
            {
                return new CommandHandler(() => ExecuteStringScriptAsync(), () => true);
            }
        }

        public ICommand ShowLogSFile
        {
            get
            {
                return new CommandHandler(() => ShowLogS(), () => true);
            }
        }

        /// <summary>
        /// Bound to the busy indicator. The equality guard avoids repeat notifications while a run
        /// toggles it for each database.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isbusy;
            }
            set
            {
                if (_isbusy == value)
                    return;

                _isbusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public bool QueryShowLog
        {
            get
            {
                return _queryLog;
            }
            set
            {
                if (_queryLog == value)
                    return;

                _queryLog = value;
                OnPropertyChanged("QueryShowLog");
            }
        }

        bool _queryLog;
        bool _isbusy;

        /// <summary>
        /// Opens logQuery.log through Process.Start if it exists. A missing log does nothing.
        /// </summary>
        private void ShowLogS()
        {
            string logfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "Logs\\logQuery.log");
            if (File.Exists(logfile))
            {
                System.Diagnostics.Process.Start(logfile);
            }
        }

        /// <summary>
        /// Runs the query box on every checked database of every server, one database at a time.
        /// Each database gets its own Task.Run, which the UI-thread loop awaits before moving on,
        /// so i and j do not change while a task runs. Errors are logged and counted, and the run
        /// continues without asking. Unchecked databases get a neutral IsDBOK. The query text is
        /// read inside each task, so edits made during a run reach the later databases.
        /// </summary>
        public async void ExecuteStringScriptAsync()
        {
            bool showfile = false;
            if (Servers != null)
            {
                if (QueryString != null)
                {
                    if (QueryString != "")
                    {

                        

                        for (int i = 0; i < Servers.Count; i++)
                        {

                            // Counts failures for one server only. It decides that server's
                            // IsServerOK after its databases finish.
                            int errorfound = 0;

                            if (Servers[i].DBs.Count > 0)
                            {

                                for (int j = 0; j < Servers[i].DBs.Count; j++)
                                {

                                    if (Servers[i].DBs[j].IsDbChecked == true)
                                    {
                                        IsBusy = true;
                                        myVisibility = true;
                                        await Task.Run(() =>
                                        {
                                            if (Servers[i].IsWinAuthentication)
                                            {
                                                var CorrectConnectionString = "Data Source=" + Servers[i].ServerName + "; Initial Catalog=" + Servers[i].DBs[j].DbName + "; Integrated Security=SSPI;Encrypt=False";
                                                using (SqlConnection sqlConnection = new SqlConnection(CorrectConnectionString))
                                                {
                                                    try
                                                    {
                                                        ScriptInfo = Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName;
                                                        sqlConnection.Open();
                                                        if (sqlConnection.State.ToString() == "Open")
                                                        {
                                                            // Wraps the open SqlConnection in an SMO Server.
                                                            // SMO's ExecuteNonQuery splits the script on GO
                                                            // separators, which plain SqlCommand does not do.
                                                            Server server = new Server(new ServerConnection(sqlConnection));
                                                            server.ConnectionContext.ExecuteNonQuery(QueryString);
                                                        }
                                                        sqlConnection.Close();
                                                        Servers[i].DBs[j].IsDBOK = true;
                                                        LogQuery.Info(Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName + " Commands completed successfully.\r\n");
                                                    }

                                                    catch (Exception ex)
                                                    {
                                                        errorfound += 1;
                                                        Servers[i].DBs[j].IsDBOK = false;
                                                        LogQuery.Error(Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName + ": " + ex + "\r\n");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                var CorrectConnectionString = "Data Source=" + Servers[i].ServerName + "; Initial Catalog=" + Servers[i].DBs[j].DbName + "; User ID=" + Servers[i].ServerUserName + "; Password=" + Servers[i].ServerPassword + ";Encrypt=False";
                                                using (SqlConnection sqlConnection = new SqlConnection(CorrectConnectionString))
                                                {
                                                    try
                                                    {
                                                        ScriptInfo = Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName;
                                                        sqlConnection.Open();
                                                        
                                                        if (sqlConnection.State.ToString() == "Open")
                                                        {
                                                            Server server = new Server(new ServerConnection(sqlConnection));
                                                            server.ConnectionContext.ExecuteNonQuery(QueryString);
                                                        }
                                                        sqlConnection.Close();
                                                        Servers[i].DBs[j].IsDBOK = true;
                                                       
                                                        LogQuery.Info(Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName + " Commands completed successfully.\r\n");
                                                    }

                                                    catch (Exception ex)
                                                    {
                                                        errorfound += 1;
                                                        Servers[i].DBs[j].IsDBOK = false;
                                                        LogQuery.Error(Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName + ": " + ex + "\r\n");
                                                    }
                                                }
                                            }
                                            // Set after any attempt, successful or not, so the log
                                            // can be opened once the run is over.
                                            showfile = true;
                                        });
                                    }

                                    else
                                    {
                                        Servers[i].DBs[j].IsDBOK = null;
                                    }

                                }

                                // IsServerOK changes only when IsServerChecked is not false, which
                                // covers both true and null. Unchecked servers keep their current
                                // status.
                                if (errorfound > 0)
                                {
                                    if (Servers[i].IsServerChecked != false)
                                    {
                                        Servers[i].IsServerOK = false;
                                    }
                                }

                                else
                                {
                                    if (Servers[i].IsServerChecked != false)
                                    {
                                        Servers[i].IsServerOK = true;
                                    }
                                }
                            }

                        }
                    }
                }
            }


            // The log opens automatically only if the user asked for it and at least one database
            // was attempted.
            if (QueryShowLog)
            {
                if (showfile)
                {


                    ShowLogS();


                }
            }
            // Both flags are cleared even when nothing ran. The guarded setters then raise no
            // change.
            myVisibility = false;
            IsBusy = false;
        }


        public ICommand ExecuteQueryFile
        {
            get
            {
                return new CommandHandler(() => ExecuteFileScriptAsync(), () => true);
            }
        }

        public ICommand ShowLogFile
        {
            get
            {
                return new CommandHandler(() => ShowFileLog(), () => true);
            }
        }
        /// <summary>
        /// When true, ExecuteFileScriptAsync opens the file-run log once the run finishes, if at
        /// least one database was attempted.
        /// </summary>
        public bool FileQueryShowLog
        {
            get
            {
                return _fileQueryLog;
            }
            set
            {
                if (_fileQueryLog == value)
                    return;

                _fileQueryLog = value;
                OnPropertyChanged("FileQueryShowLog");
            }
        }

        /// <summary>
        /// Backing field for ExecutingScripts. None of the methods here set it.
        /// </summary>
        public bool ExecutingScripts
        {
            get
            {
                return _executing;
            }
            set
            {
                if (_executing == value)
                    return;

                _executing = value;
                OnPropertyChanged("ExecutingScripts");
            }
        }

        bool _fileQueryLog;
        bool _executing;

        /// <summary>
        /// Opens logFile.log through Process.Start if it exists.
        /// </summary>
        private void ShowFileLog()
        {
            string logfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Skrypter", "Logs\\logFile.log");
            if (File.Exists(logfile))
            {
                System.Diagnostics.Process.Start(logfile);
            }
        }

        /// <summary>
        /// Resets server and database status to neutral before a file run, so results from an
        /// earlier run do not remain. Servers whose DBs is null are skipped.
        /// </summary>
        public void ClearDbStatus()
        {
            for (int i = 0; i < Servers.Count; i++)
            {

                if (Servers[i].DBs != null)
                {
                    Servers[i].IsServerOK = null;
                    for (int j = 0; j < Servers[i].DBs.Count; j++)
                    {
                        Servers[i].DBs[j].IsDBOK = null;
                    }
                }
            }
        }

        /// <summary>
        /// Runs every file in SqlFiles, in list order, on every checked database, with a new
        /// connection per file. A database's tasks are awaited one at a time from the UI thread.
        /// Several local flags steer the run. firstexecute and wasexecuting bracket the session
        /// with start and stop log lines. showMsg decides whether failures bring up a prompt.
        /// stopExecute, once set, skips every remaining database and the server status updates.
        /// Captured locals changed inside the lambdas are seen by the outer loops because each task
        /// is awaited before the next step.
        /// </summary>
        public async void ExecuteFileScriptAsync()
        {

            bool showfile = false;
            int firstexecute = 1;
            bool wasexecuting = false;
            bool showMsg = true;
            bool stopExecute = false;
            

            // CurrentBaseNr counts checked databases as they are reached. With NumberofBases from
            // DbsCount, it shows whether the current database is the last one.
            CurrentBaseNr = 0;

            

            ClearDbStatus();

            DbsCount();


            if (Servers != null)
            {
                if (SqlFiles != null)
                {
                    if (SqlFiles.Count != 0)
                    {

                        

                        for (int i = 0; i < Servers.Count; i++)
                        {
                            if (Servers[i].DBs.Count > 0)
                            {
                                // Failures for the whole server, used for IsServerOK after all its
                                // databases finish.
                                int errorfound = 0;

                                

                                for (int j = 0; j < Servers[i].DBs.Count; j++)
                                {
                                    // Failures for this database only, used after its file loop to
                                    // restore a red status that a later successful file would
                                    // otherwise overwrite.
                                    int dberrorfound = 0;

                                        

                                    if (stopExecute== false)
                                    {
                                        if (Servers[i].DBs[j].IsDbChecked == true)
                                        {

                                            CurrentBaseNr++;
                                            IsBusy = true;
                                            myVisibility = true;

                                            await Task.Run(() =>
                                            {
                                                string CorrectConnectionString;


                                                // Only the first checked database writes the start
                                                // line. wasexecuting then makes sure a matching stop
                                                // line follows.
                                                if (firstexecute == 1)
                                                {
                                                    LogStart.Info("[START SESSION]\r\n");
                                                    wasexecuting = true;
                                                    firstexecute++;
                                                }

                                                


                                                for (int k = 0; k < SqlFiles.Count; k++)

                                                {
                                                    if (Servers[i].IsWinAuthentication == true)
                                                    {
                                                        CorrectConnectionString = "Data Source=" + Servers[i].ServerName + "; Initial Catalog=" + Servers[i].DBs[j].DbName + "; Integrated Security=SSPI;Encrypt=False";
                                                    }
                                                    else
                                                    {
                                                        CorrectConnectionString = "Data Source=" + Servers[i].ServerName + "; Initial Catalog=" + Servers[i].DBs[j].DbName + "; User ID=" + Servers[i].ServerUserName + "; Password=" + Servers[i].ServerPassword + ";Encrypt=False";
                                                    }



                                                    using (SqlConnection sqlConnection = new SqlConnection(CorrectConnectionString))
                                                    {
                                                        try
                                                        {

                                                            // Each file is read fresh for each database, as
                                                            // Windows-1250. A missing or unreadable file throws
                                                            // inside the try block, so it counts as that
                                                            // database's failure.
                                                            string runstring = File.ReadAllText(SqlFiles[k].FilePath + "\\" + SqlFiles[k].FileName, System.Text.Encoding.GetEncoding("Windows-1250"));
                                                            ScriptInfo = Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName + " - " + SqlFiles[k].FileName;
                                                            sqlConnection.Open();
                                                            if (sqlConnection.State.ToString() == "Open")
                                                            {
                                                                Server server = new Server(new ServerConnection(sqlConnection));
                                                                server.ConnectionContext.ExecuteNonQuery(runstring);
                                                            }
                                                            sqlConnection.Close();
                                                            // Set after every successful file, so one database's
                                                            // status can flip between false and true across
                                                            // files. The check after the file loop settles the
                                                            // final value.
                                                            Servers[i].DBs[j].IsDBOK = true;
                                                            LogFile.Info(Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName + " - " + SqlFiles[k].FileName + " Commands completed successfully.\r\n");
                                                        }

                                                        catch (Exception ex)
                                                        {
                                                            LogFile.Error(Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName + " - " + SqlFiles[k].FileName + " - " + ex + "\r\n");
                                                            errorfound += 1;
                                                            dberrorfound += 1;
                                                            Servers[i].DBs[j].IsDBOK = false;

                                                            // No prompt is shown when there is nothing left to
                                                            // run, that is, the failing file is the last file on
                                                            // the last checked database. For example, with two
                                                            // checked databases and three files, an error on the
                                                            // second database's third file matches and the run
                                                            // simply ends, while an error on the first
                                                            // database's first file prompts.
                                                            if ((NumberofBases == 1 || (CurrentBaseNr == NumberofBases)) && (SqlFiles.Count == 1 || (k == SqlFiles.Count - 1)))
                                                            {

                                                            }
                                                            else
                                                            {
                                                                if (showMsg)
                                                                {
                                                                    // The dialog needs the UI thread, so the background
                                                                    // task blocks in Invoke until the user answers. The
                                                                    // answers are then applied to the captured k,
                                                                    // stopExecute and showMsg.
                                                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                                                    {
                                                                        MessageBoxCustom msgbx = new MessageBoxCustom();
                                                                        msgbx.Owner = System.Windows.Application.Current.MainWindow;

                                                                        bool? resultmessage = msgbx.RunOtherScript(Servers[i].ServerName + " - " + Servers[i].DBs[j].DbName + " - " + SqlFiles[k].FileName);
                                                                        bool? resultremember = msgbx.RememberCheckbox();
                                                                        


                                                                        // Declining without "remember" skips the rest of
                                                                        // this database's files, and if the failing file was
                                                                        // its last one, it also stops all further databases.
                                                                        // Setting k to Count makes the loop's k++ give Count
                                                                        // + 1, which ends the loop. Declining with
                                                                        // "remember" stops everything and suppresses further
                                                                        // prompts. Accepting with "remember" stops further
                                                                        // prompts but keeps running. Accepting alone
                                                                        // continues and prompts again on the next failure.
                                                                        if (resultmessage != true)
                                                                        {
                                                                            if (resultremember != true)
                                                                            {
                                                                                if (SqlFiles.Count == 1)
                                                                                {
                                                                                    stopExecute = true;
                                                                                    
                                                                                }
                                                                                else if (k == SqlFiles.Count - 1)
                                                                                {
                                                                                    stopExecute = true;
                                                                                    k = SqlFiles.Count;

                                                                                }
                                                                                else
                                                                                    k = SqlFiles.Count;
                                                                            }

                                                                            else
                                                                            {
                                                                                k = SqlFiles.Count;
                                                                                stopExecute = true;
                                                                                showMsg = false;
                                                                            }
                                                                        }

                                                                        else
                                                                        {
                                                                            if (resultremember == true)
                                                                            {
                                                                                showMsg = false;
                                                                            }
                                                                        }
                                                                    });
                                                                }



                                                            }
                                                            

                                                        }

                                                        



                                                    }

                                                    // Set after each file attempt, success or failure,
                                                    // so the log can open after the run.
                                                    showfile = true;
                                                }

                                                // Restores the failure mark when an earlier file
                                                // failed but a later file on the same database
                                                // succeeded and set IsDBOK back to true.
                                                if (dberrorfound > 0)
                                                {
                                                    if (Servers[i].IsServerChecked != false)
                                                    {
                                                        if (Servers[i].DBs[j].IsDbChecked == true)
                                                        {
                                                            Servers[i].DBs[j].IsDBOK = false;
                                                        }
                                                    }
                                                }
                                            });


                                        }

                                        else
                                        {
                                            Servers[i].DBs[j].IsDBOK = null;
                                        }
                                    }
                                }
                                // When the run was stopped, the server where it stopped and all
                                // later servers keep the neutral status set by ClearDbStatus.
                                if (stopExecute == false)
                                {
                                    if (errorfound > 0)
                                    {
                                        if (Servers[i].IsServerChecked != false)
                                        {
                                            Servers[i].IsServerOK = false;
                                        }

                                    }
                                    else
                                    {
                                        if (Servers[i].IsServerChecked != false)
                                        {
                                            Servers[i].IsServerOK = true;
                                        }

                                    }
                                }
                            }

                        }
                    }
                    // The stop line is written only if a start line was written, so sessions in
                    // the log stay paired.
                    if (wasexecuting)
                    {
                        LogStop.Info("[STOP SESSION]\r\n");
                    }
                }
            }

            




            if (FileQueryShowLog)
            {
                if (showfile)
                {
                    ShowFileLog();
                }
            }

            myVisibility = false;
            IsBusy = false;
        }

        /// <summary>
        /// The total number of checked databases, recomputed by DbsCount at the start of each file
        /// run.
        /// </summary>
        public int NumberofBases = 0;

        /// <summary>
        /// Counts databases with IsDbChecked == true across all servers. For example, a server with
        /// two checked databases out of three plus a server with one checked database gives 3.
        /// </summary>
        public void DbsCount()
        {
            NumberofBases = 0;
            if (Servers != null)
            {
                for (int i = 0; i < Servers.Count; i++)
                {
                    if (Servers[i].DBs.Count > 0)
                    {
                        for (int j = 0; j < Servers[i].DBs.Count; j++)
                        {
                            if (Servers[i].DBs[j].IsDbChecked == true)
                            {

                                NumberofBases++;
                            }

                        }
                    }

                }
            }
        }

        /// <summary>
        /// Increased on the UI thread before each database's task starts and read inside the task's
        /// error handling.
        /// </summary>
        public int CurrentBaseNr = 0;

        #endregion

        #region Visibility

        private string _executingScriptInfo;

        /// <summary>
        /// Text showing the server, database and, for file runs, the file currently running. It is
        /// set from the background tasks before each connection opens.
        /// </summary>
        public string ScriptInfo
        {
            get
            {
                return _executingScriptInfo;
            }
            set
            {
                _executingScriptInfo = value;
                OnPropertyChanged("ScriptInfo");
            }
        }

        /// <summary>
        /// Shows the progress display during a run. It is set true with IsBusy when a database
        /// starts and cleared when the run ends.
        /// </summary>
        public bool myVisibility
        {
            get { return _myVisibility; }
            set
            {
                if (_myVisibility == value)
                    return;

                _myVisibility = value;
                OnPropertyChanged("myVisibility");

            }
        }

        bool _myVisibility;

        #endregion

        #region Bindings

        private string _title;
        public string TitleProgram
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                OnPropertyChanged("TitleProgram");
            }
        }

        public void SetTitle()
        {
            string currentVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            TitleProgram = "ver.: " + currentVer;
        }

        #endregion

        #region EnableTBUserPass
        bool _isEnableUserPass;

        /// <summary>
        /// Enables the user and password boxes. It is kept as the inverse of WinAuthentication by
        /// that property's setter.
        /// </summary>
        public bool IsEnableUserPass
        {
            get
            {
                return _isEnableUserPass;

            }
            set
            {
                if (_isEnableUserPass == value)
                {
                    return;
                }

                _isEnableUserPass = value;
                OnPropertyChanged("IsEnableUserPass");
            }
        }

        private bool _winauth;

        /// <summary>
        /// Setting this also sets IsEnableUserPass to the opposite value. Because of the equality
        /// guard, that happens only on real changes. The constructor therefore sets
        /// IsEnableUserPass explicitly, since the field starts false and assigning false would not
        /// fire.
        /// </summary>
        public bool WinAuthentication
        {
            get
            {
                return _winauth;
            }
            set
            {
                if (_winauth == value) return;

                _winauth = value;
                OnPropertyChanged("WinAuthentication");
                IsEnableUserPass = !value;//Either disabled or enabled
                
            }
        }

        #endregion

        /// <summary>
        /// The order matters. The culture must be known before SetLanguageDictionary picks a
        /// dictionary, and the dictionary must be loaded before FillComboLang looks up display
        /// names and SLanguage selects the first entry. ServerExcludeInfo is read before
        /// LoadFromFile, which depends on it. Servers is created before LoadFromFile because
        /// ClearDBs iterates it. CBNamseBase is created before LoadDbFromFile so a missing file
        /// leaves an empty list. The update check starts last and is not awaited.
        /// </summary>
        public SkrypterViewModel()
        {
            LoadLanguage();
            SetTitle();
            SetLanguageDictionary();
            FillComboLang();

            // Assigning through the setter saves the settings again, even though the value came
            // from the settings.
            ServerExcludeInfo = Properties.Settings.Default.ServerExcludINF;

            SLanguage = Languages.FirstOrDefault();

            Servers = new ObservableCollection<ServerModel>();

            LoadServerStringFromFile();

            IsReadOnlyTB = true;
            IsEnableUserPass = true;

            LoadFromFile();

            DropFile = new RelayCommand(DropFileCommand);

            DropFileS = new RelayCommand(DropFileCommandS);

            SqlFiles = new ObservableCollection<FilesModel>();

            UpdateFiles = new ObservableCollection<FilesModel>();

            CBNamseBase = new ObservableCollection<CBNames>();

            LoadDbFromFile();

            myVisibility = false;

            // UpdateFiles is created a second time here. UpdateApp only starts after the update
            // check's delay, so it fills this second instance.
            UpdateFiles = new ObservableCollection<FilesModel>();
            LoadCheckUpdateState();
            CheckForUpdate();


        }
    }
}
