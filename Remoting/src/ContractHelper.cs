/*
 * Builds, once per ConstructType, a registry of contract interfaces found by reflection and one
 * Serializer per contract version. Init creates the helper, and the constructor scans the exported
 * types of the given assemblies. It maps each contract to the class implementing it for this
 * construct type, groups contracts by version, carries older contracts forward into newer
 * versions, then builds each version's Serializer. GetSerializer is the lookup afterwards, and
 * ForceAddType patches the shared name registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Remoting
{
    public class VersionInfo
    {
        public int Version;
        public Serializer Serializer;
        public List<Type> Types = new List<Type>();
    }
    /// <summary>
    /// Highest version seen so far for one contract name while RegisterTypes runs.
    /// </summary>
    internal class InterfaceVersion
    {
        public Type Type;
        public int Version;

        public InterfaceVersion(Type type, int version)
        {
            Type = type;
            Version = version;
        }
    }

    public class ContractHelper
    {
        /// <summary>
        /// Keyed Version_Name. The same dictionary instance is passed to every Serializer built
        /// here.
        /// </summary>
        private Dictionary<string, Type> _registeredTypes;
        private Dictionary<int, VersionInfo> _versions;
        /// <summary>
        /// Maps a contract type to the ConstructClass type that implements it.
        /// </summary>
        private Dictionary<Type, Type> _subTypes;

        private Assembly[] _scanAssemblies;

        private Type[] TryGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch
            {
                return new Type[] { };
            }
        }

        public static Dictionary<ConstructType, ContractHelper> Helpers = new Dictionary<ConstructType, ContractHelper>();

        public static void Init(ConstructType constructType, params Assembly[] scanAssemblies)
        {
            // A repeat Init for the same construct type is ignored, even if different assemblies
            // are passed.
            if (!Helpers.ContainsKey(constructType))
            {
                var helper = new ContractHelper(constructType, scanAssemblies);
                Helpers.Add(constructType, helper);
            }
        }

        private ContractHelper(ConstructType constructType, Assembly[] scanAssemblies)
        {
            _scanAssemblies = scanAssemblies;
            RegisterTypes(constructType);
        }

        private void RegisterTypes(ConstructType constructType)
        {
            _subTypes = new Dictionary<Type, Type>();
            _versions = new Dictionary<int, VersionInfo>();
            _registeredTypes = new Dictionary<string, Type>();
            var interfaceNamesHighestVersion = new Dictionary<string, InterfaceVersion>();

            List<Assembly> scannedAssemblies = new List<Assembly>();
            List<Type> allTypes = new List<Type>();
            foreach (var assembly in _scanAssemblies)
            {
                try
                {
                    // Assemblies with this name are skipped. Any assembly whose name or exported
                    // types cannot be read is left out by the empty catch.
                    if (assembly.GetName().Name == "Microsoft.GeneratedCode")
                        continue;
                    scannedAssemblies.Add(assembly);
                    allTypes.AddRange(assembly.GetExportedTypes());
                }
                catch
                {
                }
            }

            // Passing false for inherit means the attribute must be declared on the type itself,
            // not only on a base type.
            var contracts = allTypes.Where(t => t.GetTypeInfo().IsDefined(typeof(Contract), false)).ToList();
            var constructClasses = allTypes.Where(t => t.GetTypeInfo().IsDefined(typeof(ConstructClass), false)).ToList();
            var surrogateClasses = allTypes.Where(t => t.GetTypeInfo().IsDefined(typeof(HasSurrogateType), false)).ToList();

            foreach (var constructClass in constructClasses)
            {
                var attrConstructClass = constructClass.GetTypeInfo().GetCustomAttribute<ConstructClass>();
                if (attrConstructClass.ConstructType == constructType || attrConstructClass.ConstructType == ConstructType.All)
                {
                    foreach (var contract in contracts)
                    {
                        if (contract.IsAssignableFrom(constructClass))
                        {
                            // Dictionary.Add throws if two matching classes implement the same
                            // contract, so each contract may have only one implementing class per
                            // construct type.
                            _subTypes.Add(contract, constructClass);
                        }
                    }
                }
            }

            foreach (var contract in contracts)
            {
                var attrContractType = contract.GetTypeInfo().GetCustomAttribute<Contract>();
                if (attrContractType != null)
                {
                    var key = attrContractType.Version + "_" + contract.Name;
                    // When two contracts share both version and name, the first one scanned keeps
                    // the key.
                    if (!_registeredTypes.ContainsKey(key))
                    {
                        _registeredTypes.Add(key, contract);
                    }

                    VersionInfo versionInfo = null;
                    if (!_versions.TryGetValue(attrContractType.Version, out versionInfo))
                    {
                        versionInfo = new VersionInfo();
                        versionInfo.Version = attrContractType.Version;
                        _versions.Add(attrContractType.Version, versionInfo);
                    }
                    versionInfo.Types.Add(contract);

                    // Tracks the newest version for each interface name. For example, IFoo at
                    // versions 1 and 3 ends up recorded as 3.
                    if (interfaceNamesHighestVersion.ContainsKey(contract.Name))
                    {
                        if (interfaceNamesHighestVersion[contract.Name].Version < attrContractType.Version)
                        {
                            interfaceNamesHighestVersion[contract.Name] = new InterfaceVersion(contract, attrContractType.Version);
                        }
                    }
                    else
                    {
                        interfaceNamesHighestVersion.Add(contract.Name, new InterfaceVersion(contract, attrContractType.Version));
                    }
                }
            }

            foreach(var kvp in _versions)
            {
                var versionInfo = kvp.Value;
                foreach (var ifaceKVP in interfaceNamesHighestVersion)
                {
                    var ifaceVersion = ifaceKVP.Value;
                    // Carries forward contracts whose newest version is below this one. If IFoo
                    // exists only at version 1 and version 2 exists, version 2 gains IFoo v1 and
                    // the key "2_IFoo". Only the newest version of a name is carried, so with IFoo
                    // at 1 and 3, version 2 gets no IFoo at all.
                    if (ifaceVersion.Version < versionInfo.Version)
                    {
                        versionInfo.Types.Add(ifaceVersion.Type);
                        _registeredTypes[versionInfo.Version + "_" + ifaceKVP.Key] = ifaceVersion.Type;
                    }
                }
                // Each Serializer is built right after its own version's carry-forward, but later
                // passes of this loop keep adding keys to the shared registry.
                versionInfo.Serializer = new Serializer(versionInfo, _subTypes, _registeredTypes, surrogateClasses);
            }
        }

        public Serializer GetSerializer(int version)
        {
            VersionInfo versionInfo = null;
            if (!_versions.TryGetValue(version, out versionInfo))
            {
                // With no contracts registered at all, any version gets a fresh Serializer with no
                // subtypes or surrogates. It is built on each call and is not stored.
                if (_versions.Count == 0)
                {
                    versionInfo = new VersionInfo();
                    versionInfo.Version = version;
                    versionInfo.Serializer = new Serializer(versionInfo, null, _registeredTypes, null);
                }
                else
                    throw new Exception("Serializer not found for API Version: " + version);
            }
            return versionInfo.Serializer;
        }

        /// <summary>
        /// Registers or overwrites the Version_Name entry for a type marked Contract. Types without
        /// Contract are ignored, and neither _versions nor any VersionInfo type list is changed.
        /// </summary>
        public void ForceAddType(Type type)
        {
            var attrContractType = type.GetTypeInfo().GetCustomAttribute<Contract>();
            if (attrContractType != null)
            {
                var key = attrContractType.Version + "_" + type.Name;
                if (!_registeredTypes.ContainsKey(key))
                {
                    _registeredTypes.Add(key, type);
                }
                else
                    _registeredTypes[key] = type;
            }
        }
    }
}
