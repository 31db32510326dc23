// Stand-in for the maker's serializer utility. It hands on to System.Runtime.Serialization's
// DataContractSerializer, with a resolver that writes each type's name and assembly, so members
// declared as interfaces or object are written and read back whole.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace RENDARIO.Applications.Common.Utils
{
    public static class DataContractSerializer
    {
        public static void Serialize(Stream stream, object value)
        {
            Create(value.GetType()).WriteObject(stream, value);
        }

        public static T Deserialize<T>(Stream stream)
        {
            return (T)Create(typeof(T)).ReadObject(stream);
        }

        private static System.Runtime.Serialization.DataContractSerializer Create(Type type)
        {
            return new System.Runtime.Serialization.DataContractSerializer(type, new DataContractSerializerSettings { DataContractResolver = new TypeNameResolver() });
        }

        private class TypeNameResolver : DataContractResolver
        {
            public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
            {
                if (knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace))
                    return true;

                XmlDictionary dictionary = new XmlDictionary();
                typeName = dictionary.Add(type.FullName);
                typeNamespace = dictionary.Add(type.Assembly.FullName);
                return true;
            }

            public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
            {
                return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null) ?? Type.GetType(typeName + ", " + typeNamespace);
            }
        }
    }
}
