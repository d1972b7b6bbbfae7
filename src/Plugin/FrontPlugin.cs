/*
 * Registers the plugin's services in an Autofac container and starts two of them in the
 * background. Configuration must fill the builder before Run, which resolves the singleton
 * marketing and sync services from the built container. Stop does nothing, and GetTags returns an
 * empty dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Autofac;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
#pragma warning disable 108,114

namespace Plugin {
    /// <see cref="IFrontPlugin"/>
    /// <inheritdoc />
    public class FrontPlugin : IFrontPlugin {
        /// <inheritdoc />
        public void Configuration(ContainerBuilder builder) {
            // Сервис кэширования и загрузки объектов
            builder.Register<CachingService>(c => new CachingService()).As<IAppCache>().SingleInstance();

            // Сервис синхронизация скидоных карт
            builder.RegisterType<SyncService>().As<ISyncService>().SingleInstance();

            // Сервис для работы со скидочными купонами
            builder.RegisterType<ClientCouponService>().As<IClientCouponService>();

            // Without SingleInstance, Autofac creates a new ViewService on every resolve, as it
            // does for the coupon service above.
            builder.RegisterType<ViewService>().As<IViewService>();

            builder.RegisterType<MarketingService>().As<IMarketingService>().SingleInstance();
            // Сервис для сохранения конфигурации

            builder.Register<StorageService>(
                    x => {
                         var pluginIntegrationService = x.Resolve<IPluginIntegrationService>();
                        // The factory runs only on the first resolve because the registration is
                        // SingleInstance, so the path is built once; a data directory X gives
                        // X/coupon.db.
                        var path = Path.Combine(pluginIntegrationService.GetDataStorageDirectoryPath(), "coupon.db");

                        return new StorageService(path);
                    })
                .As<IStorageService>()
                .SingleInstance();
        }

        /// <inheritdoc />
        public void Run(IContainer container, CompositeDisposable subscription) {
            // Resolving inside Task.Run keeps both the lookup and Start off the caller's thread.
            // Run returns without waiting, and the two Start calls may overlap or run in either
            // order.
            Task.Run(() => { container.Resolve<IMarketingService>().Start(); });

            Task.Run(() => { container.Resolve<ISyncService>().Start(); });
        }

        /// <inheritdoc />
        public void Stop(IContainer container) {
        }

        /// <inheritdoc />
        public Dictionary<string, string> GetTags(IComponentContext context) {
            return new Dictionary<string, string>();
        }
    }
}
