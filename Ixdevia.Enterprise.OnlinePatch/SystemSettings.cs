/*
 * Reads and writes site-wide settings through IGlobalSettingsProvider under fixed key names.
 * IDatabaseHelper is used only to test for one table, and IClock only for a fallback timestamp.
 * Getters re-read the provider on every call and return null or an empty string when a key is
 * missing; the three writable properties pass the value straight to Write. AreCredentialsOk probes
 * the database with one read and treats only a login-failure SQL error as bad credentials.
 */
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using System;
using System.Data.SqlClient;
using System.Globalization;

namespace Ixdevia.Enterprise.OnlinePatch
{
  public class SystemSettings
  {
    /// <summary>
    /// Compared after the value of setting "3" is upper-cased and trimmed.
    /// </summary>
    private const string SecurityEnabled = "ON";
    /// <summary>
    /// Exact text values of setting "17"; a missing value counts as Off.
    /// </summary>
    private const string AuditTrailOff = "Audit Trail Off";
    private const string AuditTrailOn = "Audit Trail On";
    /// <summary>
    /// Table name whose presence selects the DataAgent setting for site control.
    /// </summary>
    private const string CommunicationProcess = "CommunicationProcess";

    private readonly IGlobalSettingsProvider _globalSettingsProvider;
    private readonly IDatabaseHelper _databaseHelper;
    private readonly IClock _clock;
    /// <summary>
    /// These fields only keep the last value read or written; getters never serve from them.
    /// </summary>
    private string _upgradeMasterMachineName;
    private string _lastServerHeartbeat;
    private string _configurationFileUpdatedDateTime;

    public SystemSettings(IGlobalSettingsProvider globalSettingsProvider, IDatabaseHelper databaseHelper, IClock clock)
    {
      if (globalSettingsProvider == null)
      {
        throw new ArgumentNullException("globalSettingsProvider");
      }

      if (databaseHelper == null)
      {
        throw new ArgumentNullException("databaseHelper");
      }

      if (clock == null)
      {
        throw new ArgumentNullException("clock");
      }

      _globalSettingsProvider = globalSettingsProvider;
      _databaseHelper = databaseHelper;
      _clock = clock;
    }

    public bool AreCredentialsOk()
    {
      // A successful read and any SqlException other than 18456 both yield true. Exceptions of
      // other types propagate.
      try
      {
        // Attempt to communicate with the Database using the terminal user
        string dummyString;
        _globalSettingsProvider.TryRead("OnlinePatch.UpgradeMaster", out dummyString);
      }
      catch (SqlException ex)
      {
        // Error 18456 is thrown when the login/pass fails. See http://support.microsoft.com/kb/2002230/en-gb
        if (ex.Number == 18456)
        {
          return false;
        }
      }
      return true;
    }

    public string UpgradeMasterMachineName
    {
      get
      {
        // TryRead writes straight into the field. A found value is returned trimmed, and a missing
        // one as null.
        if (_globalSettingsProvider.TryRead("OnlinePatch.UpgradeMaster", out _upgradeMasterMachineName))
        {
          return _upgradeMasterMachineName.Trim();
        }
        return null;
      }
      set
      {
        _upgradeMasterMachineName = value;
        if (_globalSettingsProvider != null)
        {
          _globalSettingsProvider.Write("OnlinePatch.UpgradeMaster", _upgradeMasterMachineName);
        }
      }
    }

    public string ServerHeartbeatTime
    {
      get
      {
        // Returned as stored, untrimmed, or null when missing.
        if (_globalSettingsProvider.TryRead("OnlinePatch.LastServerHeartbeatTime", out _lastServerHeartbeat))
        {
          return _lastServerHeartbeat;
        }
        return null;
      }
      set
      {
        _lastServerHeartbeat = value;
        if (_globalSettingsProvider != null)
        {
          _globalSettingsProvider.Write("OnlinePatch.LastServerHeartbeatTime", _lastServerHeartbeat);
        }
      }
    }

    public string ConfigurationFileUpdatedDateTime
    {
      get
      {
        if (_globalSettingsProvider.TryRead("OnlinePatch.ConfigurationFileUpdatedDateTime", out _configurationFileUpdatedDateTime))
        {
          return _configurationFileUpdatedDateTime;
        }
        // Nothing is written back, so each call without a stored value returns the current local
        // time in invariant format (month/day/year, 24-hour time).
        return _clock.LocalNow.ToString(CultureInfo.InvariantCulture);
      }
      set
      {
        _configurationFileUpdatedDateTime = value;
        if (_globalSettingsProvider != null)
        {
          _globalSettingsProvider.Write("OnlinePatch.ConfigurationFileUpdatedDateTime", _configurationFileUpdatedDateTime);
        }
      }
    }

    /// <summary>
    /// If the CommunicationProcess table exists, DataAgent alone decides: it must read "TRUE" after
    /// upper-casing and trimming, so " true " counts and a missing key means false. Otherwise
    /// setting "17" must equal "Audit Trail On" exactly, with case and spacing included.
    /// </summary>
    public bool IsHosControlledSite
    {
      get
      {
        string option;

        if (_databaseHelper.DoesTableExist(CommunicationProcess))
        {
          // -- Using the new Communication process
          return _globalSettingsProvider.TryRead("CommunicationProcess.DataAgent", out option)
            && option.ToUpper().Trim().Equals(bool.TrueString.ToUpper());
        }

        // Reached only when the table is absent; the DataAgent path never falls back to this
        // setting.
        if (!_globalSettingsProvider.TryRead("17", out option))
        {
          option = AuditTrailOff;
        }
        return option.Equals(AuditTrailOn);
      }
    }

    public bool IsSecurityEnabled
    {
      get
      {
        string option;
        // The value is inspected only after TryRead succeeds. For example, " on " becomes "ON" and
        // enables security, while a missing key means disabled.
        return _globalSettingsProvider.TryRead("3", out option)
          && option.ToUpper().Trim().Equals(SecurityEnabled);
      }
    }

    public string SerialNumber
    {
      get
      {
        string value;
        // This getter and the five below return string.Empty rather than null for a missing key.
        if (!_globalSettingsProvider.TryRead("LicenseServer.SerialNumber", out value))
        {
          return string.Empty;
        }
        return value;
      }
    }

    public string ChallengeCode
    {
      get
      {
        string value;
        if (!_globalSettingsProvider.TryRead("LicenseServer.ChallengeCode", out value))
        {
          return string.Empty;
        }
        return value;
      }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
    public string CommunicationServerHeartbeatTimeStamp
    {
      get
      {
        string value;
        // Returned as raw text; nothing here parses it into a time.
        if (!_globalSettingsProvider.TryRead("CommunicationServer.HeartbeatTimeStamp", out value))
        {
          return string.Empty;
        }
        return value;
      }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
    public string CommunicationServerHeartbeatTimeSeconds
    {
      get
      {
        string value;
        // Returned as text and not converted to a number here.
        if (!_globalSettingsProvider.TryRead("CommunicationServer.HeartbeatTimeSeconds", out value))
        {
          return string.Empty;
        }
        return value;
      }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
    public string CommunicationServerHostAddress
    {
      get
      {
        string value;
        // Returned as stored, without any check that it forms a valid address.
        if (!_globalSettingsProvider.TryRead("CommunicationServer.HostAddress", out value))
        {
          return string.Empty;
        }
        return value;
      }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
    public string GeneralIxdeviaDomain
    {
      get
      {
        string value;
        // Empty when the key is absent, like the other getters.
        if (!_globalSettingsProvider.TryRead("General.IxdeviaDomain", out value))
        {
          return string.Empty;
        }
        return value;
      }
    }
  }
}
