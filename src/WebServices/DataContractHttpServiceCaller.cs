/*
 * Web service caller preconfigured with DataContract argument and result serializers, the argument
 * serializer using maximum reader quotas, and with its content type taken from
 * DataContractServiceConstants.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;

namespace Elvatra.Common.WebServices
{
    public class DataContractHttpServiceCaller<TService> : WebServiceCaller<TService>, IServiceCaller<TService>
    {
        public DataContractHttpServiceCaller(Uri serviceBaseUri, HttpClient httpClient)
            : base(serviceBaseUri, httpClient, new DataContractMethodArgumentSerializer(XmlDictionaryReaderQuotas.Max), new DataContractMethodResultSerializer())
        {

        }

        public override string ContentType => DataContractServiceConstants.ContentType;
    }
}
