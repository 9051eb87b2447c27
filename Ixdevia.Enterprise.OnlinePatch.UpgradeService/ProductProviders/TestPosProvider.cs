/*
 * Describes the point-of-entry product when the registry is in test mode. It reports one target
 * program, takes installed status and version from registry test-mode values, gives no challenge
 * code, and requires the database lock. The serial number comes from the registry's test value,
 * falling back to system settings. Auto download and auto install are both off.
 */
using System;
using System.Collections.Generic;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService.ProductProviders
{
    public class TestPosProvider : IProductProvider
    {
        /// <summary>
        /// A single static list, so every instance returns the same list object.
        /// </summary>
        private static readonly IList<TargetProgram> ExeList = new[]
        {
            new TargetProgram("ixdevia", true)
        };

        private readonly IOlpSystemSettings _olpSystemSettings;
        private readonly IOlpRegistry _registry;

        /// <summary>
        /// Only the registry is checked for null. The system settings are read only when the
        /// registry's test serial number is null or empty.
        /// </summary>
        public TestPosProvider(IOlpSystemSettings olpSystemSettings, IOlpRegistry registry)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            _olpSystemSettings = olpSystemSettings;
            _registry = registry;
        }

        public IList<TargetProgram> ProductRelatedExes
        {
            get { return ExeList; }
        }

        public SupportedProduct ProductType
        {
            get { return SupportedProduct.POS; }
        }

        public bool HasProduct
        {
            // ProductManager creates this provider only when test mode is on, so this reads true
            // at that point.
            get { return _registry.IsTestMode; }
        }

        public bool IsDatabaseLockRequired
        {
            get { return true; }
        }

        public string ChallengeCode
        {
            get { return null; }
        }

        public string SerialNumber
        {
            get
            {
                // A null or empty registry value falls back to system settings, whose value is
                // returned as is and may itself be empty.
                string serialNumber = _registry.TestModeSerialNumber;
                if (string.IsNullOrEmpty(serialNumber))
                {
                    // Newer versions of POS write this when skipping the serial number screen
                    serialNumber = _olpSystemSettings.SerialNumber;
                }

                return serialNumber;
            }
        }

        public Version InstalledVersion
        {
            get { return _registry.TestModePosVersion; }
        }

        public bool AlwaysAutoDownload
        {
            get { return false; }
        }

        public bool AlwaysAutoInstall
        {
            get { return false; }
        }
    }
}
