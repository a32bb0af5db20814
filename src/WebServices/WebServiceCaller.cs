/*
 * Calls a remote service described by TService with one HTTP POST per method call. A public
 * CallAsync overload takes a lambda such as s => s.GetOrder(id); its method and evaluated
 * arguments go to the protected CallAsync, which serializes the arguments, compresses them when
 * that helps, and posts them with the method name in the query. A 200 response is read as the
 * result, and a 400 response is read as a fault and thrown as FaultException.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using Elvatra.Common.Utility;

namespace Elvatra.Common.WebServices
{
    public class WebServiceCaller<TService>
    {
        private readonly Uri serviceBaseUri;
        private readonly HttpClient httpClient;
        private readonly IMethodArgumentSerializer argumentSerializer;
        private readonly IMethodResultSerializer resultSerializer;

        public WebServiceCaller(Uri serviceBaseUri, HttpClient httpClient,
            IMethodArgumentSerializer argumentSerializer, IMethodResultSerializer resultSerializer)
        {
            Param.RequireNotNull(serviceBaseUri, "serviceBaseUri");
            Param.RequireNotNull(httpClient, "httpClient");
            Param.RequireNotNull(argumentSerializer, "argumentSerializer");
            Param.RequireNotNull(resultSerializer, "resultSerializer");

            this.serviceBaseUri = serviceBaseUri;
            this.httpClient = httpClient;
            this.argumentSerializer = argumentSerializer;
            this.resultSerializer = resultSerializer;
        }

        /// <summary>
        /// Getter-only and never assigned here, so it is null unless a subclass overrides it; the
        /// same value labels each request body and must match the response media type.
        /// </summary>
        public virtual string ContentType { get; }

        private static MethodCallExpression ExtractMethodCall(LambdaExpression expression)
        {
            Param.RequireNotNull(expression, "expression");

            // Only a direct call body works: s => s.Get(id) passes, while s => s.Get(id).Name has
            // a member access body and throws.
            if (expression.Body is not MethodCallExpression methodCallExpression)
            {
                throw new ArgumentException("Cannot extract MethodCallExpression from expression", "expression");
            }

            return methodCallExpression;
        }

        public Task<TRet> CallAsync<TRet>(Expression<Func<TService, TRet>> expression, CancellationToken cancellationToken = default)
        {
            return CallUntypedAsync<TRet>(expression, cancellationToken);
        }

        public Task CallAsync(Expression<Action<TService>> expression, CancellationToken cancellationToken = default)
        {
            // For calls with no result, T is object and a successful call yields default.
            return CallUntypedAsync<object>(expression, cancellationToken);
        }

        public Task<TRet> CallAsync<TRet>(Expression<Func<TService, Task<TRet>>> expression, CancellationToken cancellationToken = default)
        {
            return CallUntypedAsync<TRet>(expression, cancellationToken);
        }

        public Task CallAsync(Expression<Func<TService, Task>> expression, CancellationToken cancellationToken = default)
        {
            return CallUntypedAsync<object>(expression, cancellationToken);
        }

        protected virtual async Task<T> CallAsync<T>(MethodInfo methodInfo, object[] args, CancellationToken cancellationToken)
        {
            Param.RequireNotNull(methodInfo, "methodInfo");
            Param.RequireNotNull(args, "args");

            Type[] parameterTypes = methodInfo.GetParameterTypes();

            using var response = await SendRequestAsync(methodInfo, argumentSerializer.Serialize(parameterTypes, args), cancellationToken).ConfigureAwait(false);

            // Only 200 and 400 are accepted, 400 being how the service reports a fault; a 500
            // throws HttpRequestException with "500 (" plus the reason phrase.
            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.BadRequest)
            {
                throw new HttpRequestException($"{(int)response.StatusCode} ({response.ReasonPhrase})");
            }

            // Only the media type, without parameters such as charset, is compared, and it must
            // equal ContentType exactly.
            if (response.Content.Headers.ContentType.MediaType != ContentType)
            {
                throw new HttpRequestException($"Unexpected content type '{response.Content.Headers.ContentType}' {(int)response.StatusCode} ({response.ReasonPhrase})");
            }

            // A void or Task method needs no body on success, so 200 returns default without
            // reading the stream; a 400 still falls through to the fault path.
            if (methodInfo.ReturnType == typeof(Task) || methodInfo.ReturnType == typeof(void))
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return default;
                }
            }

            var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            using (responseStream)
            {
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    // Faults are read as object, with the types from GetKnownFaultTypes as known
                    // types, so any declared fault class can arrive.
                    object? faultDto = resultSerializer.Deserialize(typeof(object), GetKnownFaultTypes(methodInfo), responseStream);
                    throw new FaultException(faultDto);
                }

                // The declared return type is passed through TaskUnwrapper before deserializing,
                // and the known types come from ServiceKnownTypeAttribute.
                Type returnType = TaskUnwrapper.UnwrapType(methodInfo.ReturnType);

                IEnumerable<Type> knownTypes = ServiceKnownTypeAttribute.GetKnownTypes(methodInfo);

                var result = (T?)resultSerializer.Deserialize(returnType, knownTypes, responseStream);

                return result!;
            }
        }

        protected virtual Uri CreateRequestUri(MethodInfo methodInfo, bool isRequestDataCompressed)
        {
            Param.RequireNotNull(methodInfo, "methodInfo");

            // When the HttpClient has a BaseAddress, serviceBaseUri is resolved against it, so a
            // relative service path joins that base; otherwise serviceBaseUri is used as given.
            var builder = new UriBuilder(httpClient.BaseAddress == null ? serviceBaseUri : new Uri(httpClient.BaseAddress, serviceBaseUri));
            builder.Query += "method=" + methodInfo.Name;
            if (isRequestDataCompressed)
            {
                builder.Query += "&isgz=true";
            }
            // Reading Query returns it with a leading '?' and the setter may add one, so trimming
            // before the last assignment leaves a single '?', as in ?method=GetOrder&isgz=true.
            builder.Query = builder.Query.TrimStart('?');

            return builder.Uri;
        }

        protected virtual HttpRequestMessage GetHttpRequestMessage(MethodInfo methodInfo, byte[] data)
        {
            Param.RequireNotNull(methodInfo, "methodInfo");

            // The body is sent compressed only when gzip makes it smaller; isZipped drives the
            // isgz flag so the receiver knows which form arrived.
            ArraySegment<byte> compressedData = CompressionHelper.TryGZipCompressData(data, out bool isZipped);

            Uri uri = CreateRequestUri(methodInfo, isZipped);

            // Offset and Count limit the content to the written bytes of the segment's array.
            var httpContent = new ByteArrayContent(compressedData.Array, compressedData.Offset, compressedData.Count);
            httpContent.Headers.ContentType = new MediaTypeHeaderValue(ContentType);

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
            httpRequestMessage.Content = httpContent;

            return httpRequestMessage;
        }

        protected virtual IEnumerable<Type> GetKnownFaultTypes(MethodInfo methodInfo)
        {
            Param.RequireNotNull(methodInfo, "methodInfo");

            return FaultTypeAttribute.GetKnownFaultTypes(methodInfo);
        }

        protected virtual Task<HttpResponseMessage> SendRequestAsync(MethodInfo methodInfo, byte[] data, CancellationToken cancellationToken)
        {
            HttpRequestMessage requestMessage = GetHttpRequestMessage(methodInfo, data);

            // Building and sending are separate virtual steps, so a subclass can alter the message
            // or the transport independently.
            return SendRequestAsync(requestMessage, cancellationToken);
        }

        protected virtual Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage httpRequestMessage, CancellationToken cancellationToken)
        {
            return httpClient.SendAsync(httpRequestMessage, cancellationToken);
        }

        private Task<T> CallUntypedAsync<T>(LambdaExpression expression, CancellationToken cancellationToken)
        {
            MethodCallExpression methodCall = ExtractMethodCall(expression);
            return CallAsync<T>(methodCall.Method, EvaluateArguments(methodCall.Arguments), cancellationToken);
        }

        private object[] EvaluateArguments(IList<Expression> arguments)
        {
            if (arguments.Count == 0)
            {
                return Array.Empty<object>();
            }

            var args = new object[arguments.Count];

            for (int i = 0; i < arguments.Count; i++)
            {
                args[i] = EvaluateArgument(arguments[i]);
            }

            return args;
        }

        protected virtual object EvaluateArgument(Expression argument)
        {
            // Each argument expression, such as a captured local or a constant, is reduced to the
            // value sent through the Evaluate extension.
            return argument.Evaluate();
        }
    }
}
