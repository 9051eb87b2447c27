/*
 * Reads and writes typed settings by key, with read-with-default and try-read forms.
 */
namespace Ixdevia.Enterprise.OnlinePatch
{
	public interface IGlobalSettingsProvider
	{
		T Read<T>(string settingKey);

		T Read<T>(string settingKey, T defaultValue);

		bool TryRead<T>(string settingKey, out T result);

		void Write<T>(string settingKey, T value);
	}
}
