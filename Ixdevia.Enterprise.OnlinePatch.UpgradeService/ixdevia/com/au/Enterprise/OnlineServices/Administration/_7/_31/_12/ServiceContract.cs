[System.ServiceModel.ServiceContract(ConfigurationName = "IOnlineUpgradeService")]
[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "3.0.0.0")]
public interface IOnlineUpgradeService
{
    [System.ServiceModel.OperationContract(Action = "http://tempuri.org/IOnlineUpgradeService/CheckForUpdates", ReplyAction = "http://tempuri.org/IOnlineUpgradeService/CheckForUpdatesResponse")]
    [System.ServiceModel.FaultContract(typeof(ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault.OnlineUpgradeServiceFault), Action = "http://tempuri.org/IOnlineUpgradeService/CheckForUpdatesOnlineUpgradeServiceFaultFault", Name = "OnlineUpgradeServiceFault", Namespace = "http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/OnlineUpgradeServiceFault")]
    ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.AvailablePatchDetailsContract.AvailablePatchDetailsContract CheckForUpdates(int applicationId, string runningVersion);

    [System.ServiceModel.FaultContract(typeof(ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault.OnlineUpgradeServiceFault), Action = "http://tempuri.org/IOnlineUpgradeService/GetEnterpriseConfigurationsOnlineUpgradeServiceFaultFault", Name = "OnlineUpgradeServiceFault", Namespace = "http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/OnlineUpgradeServiceFault")]
    [System.ServiceModel.OperationContract(Action = "http://tempuri.org/IOnlineUpgradeService/GetEnterpriseConfigurations", ReplyAction = "http://tempuri.org/IOnlineUpgradeService/GetEnterpriseConfigurationsResponse")]
    ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchUpgradeConfigurationContract.PatchUpgradeConfigurationContract GetEnterpriseConfigurations();

    [System.ServiceModel.OperationContract(Action = "http://tempuri.org/IOnlineUpgradeService/ReportUpgradeStatus", ReplyAction = "http://tempuri.org/IOnlineUpgradeService/ReportUpgradeStatusResponse")]
    [System.ServiceModel.FaultContract(typeof(ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault.OnlineUpgradeServiceFault), Action = "http://tempuri.org/IOnlineUpgradeService/ReportUpgradeStatusOnlineUpgradeServiceFaultFault", Name = "OnlineUpgradeServiceFault", Namespace = "http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/OnlineUpgradeServiceFault")]
    void ReportUpgradeStatus(ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.UpgradeStatusContract.UpgradeStatusContract upgradeStatusContract);

    [System.ServiceModel.OperationContract(Action = "http://tempuri.org/IOnlineUpgradeService/IsPatchWithdrawn", ReplyAction = "http://tempuri.org/IOnlineUpgradeService/IsPatchWithdrawnResponse")]
    [System.ServiceModel.FaultContract(typeof(ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.OnlineUpgradeServiceFault.OnlineUpgradeServiceFault), Action = "http://tempuri.org/IOnlineUpgradeService/IsPatchWithdrawnOnlineUpgradeServiceFaultFault", Name = "OnlineUpgradeServiceFault", Namespace = "http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/OnlineUpgradeServiceFault")]
    bool IsPatchWithdrawn(int patchDetailsId);
}

namespace ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchDownloadBehaviourCodeContract
{
    [System.Runtime.Serialization.DataContract(Name = "PatchDownloadBehaviourCodeContract", Namespace = "http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/PatchDownloadBehaviourCodeContract")]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public enum PatchDownloadBehaviourCodeContract
    {
        [System.Runtime.Serialization.EnumMember]
        ChooseToInstall = 1,
        [System.Runtime.Serialization.EnumMember]
        AutomaticallyInstall = 2,
        [System.Runtime.Serialization.EnumMember]
        NeverCheck = 3,
    }
}

namespace ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchStatusCodeContract
{
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContract(Name = "PatchStatusCodeContract", Namespace = "http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/PatchStatusCodeContract")]
    public enum PatchStatusCodeContract
    {
        [System.Runtime.Serialization.EnumMember]
        Pending = 1,
        [System.Runtime.Serialization.EnumMember]
        Normal = 2,
        [System.Runtime.Serialization.EnumMember]
        High = 3,
        [System.Runtime.Serialization.EnumMember]
        Mandatory = 4,
        [System.Runtime.Serialization.EnumMember]
        Withdrawn = 5,
    }
}

namespace ixdevia.com.au.Enterprise.OnlineServices.Administration._7._31._12.PatchTypeCodeContract
{
    [System.Runtime.Serialization.DataContract(Name = "PatchTypeCodeContract", Namespace = "http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/PatchTypeCodeContract")]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public enum PatchTypeCodeContract
    {
        [System.Runtime.Serialization.EnumMember]
        None = 0,
        [System.Runtime.Serialization.EnumMember]
        Full = 1,
        [System.Runtime.Serialization.EnumMember]
        Incremental = 2,
    }
}
