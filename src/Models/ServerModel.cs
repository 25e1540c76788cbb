/*
 * Bindable model of a server entry and its databases, each setter raising PropertyChanged with the
 * property's name. Check state is tri-state and synced both ways: checking the server pushes its
 * value to every database, and checking a database makes the server recompute its state from all
 * of them, null when they differ. Database keeps a back reference to its ServerModel for this.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Skrypter.Others;

namespace Skrypter.Models
{
    #region Server level details

    [Serializable]
    public class ServerModel : NotifyPropertyChangeClass
    {
        private int _idserver { get; set; }
        private string _serverName { get; set; }
        private string _serverUserName { get; set; }
        private string _serverPassword { get; set; }
        private bool? _isServerChecked { get; set; }
        private bool? _isServerOK { get; set; }
        private bool _includeServer { get; set; }
        // Keeps its spelling: DataServers.dat stores this field by its name.
        private bool _iswinAuthetication { get; set; }

        /// <summary>
        /// Builds a new command on each read; it runs ClearDB and its predicate always returns
        /// true.
        /// </summary>
        public ICommand ClearDatabases => new CommandHandler(ClearDB, () => true);

        public int ServerID
        {
            get => _idserver;
            set
            {
                _idserver = value;
                OnPropertyChanged("ServerID");
            }
        }

        /// <summary>
        /// The list is emptied first, so the false written next reaches no database; if the server
        /// was already unchecked nothing is raised.
        /// </summary>
        private void ClearDB()
        {
            DBs.Clear();
            IsServerChecked = false;
        }

        #region Members

        private ObservableCollection<Database> _databases;

        #endregion

        public ObservableCollection<Database> DBs
        {
            get => _databases;
            set
            {
                _databases = value;
                OnPropertyChanged("DBs");
            }
        }

        public string ServerName
        {
            get => _serverName;
            set
            {
                _serverName = value;
                OnPropertyChanged("ServerName");
            }
        }

        public string ServerUserName
        {
            get => _serverUserName;
            set
            {
                _serverUserName = value;
                OnPropertyChanged("ServerUserName");
            }
        }

        public string ServerPassword
        {
            get => _serverPassword;
            set
            {
                _serverPassword = value;
                OnPropertyChanged("ServerPassword");
            }
        }

        /// <summary>
        /// Starts with an empty database list, unchecked, IsServerOK null and Windows
        /// authentication off.
        /// </summary>
        public ServerModel()
        {
            _databases = new ObservableCollection<Database>();
            _isServerChecked = false;
            _isServerOK = null;
            _iswinAuthetication = false;
        }

        public bool? IsServerChecked
        {
            get => _isServerChecked;
            set => SetIsChecked(value, true, true);
        }

        public bool? IsServerOK
        {
            get => _isServerOK;
            set
            {
                _isServerOK = value;
                OnPropertyChanged("IsServerOK");
            }
        }

        public bool IncludeServer
        {
            get => _includeServer;
            set
            {
                _includeServer = value;
                OnPropertyChanged("IncludeServer");
            }
        }


        public bool IsWinAuthentication
        {
            get => _iswinAuthetication;
            set
            {
                _iswinAuthetication = value;
                OnPropertyChanged("IsWinAuthentication");
            }
        }

        // This method is used by the ServerModel and DatabseModels (who are the observable collections items) to set IsChecked and _isServerChecked. 
        public void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // Equal values return at once with no notification; this ends the loop when each
            // database setter calls back here with the value just pushed to it.
            if (value == _isServerChecked) return;
            _isServerChecked = value;

            // Null is never pushed down. After a non-null push every database matches the server,
            // so recomputing from them is skipped.
            if (updateChildren && _isServerChecked.HasValue)
            {
                DBs.ToList().ForEach(c => c.IsDbChecked = _isServerChecked);
                updateParent = false;
            }

            // Reached from a database change: with two unchecked databases and the first ticked,
            // the server becomes true here, then VerifyParentCheckState sees true and false and
            // resets it to null.
            if (updateParent && IsServerChecked.HasValue) VerifyParentCheckState();

            // Raised after any nested call, so in that trace the nested null write notifies first
            // and this call notifies again.
            OnPropertyChanged("IsServerChecked");
        }

        /// <summary>
        /// All databases equal gives that value, any difference gives null, and an empty list also
        /// gives null. The result is written with both directions off so it neither cascades nor
        /// recurses.
        /// </summary>
        private void VerifyParentCheckState()
        {
            //This is to verify a logic confirmed from database check.
            bool? state = null;
            for (int i = 0; i < DBs.Count; i++)
            {
                bool? current = DBs[i].IsDbChecked;

                if (i == 0)
                    state = current;
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }

            SetIsChecked(state, false, false);
        }
    }

    #endregion

    #region Database level properties.

    [Serializable]
    public class Database : NotifyPropertyChangeClass
    {
        #region Members and Constructor...

        private ServerModel parent;

        public Database(ServerModel parent)
        {
            _isDbChecked = false;
            this.parent = parent;
            _isDbOK = null;
        }

        /// <summary>
        /// Leaves parent null, so checking such a database changes only itself.
        /// </summary>
        public Database()
        {
        }

        #endregion

        private bool? _isDbChecked { get; set; }
        private bool? _isDbOK { get; set; }
        private string _dbName { get; set; }

        public bool? IsDBOK
        {
            get => _isDbOK;
            set
            {
                _isDbOK = value;
                OnPropertyChanged("IsDBOK");
            }
        }

        // Gets / sets the DBname.
        public string DbName
        {
            get => _dbName;
            set
            {
                _dbName = value;
                OnPropertyChanged("DbName");
            }
        }

        public bool? IsDbChecked
        {
            get => _isDbChecked;
            set
            {
                _isDbChecked = value;
                // The server is updated before this database raises its own change.
                parent?.SetIsChecked(_isDbChecked, false, true);
                OnPropertyChanged("IsDbChecked");
            }
        }
    }
    #endregion
}
