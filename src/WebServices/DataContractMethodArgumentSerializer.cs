/*
 * Encodes method arguments as binary XML and back: Serialize writes one args element holding each
 * argument, serialized by DataContractSerializer for its parameter type in parameter order, and
 * Deserialize reads that layout into an object array. No arguments give an empty byte array, and
 * Deserialize with no parameter types returns without touching the data, so both sides agree on
 * that case. Serializers come from a virtual factory per parameter.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Elvatra.Common.Utility;

namespace Elvatra.Common.WebServices
{
    public partial class DataContractMethodArgumentSerializer : IMethodArgumentSerializer
    {
        /// <summary>
        /// Limits applied to the binary reader in Deserialize.
        /// </summary>
        readonly XmlDictionaryReaderQuotas xmlDictionaryReaderQuotas;

        public DataContractMethodArgumentSerializer(XmlDictionaryReaderQuotas xmlDictionaryReaderQuotas)
        {
            Param.RequireNotNull(xmlDictionaryReaderQuotas, "xmlDictionaryReaderQuotas");

            this.xmlDictionaryReaderQuotas = xmlDictionaryReaderQuotas;
        }

        protected virtual DataContractSerializer CreateDataContractSerializer(Type type)
        {
            return SerializationUtility.CreateSerializer(type);
        }

        public byte[] Serialize(Type[] parameterTypes, object[] args)
        {
            Param.RequireNotNull(parameterTypes, "parameterTypes");
            Param.RequireNotNull(args, "args");

            if (args.Length == 0)
            {
                return Array.Empty<byte>();
            }

            using MemoryStream stream = new MemoryStream();
            // No dictionary or session, and ownsStream false, so disposing the writer leaves the
            // stream open for ToArray after the block.
            using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(stream, null, null, false))
            {
                writer.WriteStartElement("args");

                for (int i = 0; i < parameterTypes.Length; i++)
                {
                    DataContractSerializer serializer = CreateDataContractSerializer(parameterTypes[i]);
                    serializer.WriteObject(writer, args[i]);
                }

                writer.WriteEndElement();
            }
            return stream.ToArray();
        }

        public object[] Deserialize(Type[] parameterTypes, byte[] data)
        {
            Param.RequireNotNull(parameterTypes, "parameterTypes");
            Param.RequireNotNull(data, "data");

            if (parameterTypes.Length == 0)
            {
                return Array.Empty<object>();
            }

            // Empty data is accepted only when no parameters are expected.
            Param.RequireNotNullOrEmpty(data, "data");

            var args = new object[parameterTypes.Length];

            using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(data, 0, data.Length, xmlDictionaryReaderQuotas))
            {
                // MoveToContent lands on the args element and Read steps inside it, so each
                // ReadObject starts at an argument element; ReadEndElement later consumes the
                // closing tag.
                reader.MoveToContent();
                reader.Read();

                for (int i = 0; i < parameterTypes.Length; i++)
                {
                    Type type = parameterTypes[i];
                    DataContractSerializer serializer = CreateDataContractSerializer(type);
                    args[i] = serializer.ReadObject(reader, true);
                }

                reader.ReadEndElement();
            }

            return args;
        }
    }
}
