namespace ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.AvailablePatchDetailsContract {
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="AvailablePatchDetailsContract", Namespace="http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/Avai" +
        "lablePatchDetailsContract")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class AvailablePatchDetailsContract : System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string availableVersionField;
        
        private string commandLineArgsField;
        
        private string fileChecksumValueField;
        
        private string fileLocationField;
        
        private decimal packageFileSizeField;
        
        private int patchDetailsIdField;
        
        private string patchNameField;
        
        private ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchStatusCodeContract.PatchStatusCodeContract patchStatusField;
        
        private ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchTypeCodeContract.PatchTypeCodeContract patchTypeField;
        
        private string releaseNotesLinkField;
        
        private string serialNumberField;
        
        private int? sunsetDaysField;
        
        private bool updatesAvailableField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AvailableVersion {
            get {
                return this.availableVersionField;
            }
            set {
                this.availableVersionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CommandLineArgs {
            get {
                return this.commandLineArgsField;
            }
            set {
                this.commandLineArgsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileChecksumValue {
            get {
                return this.fileChecksumValueField;
            }
            set {
                this.fileChecksumValueField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileLocation {
            get {
                return this.fileLocationField;
            }
            set {
                this.fileLocationField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public decimal PackageFileSize {
            get {
                return this.packageFileSizeField;
            }
            set {
                this.packageFileSizeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PatchDetailsId {
            get {
                return this.patchDetailsIdField;
            }
            set {
                this.patchDetailsIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PatchName {
            get {
                return this.patchNameField;
            }
            set {
                this.patchNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchStatusCodeContract.PatchStatusCodeContract PatchStatus {
            get {
                return this.patchStatusField;
            }
            set {
                this.patchStatusField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchTypeCodeContract.PatchTypeCodeContract PatchType {
            get {
                return this.patchTypeField;
            }
            set {
                this.patchTypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ReleaseNotesLink {
            get {
                return this.releaseNotesLinkField;
            }
            set {
                this.releaseNotesLinkField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SerialNumber {
            get {
                return this.serialNumberField;
            }
            set {
                this.serialNumberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> SunsetDays {
            get {
                return this.sunsetDaysField;
            }
            set {
                this.sunsetDaysField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UpdatesAvailable {
            get {
                return this.updatesAvailableField;
            }
            set {
                this.updatesAvailableField = value;
            }
        }
    }
}
namespace ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchUpgradeConfigurationContract {
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="PatchUpgradeConfigurationContract", Namespace="http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/Patc" +
        "hUpgradeConfigurationContract")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public class PatchUpgradeConfigurationContract : System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private System.TimeSpan checkForUpdateTimeField;
        
        private bool configurationsAvailableField;
        
        private bool isAutoUpgradeTerminalsField;
        
        private bool isOverrideSiteConfigurationField;
        
        private ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchDownloadBehaviourCodeContract.PatchDownloadBehaviourCodeContract patchDownloadBehaviourCodeField;
        
        private System.TimeSpan startDownloadTimeField;
        
        private System.TimeSpan startInstallTimeField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.TimeSpan CheckForUpdateTime {
            get {
                return this.checkForUpdateTimeField;
            }
            set {
                this.checkForUpdateTimeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ConfigurationsAvailable {
            get {
                return this.configurationsAvailableField;
            }
            set {
                this.configurationsAvailableField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsAutoUpgradeTerminals {
            get {
                return this.isAutoUpgradeTerminalsField;
            }
            set {
                this.isAutoUpgradeTerminalsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsOverrideSiteConfiguration {
            get {
                return this.isOverrideSiteConfigurationField;
            }
            set {
                this.isOverrideSiteConfigurationField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchDownloadBehaviourCodeContract.PatchDownloadBehaviourCodeContract PatchDownloadBehaviourCode {
            get {
                return this.patchDownloadBehaviourCodeField;
            }
            set {
                this.patchDownloadBehaviourCodeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.TimeSpan StartDownloadTime {
            get {
                return this.startDownloadTimeField;
            }
            set {
                this.startDownloadTimeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.TimeSpan StartInstallTime {
            get {
                return this.startInstallTimeField;
            }
            set {
                this.startInstallTimeField = value;
            }
        }
    }
}
namespace ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract {
    [System.Runtime.Serialization.DataContractAttribute(Name="UpgradeStatusContract", Namespace="http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/Upgr" +
        "adeStatusContract")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class UpgradeStatusContract : System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string databaseUpgradeErrorTextField;
        
        private System.DateTime installationDateTimeField;
        
        private bool isInstallationSuccessfulField;
        
        private bool isServerField;
        
        private System.Nullable<System.DateTime> lastErrorUtcDateTimeField;
        
        private int patchDetailsIdField;
        
        private string serverInstallerErrorTextField;
        
        private string terminalInstallerErrorTextField;
        
        private string terminalNameField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DatabaseUpgradeErrorText {
            get {
                return this.databaseUpgradeErrorTextField;
            }
            set {
                this.databaseUpgradeErrorTextField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime InstallationDateTime {
            get {
                return this.installationDateTimeField;
            }
            set {
                this.installationDateTimeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsInstallationSuccessful {
            get {
                return this.isInstallationSuccessfulField;
            }
            set {
                this.isInstallationSuccessfulField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsServer {
            get {
                return this.isServerField;
            }
            set {
                this.isServerField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> LastErrorUtcDateTime {
            get {
                return this.lastErrorUtcDateTimeField;
            }
            set {
                this.lastErrorUtcDateTimeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PatchDetailsId {
            get {
                return this.patchDetailsIdField;
            }
            set {
                this.patchDetailsIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServerInstallerErrorText {
            get {
                return this.serverInstallerErrorTextField;
            }
            set {
                this.serverInstallerErrorTextField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TerminalInstallerErrorText {
            get {
                return this.terminalInstallerErrorTextField;
            }
            set {
                this.terminalInstallerErrorTextField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TerminalName {
            get {
                return this.terminalNameField;
            }
            set {
                this.terminalNameField = value;
            }
        }
    }
}
namespace ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault {
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="OnlineUpgradeServiceFault", Namespace="http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/Onli" +
        "neUpgradeServiceFault")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    public class OnlineUpgradeServiceFault : System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string faultCodeField;
        
        private string faultMessageField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FaultCode {
            get {
                return this.faultCodeField;
            }
            set {
                this.faultCodeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FaultMessage {
            get {
                return this.faultMessageField;
            }
            set {
                this.faultMessageField = value;
            }
        }
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class OnlineUpgradeServiceClient : System.ServiceModel.ClientBase<IOnlineUpgradeService>, IOnlineUpgradeService {
    
    public OnlineUpgradeServiceClient() {
    }
    
    public OnlineUpgradeServiceClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public OnlineUpgradeServiceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public OnlineUpgradeServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public OnlineUpgradeServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.AvailablePatchDetailsContract.AvailablePatchDetailsContract CheckForUpdates(int applicationId, string runningVersion) {
        return base.Channel.CheckForUpdates(applicationId, runningVersion);
    }
    
    public ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchUpgradeConfigurationContract.PatchUpgradeConfigurationContract GetEnterpriseConfigurations() {
        return base.Channel.GetEnterpriseConfigurations();
    }
    
    public void ReportUpgradeStatus(ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract.UpgradeStatusContract upgradeStatusContract) {
        base.Channel.ReportUpgradeStatus(upgradeStatusContract);
    }
    
    public bool IsPatchWithdrawn(int patchDetailsId) {
        return base.Channel.IsPatchWithdrawn(patchDetailsId);
    }
}
