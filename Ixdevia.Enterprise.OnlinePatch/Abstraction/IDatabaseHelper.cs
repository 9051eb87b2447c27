/*
 * Database access that combines employee pin storage and terminal storage. It adds connection
 * killing, a table-existence check and terminal account creation, plus typed setting reads and
 * writes in the same shape as IGlobalSettingsProvider.
 */
namespace Ixdevia.Enterprise.OnlinePatch.Abstraction
{
    public interface IDatabaseHelper : IEmployeePinStorage, ITerminalStorage
    {
        string DatabaseFilePath { get; }

        void KillDbConnections();
        bool DoesTableExist(string tableName);
        /// <summary>
        /// Returns void here, while the service contract's CreateTerminalAccount returns bool.
        /// </summary>
        void CreateTerminalAccount(string username, string decryptedPassword);

        T Read<T>(string settingKey);
        T Read<T>(string settingKey, T defaultValue);
        bool TryRead<T>(string settingKey, out T result);
        bool TryReadCommunicationProcessIsActive<T>(string columnKeyValue, out T result);
        void Write<T>(string settingKey, T value);
    }
}
