/*
 * Holds the state that the setup UI binds to: a set of bool flags and a set of version strings,
 * each of which raises PropertyChanged when it is set so that bound controls refresh.
 * NotifyPropertyChangedBase supplies the event and two OnPropertyChanged overloads. setting
 * derives from it, and every setter stores its backing field first and then raises the event with
 * its own property name. No setter compares the old and new values, so assigning the same value
 * again still notifies listeners.
 */
using System.ComponentModel;


namespace tordalor_setup_new
{
    /// <summary>
    /// Base for classes that notify WPF bindings; derived classes call OnPropertyChanged from their
    /// setters.
    /// </summary>
    public class NotifyPropertyChangedBase: INotifyPropertyChanged
    {
        /// <summary>
        /// Starting with an empty delegate means the event has a handler even when no one has
        /// subscribed, so it can be raised before any binding attaches.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // The null check only matters if the field is cleared to null inside the class,
            // because the empty delegate keeps it non-null by default.
            if (PropertyChanged != null)
              PropertyChanged(this, e);
        }

        /// <summary>
        /// Wraps the name in new event args; the string must match the property name exactly, or
        /// bindings that listen for that name won't refresh.
        /// </summary>
        protected void OnPropertyChanged(string property)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(property));
        }
    }
    /// <summary>
    /// Each property pairs a private backing field with a public property, and the string passed to
    /// OnPropertyChanged is the name that bindings listen for. The class has no access modifier, so
    /// it is internal and only this assembly can use it.
    /// </summary>
    class setting : NotifyPropertyChangedBase
    {
        // precheck list
        private bool _treeItem_pre_flag;
        /// <summary>
        /// Public properties here are what bindings reach, so renaming one means changing both the
        /// property and the string passed to OnPropertyChanged.
        /// </summary>
        public bool treeItem_pre_flag
        {
            get { return _treeItem_pre_flag; }
            set
            {
                // The field is written before the event is raised, so handlers that read the
                // property back see the new value.
                _treeItem_pre_flag = value;
                OnPropertyChanged("treeItem_pre_flag");
            }
        }
        private bool _AddToDomainFlag;
        public bool AddToDomainFlag
        {
            get { return _AddToDomainFlag; }
            set
            {
                _AddToDomainFlag = value;
                OnPropertyChanged("AddToDomainFlag");
            }
        }
        private bool _netFramFlag;
        public bool netFramFlag
        {
            get { return _netFramFlag; }
            set
            {
                _netFramFlag = value;
                OnPropertyChanged("netFramFlag");
            }
        }
        private bool _lync2010Flag;
        public bool lync2010Flag
        {
            get { return _lync2010Flag; }
            set
            {
                _lync2010Flag = value;
                OnPropertyChanged("lync2010Flag");
            }
        }
        private bool _UCMAFlag;
        public bool UCMAFlag
        {
            get { return _UCMAFlag; }
            set
            {
                _UCMAFlag = value;
                OnPropertyChanged("UCMAFlag");
            }
        }
        private bool _TFTPFlag;
        public bool TFTPFlag
        {
            get { return _TFTPFlag; }
            set
            {
                _TFTPFlag = value;
                OnPropertyChanged("TFTPFlag");
            }
        }
        private bool _PHPFlag;
        public bool PHPFlag
        {
            get { return _PHPFlag; }
            set
            {
                _PHPFlag = value;
                OnPropertyChanged("PHPFlag");
            }
        }
        private bool _coreFlag;
        public bool coreFlag
        {
            get { return _coreFlag; }
            set
            {
                _coreFlag = value;
                OnPropertyChanged("coreFlag");
            }
        }
        private bool _switchFlag;
        public bool switchFlag
        {
            get { return _switchFlag; }
            set
            {
                _switchFlag = value;
                OnPropertyChanged("switchFlag");
            }

        }
        private bool _mobiltyFlag;
        public bool mobiltyFlag
        {
            get { return _mobiltyFlag; }
            set
            {
                _mobiltyFlag = value;
                OnPropertyChanged("mobiltyFlag");
            }
        }
        private bool _xmppFlag;

        public bool xmppFlag
        {
            get { return _xmppFlag; }
            set
            {
                _xmppFlag = value;
                OnPropertyChanged("xmppFlag");
            }
        }
        private bool _LicenseFlag;
        public bool LicenseFlag
        {
            get { return _LicenseFlag; }
            set
            {
                _LicenseFlag = value;
                OnPropertyChanged("LicenseFlag");
            }
        }
        private bool _dbInstanceFlag;
        public bool dbInstanceFlag
        {
            get { return _dbInstanceFlag; }
            set
            {
                _dbInstanceFlag = value;
                OnPropertyChanged("dbInstanceFlag");
            }
        }
        private bool _dbSchemFlag;
        public bool dbSchemFlag
        {
            get { return _dbSchemFlag; }
            set
            {
                _dbSchemFlag = value;
                OnPropertyChanged("dbSchemFlag");
            }
        }
        private bool _schemaDataFlag;
        public bool schemaDataFlag
        {
            get { return _schemaDataFlag; }
            set
            {
                _schemaDataFlag = value;
                OnPropertyChanged("schemaDataFlag");
            }
        }
        private bool _syncFlag;
        public bool syncFlag
        {
            get { return _syncFlag; }
            set
            {
                _syncFlag = value;
                OnPropertyChanged("syncFlag");
            }
        }
        private bool _SQLserverFlag;
        public bool SQLserverFlag
        {
            get { return _SQLserverFlag; }
            set
            {
                _SQLserverFlag = value;
                OnPropertyChanged("SQLserverFlag");
            }
        }
        /// <summary>
        /// Backing field for UCMAversion. The field name and the property name differ, but the
        /// event carries the property name, which is the name bindings resolve.
        /// </summary>
        private string _UCMALabel;
        public string UCMAversion
        {
            get { return _UCMALabel; }
            set
            {
                _UCMALabel = value;
                OnPropertyChanged("UCMAversion");
            }
        }
        private string _CoreVersion;
        public string CoreVersion
        {
            get { return _CoreVersion; }
            set
            {
                _CoreVersion = value;
                OnPropertyChanged("CoreVersion");
            }
        }
        private string _SwitchVersion;
        public string SwitchVersion
        {
            get { return _SwitchVersion; }
            set
            {
                _SwitchVersion = value;
                OnPropertyChanged("SwitchVersion");
            }
        }
        private string _MobilityVersion;
        public string MobilityVersion
        {
            get { return _MobilityVersion; }
            set
            {
                _MobilityVersion = value;
                OnPropertyChanged("MobilityVersion");
            }
        }
        private string _XmppVersion;
        public string XmppVersion
        {
            get { return _XmppVersion; }
            set
            {
                _XmppVersion = value;
                OnPropertyChanged("XmppVersion");
            }
        }

        /// <summary>
        /// The version strings stay null until they are first set, so controls bound to them show
        /// nothing until then.
        /// </summary>
        private string _LicenseVersion;
        public string LicenseVersion
        {
            get { return _LicenseVersion; }
            set
            {
                _LicenseVersion = value;
                OnPropertyChanged("LicenseVersion");
            }
        }

        private string _dbInstanceVersion;
        public string DbInstanceVersion
        {
            get { return _dbInstanceVersion; }
            set
            {
                _dbInstanceVersion = value;
                // The event name starts with a capital D to match the property, not the lower-case
                // backing field.
                OnPropertyChanged("DbInstanceVersion");
            }
        }

        private string _dbSchemVersion;
        public string DbSchemVersion
        {
            get { return _dbSchemVersion; }
            set
            {
                _dbSchemVersion = value;
                OnPropertyChanged("DbSchemVersion");
            }
        }

        private string _dbDataVersion;
        public string DbDataVersion
        {
            get { return _dbDataVersion; }
            set
            {
                _dbDataVersion = value;
                OnPropertyChanged("DbDataVersion");
            }
        }

        private string _syncVersion;
        public string SyncVersion
        {
            get { return _syncVersion; }
            set
            {
                _syncVersion = value;
                OnPropertyChanged("SyncVersion");
            }
        }

    }

    
}
