/*
 * Builds one product provider per SupportedProduct value when constructed, choosing the test or
 * the real POS provider by the registry's test mode and leaving out SENTINEL. It then records as
 * InstalledProducts the product types of those providers that report HasProduct. That list is
 * computed once and is not refreshed later. Callers should check HasProvider before GetProvider,
 * since GetProvider indexes the dictionary directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdevia.Enterprise.OnlinePatch.Abstraction;
using Ixdevia.Enterprise.OnlinePatch.UpgradeService.ProductProviders;
using Ixdevia.Enterprise.OnlinePatch.Application;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
    public class ProductManager
    {
        private readonly Dictionary<SupportedProduct, IProductProvider> _productProviders = new Dictionary<SupportedProduct, IProductProvider>();

        public ProductManager(IOlpSystemSettings olpSystemSettings, IOlpRegistry registry, IFileSystem disk)
        {
            if (olpSystemSettings == null)
            {
                throw new ArgumentNullException("OlpSystemSettings");
            }

            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }

            if (disk == null)
            {
                throw new ArgumentNullException("disk");
            }
            // Every enum value other than SENTINEL needs a case here. Any other value
            // would store a null provider, and the InstalledProducts query reads HasProduct from
            // every stored provider.
            foreach (SupportedProduct product in Enum.GetValues(typeof(SupportedProduct)))
            {
                IProductProvider productProvider = null;

                switch (product)
                {
                    case SupportedProduct.POS:
                        productProvider = !registry.IsTestMode ?
                            (IProductProvider)new PosProvider(olpSystemSettings, registry) :
                            new TestPosProvider(olpSystemSettings, registry);
                        break;
                    case SupportedProduct.UpgradeService:
                        productProvider = new UpgradeServiceProvider(olpSystemSettings, registry);
                        break;
                    case SupportedProduct.OnlineBackup:
                        productProvider = new OnlineBackupProvider(olpSystemSettings, registry, disk);
                        break;
                    case SupportedProduct.SENTINEL:
                        // continue bypasses the insert below, so HasProvider returns false for
                        // this product.
                        continue;
                }

                _productProviders[product] = productProvider;
            }

            // Uses each provider's own ProductType rather than the dictionary key. The test
            // provider reports POS, so it appears under that type.
            InstalledProducts = _productProviders.Values.Where(productProvider => productProvider.HasProduct).Select(productProvider => productProvider.ProductType).ToArray();
        }

        public SupportedProduct[] InstalledProducts { get; private set; }

        public bool HasProvider(SupportedProduct product)
        {
            return _productProviders.ContainsKey(product);
        }

        public IProductProvider GetProvider(SupportedProduct product)
        {
            // Throws KeyNotFoundException for a product that has no provider, such as
            // SENTINEL.
            return _productProviders[product];
        }
    }
}
