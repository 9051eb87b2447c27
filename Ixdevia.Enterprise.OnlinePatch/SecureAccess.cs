/*
 * Produces a username and password for a terminal account, reading them from the registry
 * abstraction when present and otherwise generating and storing a new pair. Passwords are stored
 * encrypted through CredentialCrypto with a key string. Generation repeats until the encrypted
 * form contains none of the characters CanSaveToRegistry rejects. Usernames combine a fixed
 * prefix, the sanitized machine name and a clock-seeded number, while passwords mix fixed
 * fragments with values from a cryptographic generator. The link demand limits direct callers to
 * assemblies signed with the listed public key.
 */
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixdevia.Enterprise.OnlinePatch
{
  [StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, PublicKey =
      "00240000048000009400000006020000002400005253413100040000010001005FEA509BF5A757E243AD81A3A6FB84BC142493375E58CE4700D3A1B2D06DC2400A43D921152E3EC87FC21905837BB2DD06145D42C2F3F63609A45229B8D0BA317CC1C8F46F6345E9DB1C4FB0C247911E7969657C9C6F6CAE31C0915162B8CDCF587D129DC3E6C9B842CB87ABB884CE49966D92639886FDCFB63C7532DDBEE4D9")]
  public class SecureAccess
  {
    public const string SecureAccessKey = @"<secure-access-key>";

    /// <summary>
    /// Exclusive bound 32767, so random values run from 0 to 32766 and each hex fragment is at most
    /// four digits (7ffe).
    /// </summary>
    private const int RandomMax = short.MaxValue;

    /// <summary>
    /// Character pools picked from by a random value modulo the pool length.
    /// </summary>
    private const string _lower = "qwertyuiopasdfghjklzxcvbnm";
    private const string _nonAlpha = "~#$%^&`.<>:-=_+";
    private const string _upper = "QWERTYUIOPASDFGHJKLZXCVBNM";

    /// <summary>
    /// All three are required; the constructor throws ArgumentNullException for any null.
    /// </summary>
    private readonly IOlpRegistry _registry;
    private readonly IOlpEnvironment _environment;
    private readonly IClock _clock;

    public SecureAccess(IOlpRegistry registry, IOlpEnvironment environment, IClock clock)
    {
      if (registry == null)
      {
        throw new ArgumentNullException("registry");
      }

      if (environment == null)
      {
        throw new ArgumentNullException("environment");
      }

      if (clock == null)
      {
        throw new ArgumentNullException("clock");
      }

      _registry = registry;
      _environment = environment;
      _clock = clock;
    }

    /// <summary>
    /// Stored credentials are used when both registry reads and decryption succeed. Only a
    /// SettingNotFoundException leads to new ones; other failures propagate.
    /// </summary>
    public void GetTerminalCredentials(string key, out string username, out string password)
    {
      if (key == null)
      {
        throw new ArgumentNullException("key");
      }

      // See if we already have stored credentials
      if (!_GetStoredCredentials(key, out username, out password))
      {
        // generate new credentials and store
        _GenerateCredentials(SecureAccessKey, out username, out password);
      }
    }

    /// <summary>
    /// Returns false with both out values null when a registry value is missing. Any other
    /// exception, including one from decryption, is not caught here.
    /// </summary>
    private bool _GetStoredCredentials(string key, out string username, out string password)
    {
      // NT user name might not be OLO name. We rely on settings to be 
      // not too long (NT user name is 20 chars max, SQL is 128.)
      try
      {
        username = _registry.TerminalUsername;

        // decrypt the password
        string pswEnc = _registry.TerminalPassword;
        password = _DecryptString(key, pswEnc);
        return true;
      }
      catch (SettingNotFoundException)
      {
        username = null;
        password = null;
        return false;
      }
    }

    private void _GenerateCredentials(string key, out string username,
            out string password)
    {
      // Both values are generated before anything is written, and the password is stored only in
      // encrypted form.
      username = _GenerateUsername(_environment, _clock);
      password = GenerateCleanPassword(key);

      // store the credentials we generated to the registry
      _registry.TerminalUsername = username;
      _registry.TerminalPassword = _EncryptString(key, password);
    }

    /// <summary>
    /// Each pass draws a fresh password and encrypts it, until the ciphertext passes
    /// CanSaveToRegistry; there is no attempt limit.
    /// </summary>
    private string GenerateCleanPassword(string key)
    {
      string password, encrypted;
      do
      {
        // generate password that is goooood
        //
        // password might not actually be cool enough to satisfy NT
        // policies. In some cases, we could be encrypting a non-cool password.
        password = _GeneratePassword();
        encrypted = _EncryptString(key, password);
      } while (!CanSaveToRegistry(encrypted));
      return password;
    }

    /// <summary>
    /// Rejects any value containing a single or double quote, a forward or back slash, or a pipe;
    /// an empty string passes.
    /// </summary>
    private static bool CanSaveToRegistry(string value)
    {
      for (int i = 0; i < value.Length; ++i)
      {
        if (value[i] == '\'' || value[i] == '"')
          return false;

        if (value[i] == '/')
          return false;

        if (value[i] == '\\')
          return false;

        if (value[i] == '\"')
          return false;

        if (value[i] == '|')
          return false;
      }
      return true;
    }

    private static string _EncryptString(string key, string plaintext)
    {
      String ciphertext;
      CredentialCrypto.EncryptString(plaintext, out ciphertext, key);
      return ciphertext;
    }

    private static string _DecryptString(string key, string ciphertext)
    {
      string plaintext;
      CredentialCrypto.DecryptString(ciphertext, out plaintext, key);
      return plaintext;
    }

    /// <summary>
    /// Example: machine "HQ-01 PC" becomes "HQQ01QPC", giving something like "scHQQ01QPC1234". The
    /// number runs from 0 to 32766, and the seed is the clock's tick count truncated to int.
    /// </summary>
    private static string _GenerateUsername(IOlpEnvironment environment, IClock clock)
    {
      StringBuilder username = new StringBuilder();

      // Must start with letter
      username.Append("sc");

      Random rand = new Random((int)clock.LocalNow.Ticks);
      string machineName = environment.LocalMachineName;
      machineName = Regex.Replace(machineName, "[ !\\-#%'()$.;\\[\\]?+@|~]", "Q");
      username.Append(machineName);
      username.Append(rand.Next(RandomMax));
      return username.ToString();
    }

    /// <summary>
    /// Layout is "Sh0", hex, lowercase letter, symbol, uppercase letter, hex, symbol, hex, then
    /// "t$". The fixed parts alone already cover upper, lower, digit and symbol. Length ranges from
    /// 11 to 20 characters, because each of the three hex parts has 1 to 4 digits.
    /// </summary>
    private static string _GeneratePassword()
    {
      using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
      {
        // Password policy requires: 6 chars (8.1 targ requires 7),
        // chars from three of: upper, lower, nonalpha, (non-unicode, we can't speel.)
        StringBuilder password = new StringBuilder();
        password.Append("Sh0");
        password.Append(NextRandom(rand, RandomMax).ToString("x"));
        password.Append(_lower[NextRandom(rand, RandomMax) % (_lower.Length)]);
        password.Append(_nonAlpha[NextRandom(rand, RandomMax) % (_nonAlpha.Length)]);
        password.Append(_upper[NextRandom(rand, RandomMax) % (_upper.Length)]);
        password.Append(NextRandom(rand, RandomMax).ToString("x"));
        password.Append(_nonAlpha[NextRandom(rand, RandomMax) % (_nonAlpha.Length)]);
        password.Append(NextRandom(rand, RandomMax).ToString("x"));
        password.Append("t$");

        return password.ToString();
      }
    }

    /// <summary>
    /// Four random bytes are read as a uint and reduced modulo maxValue, giving 0 to maxValue-1.
    /// </summary>
    private static int NextRandom(RandomNumberGenerator rand, int maxValue)
    {
      byte[] bytes = new byte[4];
      rand.GetBytes(bytes);
      return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxValue);
    }
  }
}
