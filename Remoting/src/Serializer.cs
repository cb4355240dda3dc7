/*
 * Converts objects to protobuf bytes and back, using a RuntimeTypeModel built from one version's
 * type list and a static table of per-type custom serializers that bypass protobuf. The
 * constructor registers each versioned type with its callbacks, its construct subtype and its
 * Member-tagged properties, and records surrogates along the way. Serialize also reports a wire
 * type name, which Deserialize resolves through the versioned registry, then Type.GetType, then
 * the custom-serializer names. The custom tables are static, so they are shared by every instance
 * and by every version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using ProtoBuf;
using ProtoBuf.Meta;
using System.Net;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using System.Text;

namespace Remoting
{
    public class Serializer
    {
        public int Version;
        private RuntimeTypeModel _model;
        /// <summary>
        /// Maps a construct (concrete) type to its contract interface, so Serialize can send the
        /// interface name in place of the concrete one.
        /// </summary>
        private Dictionary<Type, Type> _constructToInterfaceMap;
        /// <summary>
        /// Maps a type to its surrogate, so Serialize names and looks up the surrogate type instead
        /// of the object's own type.
        /// </summary>
        private Dictionary<Type, Type> _surrogateCheckMap = new Dictionary<Type, Type>();
        /// <summary>
        /// Keys are "version_typeName", e.g. "3_Foo" for Foo in version 3, as built by
        /// GetVersionType.
        /// </summary>
        private Dictionary<string, Type> _registeredTypes;

        public delegate void BeforeSerialization();
        /// <summary>
        /// Invoked at the start of every Serialize call, before the null check, so it fires even
        /// for a null object.
        /// </summary>
        public BeforeSerialization OnBeforeSerialization;

        public Serializer(VersionInfo versionInfo, Dictionary<Type, Type> subTypes, Dictionary<string, Type> registeredTypes, IEnumerable<Type> surrogateTypes)
        {
            _registeredTypes = registeredTypes;
            _model = RuntimeTypeModel.Create();
            _model.AllowParseableTypes = true;
            _constructToInterfaceMap = new Dictionary<Type, Type>();
            Version = versionInfo.Version;
            foreach (var type in versionInfo.Types)
            {
                var metaType = _model.Add(type, true);
                ApplySurrogate(type, metaType);
                // GetMethods only sees public methods, and the first one carrying BeforeSerialize
                // is used; when none exists the callback is set to null.
                var serializableBefore = type.GetTypeInfo().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(BeforeSerialize), false));
                metaType.Callbacks.BeforeSerialize = serializableBefore;
                var serializableAfter = type.GetTypeInfo().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(AfterDeserialize), false));
                metaType.Callbacks.AfterDeserialize = serializableAfter;
                Type subClass = null;
                subTypes.TryGetValue(type, out subClass);
                if (subClass != null)
                {
                    // The construct type becomes a protobuf subtype under field number 1000, so a
                    // value declared as the interface round-trips as its concrete class.
                    metaType.AddSubType(1000, subClass);
                    _constructToInterfaceMap.Add(subClass, type);
                }
                else if (type.GetTypeInfo().IsInterface)
                {
                    // A listed interface without a construct type cannot be instantiated on
                    // deserialize, so construction fails early.
                    throw new Exception("Interface <" + type.Name + "> is missing contruct type");
                }
                foreach (var prop in type.GetTypeInfo().GetProperties().Where(prop => prop.IsDefined(typeof(Member), false)))
                {
                    var member = prop.GetCustomAttribute<Member>();
                    // MemberID becomes the protobuf field number of the property.
                    metaType.Add(member.MemberID, prop.Name);
                }
            }

            // Add surrogate Types
            if (surrogateTypes != null)
            {
                foreach (var surrogateType in surrogateTypes)
                {
                    // Skips types already added by the version list or by ApplySurrogate.
                    if (!_model.IsDefined(surrogateType))
                    {
                        var metaType = _model.Add(surrogateType, false);
                        ApplySurrogate(surrogateType, metaType);
                    }
                }
            }
        }

        void ApplySurrogate(Type type, MetaType metaType)
        {
            var customAttribute = type.GetTypeInfo().GetCustomAttribute<HasSurrogateType>();
            if (customAttribute == null) return;
            if (!_model.IsDefined(customAttribute.SurrogateType))
            {
                _model.Add(customAttribute.SurrogateType);
            }
            metaType.SetSurrogate(customAttribute.SurrogateType);
            // Dictionary.Add throws if the same type gets a surrogate applied twice.
            _surrogateCheckMap.Add(type, customAttribute.SurrogateType);
        }

        public Type GetVersionType(string typeName, int version)
        {
            // The marker is only stripped when it follows a name; e.g. "Foo[]" in version 2 looks
            // up "2_Foo" and returns Foo[]. Replace drops every "[]", so "Foo[][]" also yields a
            // one-dimensional Foo[].
            var arrayMarkerIndex = typeName.IndexOf("[]");
            if (arrayMarkerIndex > 0)
            {
                typeName = typeName.Replace("[]", "");
            }
            var versionedTypeName = version.ToString() + "_" + typeName;
            Type type = null;
            // With no registry the result stays null.
            _registeredTypes?.TryGetValue(versionedTypeName, out type);
            if (arrayMarkerIndex > 0 && type != null)
            {
                type = Array.CreateInstance(type, 0).GetType();
            }
            return type;
        }


        public Type TryGetContractType(Type objType)
        {
            // Returns the first interface marked Contract and caches the pairing, overwriting any
            // earlier entry, so later Serialize calls emit that interface's name; returns null if
            // none is marked.
            foreach (var interfaceType in objType.GetTypeInfo().GetInterfaces().Where(t => t.GetTypeInfo().IsDefined(typeof(Contract), false)))
            {
                _constructToInterfaceMap[objType] = interfaceType;
                return interfaceType;
            }
            return null;
        }

        public byte[] Serialize(object obj, out string typeName)
        {
            OnBeforeSerialization?.Invoke();
            typeName = string.Empty;
            // A null object yields null bytes with an empty type name.
            if (obj == null) return null;
            var type = obj.GetType();
            // Only the naming and custom-serializer lookup switch to the surrogate;
            // _model.Serialize still receives the original object.
            if (_surrogateCheckMap.TryGetValue(type, out Type surrogateType))
            {
                type = surrogateType;
            }

            Type constructType = null;
            if (_constructToInterfaceMap.TryGetValue(type, out constructType))
            {
                typeName = constructType.Name;
            }
            else if (GetVersionType(type.Name, Version) == type)
            {
                typeName = type.Name;
            }
            else
            {
                typeName = type.FullName;
            }
            SerializeFunc serializer = null;
            if (_customSerializers.TryGetValue(type, out serializer))
            {
                return serializer(obj);
            }
            byte[] data = null;
            using (var stream = new MemoryStream())
            {
                _model.Serialize(stream, obj);
                data = stream.ToArray();
            }
            return data;
        }
        public byte[] Serialize(object obj)
        {
            return Serialize(obj, out _);
        }

        public object Deserialize(string typeName, byte[] bytes)
        {
            // Resolution order mirrors the naming in Serialize: versioned short name, then full
            // name, then names of custom-serialized types.
            Type type = GetVersionType(typeName, Version);
            if (type == null)
            {
                type = Type.GetType(typeName);
                if (type == null)
                    _typeNameMap.TryGetValue(typeName, out type);
            }
            if (type != null)
            {
                return Deserialize(type, bytes);
            }
            throw new TypeDeserializationException(typeName);
        }
        public object Deserialize(Type type, byte[] bytes)
        {
            // Null bytes give null, matching what Serialize returns for a null object.
            if (type == null || bytes == null)
                return null;
            DeserializeFunc deserializer = null;
            if (_customDeserializers.TryGetValue(type, out deserializer))
            {
                return deserializer(type, bytes);
            }
            using (var stream = new MemoryStream(bytes))
            {
                // Passing null as the instance makes protobuf create a new object of the given
                // type.
                return _model.Deserialize(stream, null, type);
            }
        }

        private static Dictionary<Type, SerializeFunc> _customSerializers = new Dictionary<Type, SerializeFunc>();
        private static Dictionary<Type, DeserializeFunc> _customDeserializers = new Dictionary<Type, DeserializeFunc>();
        static Dictionary<string, Type> _typeNameMap = new Dictionary<string, Type>();

        static Serializer()
        {
            // IPAddress travels as its raw address bytes (4 for IPv4, 16 for IPv6), Uri as its
            // UTF-8 string form.
            RegisterCustomSerializer<IPAddress>((obj) => (obj as IPAddress).GetAddressBytes(), (Type t, byte[] bytes) => new IPAddress(bytes));
            RegisterCustomSerializer<Uri>((obj) => Encoding.UTF8.GetBytes((obj as Uri).ToString()), (Type t, byte[] bytes) => new Uri(Encoding.UTF8.GetString(bytes)));
        }

        public static void RegisterCustomSerializer<T>(SerializeFunc serialize, DeserializeFunc deserialize)
        {
            RegisterCustomSerializer(typeof(T), serialize, deserialize);
        }
        /// <summary>
        /// Dictionary.Add throws on a type already registered, including IPAddress and Uri from the
        /// static constructor.
        /// </summary>
        public static void RegisterCustomSerializer(Type type, SerializeFunc serialize, DeserializeFunc deserialize)
        {
            _customSerializers.Add(type, serialize);
            _customDeserializers.Add(type, deserialize);
            _typeNameMap.Add(type.FullName, type);
        }




        /// <summary>
        /// Encodes an object as the UTF-8 bytes of its ToString result.
        /// </summary>
        static private byte[] ToStringParser(object obj)
        {
            return Encoding.UTF8.GetBytes(obj.ToString());
        }
        /// <summary>
        /// Decodes the UTF-8 string and passes it to the type's public static method named Parse.
        /// </summary>
        static private object ParseDeserializer(Type type, byte[] bytes)
        {
            string str = Encoding.UTF8.GetString(bytes);
            return type.GetTypeInfo().GetMethod("Parse").Invoke(null, new object[] { str });
        }


    }
}
