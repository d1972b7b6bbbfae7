/*
 * Stand-in of the plug-in SDK's entry point. When the host creates the plug-in's entry point it
 * builds the logger, registers the host's services and the plug-in assembly's classes in an
 * Autofac container, creates the [Precreation] classes (registering each cheque task processor
 * with the host) and the resource service, and runs the plug-in; disposing it stops them all.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Resto.Front.Api.Devices;
using Serilog;

namespace Plugin.Sdk
{
    public abstract class EntryPointWpfV8<TPlugin, TConstants> : IDisposable
        where TPlugin : class, IFrontPlugin, new()
        where TConstants : class, IGeneralConstantsService, new()
    {
        private readonly TPlugin _plugin = new TPlugin();
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public IContainer Container { get; }

        protected EntryPointWpfV8()
        {
            var logger = GetLoggerConfiguration().WriteTo.Sink(new HostLogSink()).CreateLogger();
            var constants = new TConstants();
            var operations = PluginContext.Operations;
            var terminal = operations.GetHostTerminal();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(logger).As<ILogger>();
            builder.RegisterInstance(operations).As<IOperationService>();
            builder.RegisterInstance(operations.AuthenticateByPin(constants.IikoUserPin));
            builder.RegisterInstance(constants).As<IGeneralConstantsService>();
            builder.RegisterInstance(new GeneralTerminalInfo
                                     {
                                         TerminalId = terminal.Id,
                                         TerminalsGroupId = terminal.TerminalsGroupId,
                                         RestaurantDepartmentId = terminal.DepartmentId
                                     });
            builder.RegisterType<PluginIntegrationService>().As<IPluginIntegrationService>().SingleInstance();
            builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance();
            builder.RegisterType<AssortmentService>().As<IAssortmentService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();

            PreBuild(builder, GetType().Assembly);
            _plugin.Configuration(builder);
            Container = builder.Build();
            _plugin.Run(Container, _subscriptions);
        }

        protected virtual LoggerConfiguration GetLoggerConfiguration() => new LoggerConfiguration();

        /// <summary>Registers the plug-in assembly's view models, configuration service, [Precreation] classes and resource service.</summary>
        public virtual ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            // Where WPF is missing (Mono) the views don't load; the other classes still register.
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(x => x != null).ToArray();
            }

            // Windows own their view models: the container does not dispose them.
            builder.RegisterTypes(types).Where(t => t.Name.EndsWith("ViewModel")).AsSelf().ExternallyOwned();
            builder.RegisterTypes(types)
                   .Where(t => t.BaseType is { IsGenericType: true } &&
                               t.BaseType.GetGenericTypeDefinition() == typeof(RemoteConfigurationService<>))
                   .As(t => t.BaseType)
                   .SingleInstance();
            builder.RegisterTypes(types)
                   .Where(t => t.IsDefined(typeof(PrecreationAttribute), false))
                   .AsSelf()
                   .SingleInstance()
                   .AutoActivate()
                   .OnActivated(e =>
                                {
                                    if (e.Instance is IChequeTaskProcessor processor)
                                        PluginContext.Operations.RegisterChequeTaskProcessor(processor).DisposeWith(_subscriptions);
                                });
            builder.RegisterTypes(types).AssignableTo<ResourceService>().As<ResourceService>().SingleInstance().AutoActivate();
            return builder;
        }

        public void Dispose()
        {
            _plugin.Stop(Container);
            _subscriptions.Dispose();
            Container.Dispose();
        }
    }
}
