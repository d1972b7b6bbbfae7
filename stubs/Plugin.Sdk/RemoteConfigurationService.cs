/*
 * Stand-in of the plug-in SDK's configuration service: the configuration is the JSON file
 * ConfigFileName in the plug-in's data folder, else the plug-in's default; saving writes the
 * file and pushes the configuration to Changed.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Plugin.Sdk.Interfaces;

namespace Plugin.Sdk.Services
{
    public abstract class RemoteConfigurationService<T>
    {
        private readonly IPluginIntegrationService _integrationService;
        private readonly Subject<T> _changed = new Subject<T>();

        protected RemoteConfigurationService(IPluginIntegrationService integrationService) =>
            _integrationService = integrationService;

        protected abstract string ConfigFileName { get; }

        public IObservable<T> Changed => _changed;

        private string ConfigPath => Path.Combine(_integrationService.GetDataStorageDirectoryPath(), ConfigFileName);

        protected abstract T GetDefaultConfig();

        public T Get() =>
            File.Exists(ConfigPath) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(ConfigPath)) : GetDefaultConfig();

        public void Save(T config)
        {
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
            _changed.OnNext(config);
        }
    }
}
