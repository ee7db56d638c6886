/*
 * Hands out proxy loggers compiled by ProxyGenerator. For entities it builds, on first read, a
 * dictionary from each agent or entity type description to a TypeLogger, which creates per-agent
 * proxies through CreateProxy. Layer loggers are built once, on the first read after the model
 * resolver holds a layer, and are kept from then on. CreateProxy instantiates the compiled type,
 * numbers it from a shared counter and fills it before calling Initialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mars.Core.Data.Compiler;
using Mars.Core.Executor;
using Mars.Core.Model;
using Mars.Interfaces;
using Mars.Interfaces.Agents;
using Mars.Interfaces.Layers;
using Mars.Interfaces.Model;

namespace Mars.Core.Data
{
    /// <summary>
    /// Gives generated output loggers: one type logger per described agent or entity type, and one
    /// logger per resolved layer.
    /// </summary>
    public class SerializerManager : ISerializerManager
    {
        private readonly IConfigLoader _configLoader;
        private readonly ISimulationContext _simulationContext;
        private readonly IRuntimeModel _runtimeModel;
        private readonly IModelResolver _modelResolver;
        private readonly ProxyGenerator _generator;
        private IDictionary<TypeElement, IGeneratedTypeLogger> _entityLoggers;
        private List<IGeneratedLayerLogger> _layerLoggers;
        private int _proxyKey;

        public SerializerManager(IConfigLoader configLoader, ISimulationContext simulationContext,
            IRuntimeModel runtimeModel, IModelResolver modelResolver)
        {
            _configLoader = configLoader ?? throw new ArgumentNullException(nameof(configLoader));
            _simulationContext = simulationContext;
            _runtimeModel = runtimeModel;
            _modelResolver = modelResolver;
            _generator = new ProxyGenerator(configLoader);
        }

        /// <summary>
        /// Built on first read from the types of the model description.
        /// </summary>
        public IDictionary<TypeElement, IGeneratedTypeLogger> EntityLoggers =>
            _entityLoggers ??= _configLoader.ModelDescription.Types
                .Where(type => type is AgentType || type is EntityType)
                .ToDictionary(type => type, type => (IGeneratedTypeLogger)new TypeLogger(type, _runtimeModel,
                    entity => CreateProxy<IGeneratedEntityLogger, IEntity>(type, entity, entity.ID)));

        /// <summary>
        /// Built on the first read after the layers are resolved.
        /// </summary>
        public IEnumerable<IGeneratedLayerLogger> LayerLoggers
        {
            get
            {
                // While no layer is resolved, an empty sequence is returned without caching, so a
                // later read can still build the list. Once built, the list is never rebuilt.
                if (_layerLoggers != null || _modelResolver.Layers.Count == 0)
                    return _layerLoggers ?? Enumerable.Empty<IGeneratedLayerLogger>();

                var layerTypes = _configLoader.ModelDescription.LayerTypes;
                // Distinct leaves one logger per layer instance. A layer whose exact runtime type
                // matches no LayerType gets no logger.
                return _layerLoggers = _modelResolver.Layers.Values.Distinct()
                    .Select(layer => (layer, type: layerTypes.FirstOrDefault(type => type.MetaType == layer.GetType())))
                    .Where(pair => pair.type != null)
                    .Select(pair => CreateProxy<IGeneratedLayerLogger, ILayer>(pair.type, pair.layer, Guid.NewGuid()))
                    .ToList();
            }
        }

        private TLogger CreateProxy<TLogger, TModel>(TypeElement type, TModel entity, Guid id)
            where TLogger : class, IGeneratedLogger<TModel>
        {
            var proxy = (TLogger)Activator.CreateInstance(_generator.GetProxyType(type));
            // Interlocked keeps keys unique when proxies are created from several threads. The
            // first key is 1.
            proxy.ProxyKey = Interlocked.Increment(ref _proxyKey);
            proxy.Entity = entity;
            proxy.Id = id;
            proxy.Type = type;
            proxy.Context = _simulationContext;
            proxy.ConfigLoader = _configLoader;
            // Without a mapping the frequency is 1, meaning output on every tick.
            proxy.OutputFrequency = type.TypeMapping?.OutputFrequency ?? 1;
            proxy.OutputTicks = type.TypeMapping?.OutputTicks;
            // Called last, so Initialize sees every value assigned above.
            proxy.Initialize();
            return proxy;
        }
    }
}
