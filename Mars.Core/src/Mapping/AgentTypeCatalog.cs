/*
 * Holds shared Type handles that the mappings test declared types against with IsAssignableFrom,
 * so each check reuses one cached typeof value.
 */
using System;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Layers;

namespace Mars.Core.Data.Mapping
{
    internal static class AgentTypeCatalog
    {
        public static readonly Type GuidType = typeof(Guid);
        public static readonly Type LayerType = typeof(ILayer);
        public static readonly Type EnvironmentType = typeof(IEnvironment);
        public static readonly Type RegisterAgent = typeof(RegisterAgent);
        public static readonly Type UnregisterAgent = typeof(UnregisterAgent);
        public static readonly Type ByteIdArrayType = typeof(byte[]);
    }
}
