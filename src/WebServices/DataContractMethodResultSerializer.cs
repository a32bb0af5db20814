/*
 * Writes a single method result as binary XML and reads one back from a response stream, each time
 * through a DataContractSerializer built for the declared type plus any known types, so derived or
 * fault types listed by attributes can round-trip.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Elvatra.Common.Utility;

namespace Elvatra.Common.WebServices
{
    public partial class DataContractMethodResultSerializer : IMethodResultSerializer
    {
        protected virtual DataContractSerializer CreateDataContractSerializer(Type type, IEnumerable<Type>? knownTypes)
        {
            return SerializationUtility.CreateSerializer(type, knownTypes);
        }

        public byte[] Serialize(Type type, IEnumerable<Type>? knownTypes, object? result)
        {
            var serializer = CreateDataContractSerializer(type, knownTypes);

            using (var stream = new MemoryStream())
            {
                // The writer is disposed before ToArray so all its output is in the stream.
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
                {
                    serializer.WriteObject(writer, result);
                }

                return stream.ToArray();
            }
        }

        public object? Deserialize(Type type, IEnumerable<Type>? knownTypes, Stream responseStream)
        {
            var serializer = CreateDataContractSerializer(type, knownTypes);

            using (var reader = XmlDictionaryReader.CreateBinaryReader(responseStream, XmlDictionaryReaderQuotas.Max))
            {
                return serializer.ReadObject(reader);
            }
        }
    }
}
