/*
 * Returns employees in sorted order and checks a pin and alias for upgrade rights.
 */
using System.Collections.Generic;

namespace Ixdevia.Enterprise.OnlinePatch
{
	public interface IEmployeePinStorage
	{
		List<string> GetSortedEmployees();

		bool HasUpgradeRights(string pin, string alias);
	}
}
