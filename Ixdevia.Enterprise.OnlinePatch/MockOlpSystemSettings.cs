/*
 * Implements IOlpSystemSettings with plain settable properties that hold whatever a caller assigns
 * and read or write no storage.
 */
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using System;

namespace Ixdevia.Enterprise.OnlinePatch
{
  public class MockOlpSystemSettings : IOlpSystemSettings
  {
    public DateTime ConfigurationFileUpdatedDateTime
    {
      get;
      set;
    }

    public string UpgradeMasterMachineName
    {
      get;
      set;
    }

    public string ServerHeartbeatTime
    {
      get;
      set;
    }

    public bool IsHosControlledSite
    {
      get;
      set;
    }

    public bool IsSecurityEnabled
    {
      get;
      set;
    }

    public string SerialNumber
    {
      get;
      set;
    }

    public string ChallengeCode
    {
      get;
      set;
    }

    public string GeneralIxdeviaDomain
    {
      get;
      set;
    }

    public bool AreCredentialsOk()
    {
      // Returns true without checking anything, whatever the properties hold.
      return true;
    }
  }
}
