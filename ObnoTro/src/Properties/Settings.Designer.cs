namespace ObnoTro.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "8.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("802.11 USB Wireless LAN Card")]
        public string DeviceName {
            get {
                return ((string)(this["DeviceName"]));
            }
            set {
                this["DeviceName"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ProfileName {
            get {
                return ((string)(this["ProfileName"]));
            }
            set {
                this["ProfileName"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("192.168.3.1")]
        public string IP {
            get {
                return ((string)(this["IP"]));
            }
            set {
                this["IP"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("255.255.255.0")]
        public string SubNetMask {
            get {
                return ((string)(this["SubNetMask"]));
            }
            set {
                this["SubNetMask"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ProfilePwd {
            get {
                return ((string)(this["ProfilePwd"]));
            }
            set {
                this["ProfilePwd"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ShareDevice {
            get {
                return ((string)(this["ShareDevice"]));
            }
            set {
                this["ShareDevice"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int ProfileAuthKind {
            get {
                return ((int)(this["ProfileAuthKind"]));
            }
            set {
                this["ProfileAuthKind"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AP")]
        public string WorkMode {
            get {
                return ((string)(this["WorkMode"]));
            }
            set {
                this["WorkMode"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APDns0 {
            get {
                return ((string)(this["APDns0"]));
            }
            set {
                this["APDns0"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APDns1 {
            get {
                return ((string)(this["APDns1"]));
            }
            set {
                this["APDns1"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int Channel {
            get {
                return ((int)(this["Channel"]));
            }
            set {
                this["Channel"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int CountryRegionCode {
            get {
                return ((int)(this["CountryRegionCode"]));
            }
            set {
                this["CountryRegionCode"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int AccessCtrlMethod {
            get {
                return ((int)(this["AccessCtrlMethod"]));
            }
            set {
                this["AccessCtrlMethod"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AccessCtrlList {
            get {
                return ((string)(this["AccessCtrlList"]));
            }
            set {
                this["AccessCtrlList"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        public int WebSvrPort {
            get {
                return ((int)(this["WebSvrPort"]));
            }
            set {
                this["WebSvrPort"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute(".html=text/html\r\n.htm=text/html\r\n.txt=text/plain\r\n.css=text/css\r\n.gif=image/gif\r" +
            "\n.bmp=image/bmp\r\n.png=image/png\r\n.jpg=image/jpeg\r\n.jpeg=image/jpeg\r\n.ico=image/x" +
            "-icon\r\n.pdf=application/pdf\r\n.ts=video/MP2T\r\n.m3u8=application/x-mpegURL\r\n.htmp" +
            "=application/x-mpegURL\r\n.mp4=video/mp4\r\n.avi=video/x-msvideo\r\n.wmv=video/x-ms-w" +
            "mv\r\n.mpg=video/mpeg\r\n.mpeg=video/mpeg\r\n.asf=video/x-ms-asf\r\n.mkv=video/x-matros" +
            "ka\r\n.mp3=audio/mpeg\r\n.wav=audio/x-wav\r\n.js=application/x-javascript")]
        public string WebMimetype {
            get {
                return ((string)(this["WebMimetype"]));
            }
            set {
                this["WebMimetype"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("mydisk.hotspot.example")]
        public string DnsRenraroDomain {
            get {
                return ((string)(this["DnsRenraroDomain"]));
            }
            set {
                this["DnsRenraroDomain"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("543")]
        public int StreamSvrPort {
            get {
                return ((int)(this["StreamSvrPort"]));
            }
            set {
                this["StreamSvrPort"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool WebServerAutoStart {
            get {
                return ((bool)(this["WebServerAutoStart"]));
            }
            set {
                this["WebServerAutoStart"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool WebServerAutoConvert {
            get {
                return ((bool)(this["WebServerAutoConvert"]));
            }
            set {
                this["WebServerAutoConvert"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Language {
            get {
                return ((string)(this["Language"]));
            }
            set {
                this["Language"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool WebServerUseRootPath {
            get {
                return ((bool)(this["WebServerUseRootPath"]));
            }
            set {
                this["WebServerUseRootPath"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WebServerRootPath {
            get {
                return ((string)(this["WebServerRootPath"]));
            }
            set {
                this["WebServerRootPath"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IntroUse {
            get {
                return ((bool)(this["IntroUse"]));
            }
            set {
                this["IntroUse"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string IntroContent {
            get {
                return ((string)(this["IntroContent"]));
            }
            set {
                this["IntroContent"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("400")]
        public int CvtWidth {
            get {
                return ((int)(this["CvtWidth"]));
            }
            set {
                this["CvtWidth"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("240")]
        public int CvtHeight {
            get {
                return ((int)(this["CvtHeight"]));
            }
            set {
                this["CvtHeight"] = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("500")]
        public int CvtBitrate {
            get {
                return ((int)(this["CvtBitrate"]));
            }
            set {
                this["CvtBitrate"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseRenraroDNS {
            get {
                return ((bool)(this["UseRenraroDNS"]));
            }
            set {
                this["UseRenraroDNS"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseSmi {
            get {
                return ((bool)(this["UseSmi"]));
            }
            set {
                this["UseSmi"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool RealTeckTestMode {
            get {
                return ((bool)(this["RealTeckTestMode"]));
            }
            set {
                this["RealTeckTestMode"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseDefaultDNS {
            get {
                return ((bool)(this["UseDefaultDNS"]));
            }
            set {
                this["UseDefaultDNS"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OemVerCheckUrl {
            get {
                return ((string)(this["OemVerCheckUrl"]));
            }
            set {
                this["OemVerCheckUrl"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OemDownUrl {
            get {
                return ((string)(this["OemDownUrl"]));
            }
            set {
                this["OemDownUrl"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("21")]
        public int FtpPort {
            get {
                return ((int)(this["FtpPort"]));
            }
            set {
                this["FtpPort"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FtpAutoStart {
            get {
                return ((bool)(this["FtpAutoStart"]));
            }
            set {
                this["FtpAutoStart"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint IgnoreNoInstallMsxmlCount {
            get {
                return ((uint)(this["IgnoreNoInstallMsxmlCount"]));
            }
            set {
                this["IgnoreNoInstallMsxmlCount"] = value;
            }
        }
    }
}
