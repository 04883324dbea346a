namespace pl.elmetix.MyDeskViewer.Properties {
    using System;
    
    
    /// <summary>
    ///   Klasa zasobu fortemnego typu do wyszukiwania zlokalizowanych ciągów itd.
    /// </summary>
    // Ta klasa została wygenerowana automatycznie przez klasę StronglyTypedResourceBuilder
    // za pomocą narzędzia, takiego jak ResGen lub Visual Studio.
    // Aby dodać lub usunąć członka, edytuj plik ResX, a następnie ponownie uruchom narzędzie ResGen
    // z opcją /str lub ponownie utwórz projekt VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.ComponentModel.DesignerCategoryAttribute("Code")]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Zwraca buforowane wystąpienie menedżera ResourceManager używane przez tę klasę.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("pl.elmetix.MyDeskViewer.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Przesłania właściwość CurrentUICulture bieżącego wątku dla wszystkich
        ///   przypadków przeszukiwania zasobów za pomocą tej klasy zasobu fortemnego typu.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string AboutTitle {
            get {
                return ResourceManager.GetString("AboutTitle", resourceCulture);
            }
        }

        internal static string AccessPassword {
            get {
                return ResourceManager.GetString("AccessPassword", resourceCulture);
            }
        }

        internal static string AccessPasswordOptional {
            get {
                return ResourceManager.GetString("AccessPasswordOptional", resourceCulture);
            }
        }

        internal static string AccountConnected {
            get {
                return ResourceManager.GetString("AccountConnected", resourceCulture);
            }
        }

        internal static string Activity {
            get {
                return ResourceManager.GetString("Activity", resourceCulture);
            }
        }

        internal static string Add {
            get {
                return ResourceManager.GetString("Add", resourceCulture);
            }
        }

        internal static string AddComputer {
            get {
                return ResourceManager.GetString("AddComputer", resourceCulture);
            }
        }

        internal static string AdminLegacyOnly {
            get {
                return ResourceManager.GetString("AdminLegacyOnly", resourceCulture);
            }
        }

        internal static string All {
            get {
                return ResourceManager.GetString("All", resourceCulture);
            }
        }

        internal static string Allow {
            get {
                return ResourceManager.GetString("Allow", resourceCulture);
            }
        }

        internal static string AllowBetaUpdates {
            get {
                return ResourceManager.GetString("AllowBetaUpdates", resourceCulture);
            }
        }

        internal static string AllowWithoutPrompt {
            get {
                return ResourceManager.GetString("AllowWithoutPrompt", resourceCulture);
            }
        }

        internal static string AllowWithoutPromptDescription {
            get {
                return ResourceManager.GetString("AllowWithoutPromptDescription", resourceCulture);
            }
        }

        internal static string AllRightsReserved {
            get {
                return ResourceManager.GetString("AllRightsReserved", resourceCulture);
            }
        }

        internal static string Authenticated {
            get {
                return ResourceManager.GetString("Authenticated", resourceCulture);
            }
        }

        internal static string BetaUpdatesDescription {
            get {
                return ResourceManager.GetString("BetaUpdatesDescription", resourceCulture);
            }
        }

        internal static string BetaUpdatesEnabled {
            get {
                return ResourceManager.GetString("BetaUpdatesEnabled", resourceCulture);
            }
        }

        internal static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }

        internal static string ChangeMachinePassword {
            get {
                return ResourceManager.GetString("ChangeMachinePassword", resourceCulture);
            }
        }

        internal static string CheckingSavedAccount {
            get {
                return ResourceManager.GetString("CheckingSavedAccount", resourceCulture);
            }
        }

        internal static byte[] client_secretg {
            get {
                object obj = ResourceManager.GetObject("client_secretg", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] collapse1off_x64_png {
            get {
                object obj = ResourceManager.GetObject("collapse1off_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] collapse1on_x64_png {
            get {
                object obj = ResourceManager.GetObject("collapse1on_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string CompleteGoogleSignIn {
            get {
                return ResourceManager.GetString("CompleteGoogleSignIn", resourceCulture);
            }
        }

        internal static string ComputerNotSaved {
            get {
                return ResourceManager.GetString("ComputerNotSaved", resourceCulture);
            }
        }

        internal static string ConfirmPassword {
            get {
                return ResourceManager.GetString("ConfirmPassword", resourceCulture);
            }
        }

        internal static byte[] conn2_x64_png {
            get {
                object obj = ResourceManager.GetObject("conn2_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string Connect {
            get {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }

        internal static string ConnectingLegacy {
            get {
                return ResourceManager.GetString("ConnectingLegacy", resourceCulture);
            }
        }

        internal static string ConnectingServer {
            get {
                return ResourceManager.GetString("ConnectingServer", resourceCulture);
            }
        }

        internal static byte[] console1_x64_png {
            get {
                object obj = ResourceManager.GetObject("console1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string Contact {
            get {
                return ResourceManager.GetString("Contact", resourceCulture);
            }
        }

        internal static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }

        internal static byte[] copy1_x64_png {
            get {
                object obj = ResourceManager.GetObject("copy1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string CouldNotConnectComputer {
            get {
                return ResourceManager.GetString("CouldNotConnectComputer", resourceCulture);
            }
        }
        
        internal static string CouldNotDelete {
            get {
                return ResourceManager.GetString("CouldNotDelete", resourceCulture);
            }
        }
        
        internal static string CouldNotLoadMachineAccessSetting {
            get {
                return ResourceManager.GetString("CouldNotLoadMachineAccessSetting", resourceCulture);
            }
        }
        
        internal static string CouldNotLoadSettings {
            get {
                return ResourceManager.GetString("CouldNotLoadSettings", resourceCulture);
            }
        }
        
        internal static string CouldNotSaveBetaUpdates {
            get {
                return ResourceManager.GetString("CouldNotSaveBetaUpdates", resourceCulture);
            }
        }
        
        internal static string CouldNotSaveFavorite {
            get {
                return ResourceManager.GetString("CouldNotSaveFavorite", resourceCulture);
            }
        }
        
        internal static string CouldNotSaveLanguage {
            get {
                return ResourceManager.GetString("CouldNotSaveLanguage", resourceCulture);
            }
        }
        
        internal static string CouldNotSaveMachineAccessSetting {
            get {
                return ResourceManager.GetString("CouldNotSaveMachineAccessSetting", resourceCulture);
            }
        }
        
        internal static string CouldNotSaveMachinePassword {
            get {
                return ResourceManager.GetString("CouldNotSaveMachinePassword", resourceCulture);
            }
        }
        
        internal static string CouldNotSaveSessionTimeout {
            get {
                return ResourceManager.GetString("CouldNotSaveSessionTimeout", resourceCulture);
            }
        }
        
        internal static string CouldNotStartClient {
            get {
                return ResourceManager.GetString("CouldNotStartClient", resourceCulture);
            }
        }
        
        internal static string DebugOffRestart {
            get {
                return ResourceManager.GetString("DebugOffRestart", resourceCulture);
            }
        }
        
        internal static string DebugOnRestart {
            get {
                return ResourceManager.GetString("DebugOnRestart", resourceCulture);
            }
        }
        
        internal static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        internal static string DeleteComputer {
            get {
                return ResourceManager.GetString("DeleteComputer", resourceCulture);
            }
        }

        internal static string DeleteConfirm {
            get {
                return ResourceManager.GetString("DeleteConfirm", resourceCulture);
            }
        }
        
        internal static string Deleted {
            get {
                return ResourceManager.GetString("Deleted", resourceCulture);
            }
        }
        
        internal static string Details {
            get {
                return ResourceManager.GetString("Details", resourceCulture);
            }
        }
        
        internal static string Edit {
            get {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }

        internal static string EnableDebug {
            get {
                return ResourceManager.GetString("EnableDebug", resourceCulture);
            }
        }

        internal static string English {
            get {
                return ResourceManager.GetString("English", resourceCulture);
            }
        }

        internal static string EnterMachinePasswordFor {
            get {
                return ResourceManager.GetString("EnterMachinePasswordFor", resourceCulture);
            }
        }
        
        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }

        internal static string ErrorPrefix {
            get {
                return ResourceManager.GetString("ErrorPrefix", resourceCulture);
            }
        }

        internal static global::System.Drawing.Icon eviewblack1ico {
            get {
                object obj = ResourceManager.GetObject("eviewblack1ico", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static byte[] eviewblack1png {
            get {
                object obj = ResourceManager.GetObject("eviewblack1png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static global::System.Drawing.Icon eviewgreen1ico {
            get {
                object obj = ResourceManager.GetObject("eviewgreen1ico", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static byte[] eviewgreen1png {
            get {
                object obj = ResourceManager.GetObject("eviewgreen1png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static global::System.Drawing.Icon eviewred1ico {
            get {
                object obj = ResourceManager.GetObject("eviewred1ico", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static byte[] eviewred1png {
            get {
                object obj = ResourceManager.GetObject("eviewred1png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static global::System.Drawing.Icon eviewwhite1ico {
            get {
                object obj = ResourceManager.GetObject("eviewwhite1ico", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static byte[] eviewwhite1png {
            get {
                object obj = ResourceManager.GetObject("eviewwhite1png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static global::System.Drawing.Icon eviewyellow1ico {
            get {
                object obj = ResourceManager.GetObject("eviewyellow1ico", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static byte[] eviewyellow1png {
            get {
                object obj = ResourceManager.GetObject("eviewyellow1png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string FavoritesCount {
            get {
                return ResourceManager.GetString("FavoritesCount", resourceCulture);
            }
        }

        internal static byte[] filem1_x64_png {
            get {
                object obj = ResourceManager.GetObject("filem1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string FileTransferStarted {
            get {
                return ResourceManager.GetString("FileTransferStarted", resourceCulture);
            }
        }
        
        internal static string Filter {
            get {
                return ResourceManager.GetString("Filter", resourceCulture);
            }
        }

        internal static string First {
            get {
                return ResourceManager.GetString("First", resourceCulture);
            }
        }

        internal static string FirstSeen {
            get {
                return ResourceManager.GetString("FirstSeen", resourceCulture);
            }
        }

        internal static string French {
            get {
                return ResourceManager.GetString("French", resourceCulture);
            }
        }

        internal static string GeneratedPassword {
            get {
                return ResourceManager.GetString("GeneratedPassword", resourceCulture);
            }
        }

        internal static string GeneratePassword {
            get {
                return ResourceManager.GetString("GeneratePassword", resourceCulture);
            }
        }
        
        internal static string Group {
            get {
                return ResourceManager.GetString("Group", resourceCulture);
            }
        }

        internal static string Help {
            get {
                return ResourceManager.GetString("Help", resourceCulture);
            }
        }

        internal static string HelpDescription {
            get {
                return ResourceManager.GetString("HelpDescription", resourceCulture);
            }
        }
        
        internal static string IncomingConnectionText {
            get {
                return ResourceManager.GetString("IncomingConnectionText", resourceCulture);
            }
        }
        
        internal static string IncomingConnectionTitle {
            get {
                return ResourceManager.GetString("IncomingConnectionTitle", resourceCulture);
            }
        }
        
        internal static string IpAddress {
            get {
                return ResourceManager.GetString("IpAddress", resourceCulture);
            }
        }

        internal static string Japanese {
            get {
                return ResourceManager.GetString("Japanese", resourceCulture);
            }
        }

        internal static byte[] keybmouseblock1off_x64_png {
            get {
                object obj = ResourceManager.GetObject("keybmouseblock1off_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] keybmouseblock1on_x64_png {
            get {
                object obj = ResourceManager.GetObject("keybmouseblock1on_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string Language {
            get {
                return ResourceManager.GetString("Language", resourceCulture);
            }
        }
        
        internal static string LanguageApplyOnOk {
            get {
                return ResourceManager.GetString("LanguageApplyOnOk", resourceCulture);
            }
        }

        internal static string Last {
            get {
                return ResourceManager.GetString("Last", resourceCulture);
            }
        }

        internal static string LastPing {
            get {
                return ResourceManager.GetString("LastPing", resourceCulture);
            }
        }

        internal static string LastRefreshed {
            get {
                return ResourceManager.GetString("LastRefreshed", resourceCulture);
            }
        }

        internal static string LastSeen {
            get {
                return ResourceManager.GetString("LastSeen", resourceCulture);
            }
        }

        internal static string LoadingAccountSettings {
            get {
                return ResourceManager.GetString("LoadingAccountSettings", resourceCulture);
            }
        }

        internal static string LoadingMachineAccessSetting {
            get {
                return ResourceManager.GetString("LoadingMachineAccessSetting", resourceCulture);
            }
        }
        
        internal static string LocalLanguageSavedRestart {
            get {
                return ResourceManager.GetString("LocalLanguageSavedRestart", resourceCulture);
            }
        }
        
        internal static string LocalLanguageStoredOnComputer {
            get {
                return ResourceManager.GetString("LocalLanguageStoredOnComputer", resourceCulture);
            }
        }
        
        internal static string LocalMachinePasswordChanged {
            get {
                return ResourceManager.GetString("LocalMachinePasswordChanged", resourceCulture);
            }
        }
        
        internal static string LocalMachinePasswordDescription {
            get {
                return ResourceManager.GetString("LocalMachinePasswordDescription", resourceCulture);
            }
        }

        internal static string LocalMachinePasswordIsSet {
            get {
                return ResourceManager.GetString("LocalMachinePasswordIsSet", resourceCulture);
            }
        }
        
        internal static string LocalMachinePasswordNotSet {
            get {
                return ResourceManager.GetString("LocalMachinePasswordNotSet", resourceCulture);
            }
        }
        
        internal static string LocalMachineSettingsDescription {
            get {
                return ResourceManager.GetString("LocalMachineSettingsDescription", resourceCulture);
            }
        }

        internal static string LocalMachineSettingsStoredServer {
            get {
                return ResourceManager.GetString("LocalMachineSettingsStoredServer", resourceCulture);
            }
        }

        internal static string LocalMachineSettingsTitle {
            get {
                return ResourceManager.GetString("LocalMachineSettingsTitle", resourceCulture);
            }
        }

        internal static string LocalPasswordProtectionEnabled {
            get {
                return ResourceManager.GetString("LocalPasswordProtectionEnabled", resourceCulture);
            }
        }

        internal static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        
        internal static string LoginWithAccount {
            get {
                return ResourceManager.GetString("LoginWithAccount", resourceCulture);
            }
        }

        internal static string Machine {
            get {
                return ResourceManager.GetString("Machine", resourceCulture);
            }
        }

        internal static string MachineAccessNoPromptEnabled {
            get {
                return ResourceManager.GetString("MachineAccessNoPromptEnabled", resourceCulture);
            }
        }

        internal static string MachineAccessPromptEnabled {
            get {
                return ResourceManager.GetString("MachineAccessPromptEnabled", resourceCulture);
            }
        }
        
        internal static string MachineIdCopied {
            get {
                return ResourceManager.GetString("MachineIdCopied", resourceCulture);
            }
        }
        
        internal static string MachineIdCopyFailed {
            get {
                return ResourceManager.GetString("MachineIdCopyFailed", resourceCulture);
            }
        }
        
        internal static string MachineIdLabel {
            get {
                return ResourceManager.GetString("MachineIdLabel", resourceCulture);
            }
        }

        internal static string MachinePassword {
            get {
                return ResourceManager.GetString("MachinePassword", resourceCulture);
            }
        }
        
        internal static string MachinePasswordChanged {
            get {
                return ResourceManager.GetString("MachinePasswordChanged", resourceCulture);
            }
        }
        
        internal static string MachinePasswordDescription {
            get {
                return ResourceManager.GetString("MachinePasswordDescription", resourceCulture);
            }
        }
        
        internal static string MachinePasswordIsSet {
            get {
                return ResourceManager.GetString("MachinePasswordIsSet", resourceCulture);
            }
        }
        
        internal static string MachinePasswordMinLength {
            get {
                return ResourceManager.GetString("MachinePasswordMinLength", resourceCulture);
            }
        }

        internal static string MachinePasswordMismatch {
            get {
                return ResourceManager.GetString("MachinePasswordMismatch", resourceCulture);
            }
        }
        
        internal static string MachinePasswordNotConfiguredRemote {
            get {
                return ResourceManager.GetString("MachinePasswordNotConfiguredRemote", resourceCulture);
            }
        }

        internal static string MachinePasswordNotSet {
            get {
                return ResourceManager.GetString("MachinePasswordNotSet", resourceCulture);
            }
        }

        internal static string MachinePasswordRequired {
            get {
                return ResourceManager.GetString("MachinePasswordRequired", resourceCulture);
            }
        }
        
        internal static string MachinePasswordTooLong {
            get {
                return ResourceManager.GetString("MachinePasswordTooLong", resourceCulture);
            }
        }
        
        internal static string MachinePasswordVerifyFailed {
            get {
                return ResourceManager.GetString("MachinePasswordVerifyFailed", resourceCulture);
            }
        }
        
        internal static string MachineReadyRemote {
            get {
                return ResourceManager.GetString("MachineReadyRemote", resourceCulture);
            }
        }
        
        internal static string MachineSettings {
            get {
                return ResourceManager.GetString("MachineSettings", resourceCulture);
            }
        }
        
        internal static string Minutes {
            get {
                return ResourceManager.GetString("Minutes", resourceCulture);
            }
        }
        
        internal static string NavAbout {
            get {
                return ResourceManager.GetString("NavAbout", resourceCulture);
            }
        }
        
        internal static string NavFavorites {
            get {
                return ResourceManager.GetString("NavFavorites", resourceCulture);
            }
        }
        
        internal static string NavPeers {
            get {
                return ResourceManager.GetString("NavPeers", resourceCulture);
            }
        }
        
        internal static string NavSettings {
            get {
                return ResourceManager.GetString("NavSettings", resourceCulture);
            }
        }
        
        internal static string NewPassword {
            get {
                return ResourceManager.GetString("NewPassword", resourceCulture);
            }
        }
        
        internal static string NoAccountConnected {
            get {
                return ResourceManager.GetString("NoAccountConnected", resourceCulture);
            }
        }
        
        internal static string NoActiveServerConnection {
            get {
                return ResourceManager.GetString("NoActiveServerConnection", resourceCulture);
            }
        }
        
        internal static string NoPeerSelected {
            get {
                return ResourceManager.GetString("NoPeerSelected", resourceCulture);
            }
        }
        
        internal static string NormalUpdatesEnabled {
            get {
                return ResourceManager.GetString("NormalUpdatesEnabled", resourceCulture);
            }
        }
        
        internal static string Offline {
            get {
                return ResourceManager.GetString("Offline", resourceCulture);
            }
        }
        
        internal static string OfflinePeersCount {
            get {
                return ResourceManager.GetString("OfflinePeersCount", resourceCulture);
            }
        }
        
        internal static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        internal static string Online {
            get {
                return ResourceManager.GetString("Online", resourceCulture);
            }
        }
        
        internal static string OnlinePeersCount {
            get {
                return ResourceManager.GetString("OnlinePeersCount", resourceCulture);
            }
        }
        
        internal static string OpeningAccountSignIn {
            get {
                return ResourceManager.GetString("OpeningAccountSignIn", resourceCulture);
            }
        }
        
        internal static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }

        internal static byte[] paste1_x64_png {
            get {
                object obj = ResourceManager.GetObject("paste1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string PeerId {
            get {
                return ResourceManager.GetString("PeerId", resourceCulture);
            }
        }
        
        internal static string PeerIdCopied {
            get {
                return ResourceManager.GetString("PeerIdCopied", resourceCulture);
            }
        }
        
        internal static string PeerOffline {
            get {
                return ResourceManager.GetString("PeerOffline", resourceCulture);
            }
        }

        internal static string PeersTitle {
            get {
                return ResourceManager.GetString("PeersTitle", resourceCulture);
            }
        }
        
        internal static string Polish {
            get {
                return ResourceManager.GetString("Polish", resourceCulture);
            }
        }

        internal static byte[] qualityb1_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityb1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityb2_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityb2_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityb3_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityb3_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityb4_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityb4_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityb5_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityb5_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityc1_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityc1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityc2_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityc2_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityc3_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityc3_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityc4_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityc4_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] qualityc5_x64_png {
            get {
                object obj = ResourceManager.GetObject("qualityc5_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] reboot1_x64_png {
            get {
                object obj = ResourceManager.GetObject("reboot1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }
        
        internal static string RefreshFailed {
            get {
                return ResourceManager.GetString("RefreshFailed", resourceCulture);
            }
        }
        
        internal static string Reject {
            get {
                return ResourceManager.GetString("Reject", resourceCulture);
            }
        }
        
        internal static string RememberSetPassword {
            get {
                return ResourceManager.GetString("RememberSetPassword", resourceCulture);
            }
        }

        internal static string RemoteAccess {
            get {
                return ResourceManager.GetString("RemoteAccess", resourceCulture);
            }
        }
        
        internal static string RemoteDesktopSoftware {
            get {
                return ResourceManager.GetString("RemoteDesktopSoftware", resourceCulture);
            }
        }

        internal static string SavedSessionOfflineSuffix {
            get {
                return ResourceManager.GetString("SavedSessionOfflineSuffix", resourceCulture);
            }
        }

        internal static string SavedToAccount {
            get {
                return ResourceManager.GetString("SavedToAccount", resourceCulture);
            }
        }

        internal static string SavedWindowsLanguage {
            get {
                return ResourceManager.GetString("SavedWindowsLanguage", resourceCulture);
            }
        }

        internal static string SaveMachinePassword {
            get {
                return ResourceManager.GetString("SaveMachinePassword", resourceCulture);
            }
        }
        
        internal static string Saving {
            get {
                return ResourceManager.GetString("Saving", resourceCulture);
            }
        }
        
        internal static string SavingMachinePassword {
            get {
                return ResourceManager.GetString("SavingMachinePassword", resourceCulture);
            }
        }

        internal static byte[] screenco1_x64_png {
            get {
                object obj = ResourceManager.GetObject("screenco1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string ScreenConnectionStarted {
            get {
                return ResourceManager.GetString("ScreenConnectionStarted", resourceCulture);
            }
        }
        
        internal static string SearchPeers {
            get {
                return ResourceManager.GetString("SearchPeers", resourceCulture);
            }
        }

        internal static byte[] select1_x64_png {
            get {
                object obj = ResourceManager.GetObject("select1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Selected {
            get {
                return ResourceManager.GetString("Selected", resourceCulture);
            }
        }
        
        internal static string SendersStatus {
            get {
                return ResourceManager.GetString("SendersStatus", resourceCulture);
            }
        }
        
        internal static string SenderWorksWithoutAccount {
            get {
                return ResourceManager.GetString("SenderWorksWithoutAccount", resourceCulture);
            }
        }
        
        internal static string Sending {
            get {
                return ResourceManager.GetString("Sending", resourceCulture);
            }
        }

        internal static string SendingUpdate {
            get {
                return ResourceManager.GetString("SendingUpdate", resourceCulture);
            }
        }

        internal static string SendingUpdateTooltip {
            get {
                return ResourceManager.GetString("SendingUpdateTooltip", resourceCulture);
            }
        }

        internal static string SessionIdleDisconnected {
            get {
                return ResourceManager.GetString("SessionIdleDisconnected", resourceCulture);
            }
        }

        internal static string SessionLimitReached {
            get {
                return ResourceManager.GetString("SessionLimitReached", resourceCulture);
            }
        }
        
        internal static string SessionTimeout {
            get {
                return ResourceManager.GetString("SessionTimeout", resourceCulture);
            }
        }
        
        internal static string SessionTimeoutCurrent {
            get {
                return ResourceManager.GetString("SessionTimeoutCurrent", resourceCulture);
            }
        }
        
        internal static string SessionTimeoutDisabled {
            get {
                return ResourceManager.GetString("SessionTimeoutDisabled", resourceCulture);
            }
        }

        internal static string SessionTimeoutRange {
            get {
                return ResourceManager.GetString("SessionTimeoutRange", resourceCulture);
            }
        }

        internal static byte[] settings1_x64_png {
            get {
                object obj = ResourceManager.GetObject("settings1_x64_png", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string SettingsTitle {
            get {
                return ResourceManager.GetString("SettingsTitle", resourceCulture);
            }
        }

        internal static string ShowPassword {
            get {
                return ResourceManager.GetString("ShowPassword", resourceCulture);
            }
        }

        internal static string SignedInAs {
            get {
                return ResourceManager.GetString("SignedInAs", resourceCulture);
            }
        }

        internal static string SignInBeforeAdd {
            get {
                return ResourceManager.GetString("SignInBeforeAdd", resourceCulture);
            }
        }

        internal static string SignInBeforeDelete {
            get {
                return ResourceManager.GetString("SignInBeforeDelete", resourceCulture);
            }
        }

        internal static string SignInMachinePassword {
            get {
                return ResourceManager.GetString("SignInMachinePassword", resourceCulture);
            }
        }

        internal static string SignInSyncLanguage {
            get {
                return ResourceManager.GetString("SignInSyncLanguage", resourceCulture);
            }
        }

        internal static string SignInSyncSessionTimeout {
            get {
                return ResourceManager.GetString("SignInSyncSessionTimeout", resourceCulture);
            }
        }

        internal static string Starting {
            get {
                return ResourceManager.GetString("Starting", resourceCulture);
            }
        }

        internal static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }
        
        internal static string System {
            get {
                return ResourceManager.GetString("System", resourceCulture);
            }
        }

        internal static string SystemDefault {
            get {
                return ResourceManager.GetString("SystemDefault", resourceCulture);
            }
        }

        internal static string Total {
            get {
                return ResourceManager.GetString("Total", resourceCulture);
            }
        }

        internal static string TrayCopyId {
            get {
                return ResourceManager.GetString("TrayCopyId", resourceCulture);
            }
        }

        internal static string TrayExit {
            get {
                return ResourceManager.GetString("TrayExit", resourceCulture);
            }
        }

        internal static string TrayOpen {
            get {
                return ResourceManager.GetString("TrayOpen", resourceCulture);
            }
        }

        internal static string TrayRunAdmin {
            get {
                return ResourceManager.GetString("TrayRunAdmin", resourceCulture);
            }
        }

        internal static string TrayRunCmd {
            get {
                return ResourceManager.GetString("TrayRunCmd", resourceCulture);
            }
        }

        internal static string TrayUpdate {
            get {
                return ResourceManager.GetString("TrayUpdate", resourceCulture);
            }
        }

        internal static string UnknownUser {
            get {
                return ResourceManager.GetString("UnknownUser", resourceCulture);
            }
        }
        
        internal static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }

        internal static string UpdateFailed {
            get {
                return ResourceManager.GetString("UpdateFailed", resourceCulture);
            }
        }
        
        internal static string UpdateRetryError {
            get {
                return ResourceManager.GetString("UpdateRetryError", resourceCulture);
            }
        }

        internal static string Updates {
            get {
                return ResourceManager.GetString("Updates", resourceCulture);
            }
        }

        internal static string UpdateSent {
            get {
                return ResourceManager.GetString("UpdateSent", resourceCulture);
            }
        }

        internal static string UpdateTooltip {
            get {
                return ResourceManager.GetString("UpdateTooltip", resourceCulture);
            }
        }
        
        internal static string UsingWindowsLanguage {
            get {
                return ResourceManager.GetString("UsingWindowsLanguage", resourceCulture);
            }
        }

        internal static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        internal static string Website {
            get {
                return ResourceManager.GetString("Website", resourceCulture);
            }
        }
        
        internal static string WrongMachinePassword {
            get {
                return ResourceManager.GetString("WrongMachinePassword", resourceCulture);
            }
        }
    }
}
