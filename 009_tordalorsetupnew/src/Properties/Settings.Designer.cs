namespace tordalor_setup.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/pre.html")]
        public string help_pre {
            get {
                return ((string)(this["help_pre"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/admin.html")]
        public string help_admin {
            get {
                return ((string)(this["help_admin"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/db_instance.html")]
        public string help_db_instance {
            get {
                return ((string)(this["help_db_instance"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/xmpp.html")]
        public string help_xmpp {
            get {
                return ((string)(this["help_xmpp"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/db_schem.html")]
        public string help_db_schem {
            get {
                return ((string)(this["help_db_schem"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/db_data.html")]
        public string help_db_data {
            get {
                return ((string)(this["help_db_data"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/core.html")]
        public string help_core {
            get {
                return ((string)(this["help_core"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/switch.html")]
        public string help_switch {
            get {
                return ((string)(this["help_switch"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/ucma.html")]
        public string help_ucma {
            get {
                return ((string)(this["help_ucma"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/php.html")]
        public string help_php {
            get {
                return ((string)(this["help_php"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/tftp.html")]
        public string help_tftp {
            get {
                return ((string)(this["help_tftp"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/license.html")]
        public string help_license {
            get {
                return ((string)(this["help_license"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/sync.html")]
        public string help_sync {
            get {
                return ((string)(this["help_sync"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/domain.html")]
        public string help_domain {
            get {
                return ((string)(this["help_domain"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/net.html")]
        public string help_net {
            get {
                return ((string)(this["help_net"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/database.html")]
        public string help_database {
            get {
                return ((string)(this["help_database"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://<YOUR-HELP-SITE>/lync.html")]
        public string help_lync {
            get {
                return ((string)(this["help_lync"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\TFTP-Root")]
        public string tftp_dir {
            get {
                return ((string)(this["tftp_dir"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<TFTPSettings>\r\n  <RootDirectory>C:\\TFTP-Root</RootDirectory>\r\n</TFTPSettings>\r\n")]
        public string tftp_setting {
            get {
                return ((string)(this["tftp_setting"]));
            }
        }
    }
}
