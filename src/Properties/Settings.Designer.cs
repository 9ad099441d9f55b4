namespace SyneDex.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("www.mivevia.com")]
        public string MiveviaHost
        {
            get { return ((string)(this["MiveviaHost"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("pk_mivevia_excel_addin")]
        public string IEXPublicKey
        {
            get { return ((string)(this["IEXPublicKey"])); }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string StoredUserName
        {
            get { return ((string)(this["StoredUserName"])); }
            set { this["StoredUserName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string StoredPassword
        {
            get { return ((string)(this["StoredPassword"])); }
            set { this["StoredPassword"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DebugMode
        {
            get { return ((bool)(this["DebugMode"])); }
            set { this["DebugMode"] = value; }
        }
    }
}
