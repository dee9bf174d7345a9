// Written in the form the settings designer gives: the application-scoped settings that Logger
// reads. An application overrides them in the applicationSettings section of its config file.
namespace LoggerLibrary.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00000000-0000-0000-0000-000000000000")]
        public global::System.Guid DefaultAccountID
        {
            get
            {
                return ((global::System.Guid)(this["DefaultAccountID"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int ShowTraceWindow
        {
            get
            {
                return ((int)(this["ShowTraceWindow"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1024")]
        public int LogSizeKB_Max
        {
            get
            {
                return ((int)(this["LogSizeKB_Max"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int AllowUpload
        {
            get
            {
                return ((int)(this["AllowUpload"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int CompressDuplicates
        {
            get
            {
                return ((int)(this["CompressDuplicates"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public int LogFlushPeriodMilliseconds
        {
            get
            {
                return ((int)(this["LogFlushPeriodMilliseconds"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int DefaultLogLevel
        {
            get
            {
                return ((int)(this["DefaultLogLevel"]));
            }
        }
    }
}
