/*
 * Tests an HTTP data-contract service client against an in-process HttpListener server assembled
 * from the library's server-side helpers. The constructor starts the listener on a free loopback
 * port and runs ServeAsync in the background. ServeAsync reads the method name and a gzip flag
 * from the query string, deserializes the arguments, and invokes Calc. It answers 200 with the
 * serialized result, or 400 with the serialized fault. Each request's gzip flag goes into zipped,
 * so tests can check which calls the client compressed.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Elvatra.Common.Utility;
using Elvatra.Common.WebServices;
using Xunit;

namespace Elvatra.Common.Tests;

[DataContract] public class Figure { [DataMember] public string Name { get; set; } }
[DataContract] public class Circle : Figure { [DataMember] public double Radius { get; set; } }
[DataContract] public class CalcFault { [DataMember] public string Message { get; set; } }

[FaultType(typeof(CalcFault))]
public interface ICalc
{
    int Add(int a, int b);
    void Reset();
    Task<string> EchoAsync(string text);
    Task PingAsync();
    /// <summary>
    /// ServiceKnownType lets the Circle returned by Calc be serialized although the declared return
    /// type is Figure.
    /// </summary>
    [ServiceKnownType(typeof(Circle))] Figure GetShape();
}

public class WebServiceTests : IDisposable
{
    class Calc : ICalc
    {
        public int Resets;
        /// <summary>
        /// Only int.MaxValue as the first argument raises a fault. Any other sum is computed
        /// normally.
        /// </summary>
        public int Add(int a, int b) => a == int.MaxValue ? throw new FaultThrown(new CalcFault { Message = "overflow" }) : a + b;
        public void Reset() => Resets++;
        /// <summary>
        /// Task.Yield makes the returned task not yet complete, so the server really has to await
        /// it when unwrapping.
        /// </summary>
        public async Task<string> EchoAsync(string text) { await Task.Yield(); return text; }
        public Task PingAsync() => Task.CompletedTask;
        public Figure GetShape() => new Circle { Name = "c", Radius = 2 };
    }

    class FaultThrown(object fault) : Exception { public object Fault { get; } = fault; }

    readonly HttpListener listener = new();
    readonly Calc calc = new();
    readonly Uri baseUri;
    /// <summary>
    /// One entry per request, in arrival order. It is locked because ServeAsync runs on a
    /// background thread.
    /// </summary>
    readonly List<bool> zipped = new();

    /// <summary>
    /// Plays the service on 127.0.0.1 with the library's own server halves.
    /// </summary>
    public WebServiceTests()
    {
        // Binding to port 0 lets the OS choose a free port. The probe then stops so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        baseUri = new Uri($"http://127.0.0.1:{port}/calc/");
        listener.Prefixes.Add(baseUri.ToString());
        listener.Start();
        // The serve loop is not awaited. It ends once Dispose closes the listener.
        _ = Task.Run(ServeAsync);
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws after the listener is closed, and the catch ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            var request = context.Request;
            var method = typeof(ICalc).GetMethod(request.QueryString["method"]!)!;
            Stream body = request.InputStream;
            bool isZipped = request.QueryString["isgz"] == "true";
            lock (zipped) zipped.Add(isZipped);
            if (isZipped)
                body = new GZipStream(body, CompressionMode.Decompress);
            // The body is read after optional gzip decompression, so the deserializer always sees
            // plain bytes.
            var data = StreamUtility.ReadAllBytes(body, 4096);
            var args = new DataContractMethodArgumentSerializer(XmlDictionaryReaderQuotas.Max).Deserialize(method.GetParameterTypes(), data);
            byte[] reply;
            try
            {
                object value;
                try { value = method.Invoke(calc, args); }
                catch (TargetInvocationException ex) { throw ex.InnerException!; }
                // For Task<T> this yields the awaited value, for Task it yields null, and other
                // values pass through unchanged.
                var result = await TaskUnwrapper.UnwrapTaskObject(method.ReturnType, value);
                // Methods returning void or Task reply with an empty body.
                reply = method.ReturnType == typeof(void) || method.ReturnType == typeof(Task)
                    ? Array.Empty<byte>()
                    : new DataContractMethodResultSerializer().Serialize(TaskUnwrapper.UnwrapType(method.ReturnType), ServiceKnownTypeAttribute.GetKnownTypes(method), result);
                context.Response.StatusCode = 200;
            }
            catch (FaultThrown fault)
            {
                // The fault is serialized as object, with the known fault types taken from
                // FaultTypeAttribute, which ICalc declares as CalcFault.
                reply = new DataContractMethodResultSerializer().Serialize(typeof(object), FaultTypeAttribute.GetKnownFaultTypes(method), fault.Fault);
                // Status 400 marks a fault, which the client turns into a FaultException.
                context.Response.StatusCode = 400;
            }
            context.Response.ContentType = DataContractServiceConstants.ContentType;
            context.Response.ContentLength64 = reply.Length;
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();

    [Fact]
    public async Task CallsReachTheServiceAndComeBack()
    {
        IServiceCaller<ICalc> caller = new DataContractHttpServiceCaller<ICalc>(baseUri, new HttpClient());
        Assert.Equal(5, await caller.CallAsync(s => s.Add(2, 3)));
        await caller.CallAsync(s => s.Reset());
        Assert.Equal(1, calc.Resets);
        var large = new string('x', 5000);
        Assert.Equal(large, await caller.CallAsync(s => s.EchoAsync(large)));
        await caller.CallAsync(s => s.PingAsync());
        Assert.Equal(2.0, Assert.IsType<Circle>(await caller.CallAsync(s => s.GetShape())).Radius);
        // Request order is Add, Reset, EchoAsync. The test expects the small Reset request sent
        // uncompressed and the 5000-character echo sent gzipped.
        Assert.False(zipped[1]);
        Assert.True(zipped[2]);

        var fault = await Assert.ThrowsAsync<FaultException>(() => caller.CallAsync(s => s.Add(int.MaxValue, 1)));
        Assert.Equal("overflow", Assert.IsType<CalcFault>(fault.FaultDto).Message);
    }

    [Fact]
    public async Task OtherStatusesAreHttpErrors()
    {
        // The path lies outside the listener's prefix, so the reply is neither 200 nor 400.
        var caller = new DataContractHttpServiceCaller<ICalc>(new Uri(baseUri, "../missing/"), new HttpClient());
        await Assert.ThrowsAsync<HttpRequestException>(() => caller.CallAsync(s => s.Add(1, 1)));
    }

    [Fact]
    public async Task ServerHalvesUnwrapTasksAndTypes()
    {
        Assert.Equal(5, await TaskUnwrapper.UnwrapTaskObject(typeof(Task<int>), Task.FromResult(5)));
        Assert.Null(await TaskUnwrapper.UnwrapTaskObject(typeof(Task), Task.CompletedTask));
        Assert.Equal("x", await TaskUnwrapper.UnwrapTaskObject(typeof(string), "x"));
        Assert.Equal(typeof(int), TaskUnwrapper.UnwrapType(typeof(Task<int>)));
        Assert.Equal(typeof(Task), TaskUnwrapper.UnwrapType(typeof(Task)));
        // Two bytes are returned unchanged with the flag false, so compression is expected to be
        // skipped.
        var small = CompressionHelper.TryGZipCompressData(new byte[] { 1, 2 }, out bool smallZipped);
        Assert.False(smallZipped);
        Assert.Equal(new byte[] { 1, 2 }, small.ToArray());
        CompressionHelper.TryGZipCompressData(new byte[0], out bool emptyZipped);
        Assert.False(emptyZipped);
        // The null string argument must survive the round trip as null beside the int.
        var bytes = new DataContractMethodArgumentSerializer(XmlDictionaryReaderQuotas.Max).Serialize(new[] { typeof(int), typeof(string) }, new object[] { 4, null });
        Assert.Equal(new object[] { 4, null }, new DataContractMethodArgumentSerializer(XmlDictionaryReaderQuotas.Max).Deserialize(new[] { typeof(int), typeof(string) }, bytes));
    }
}
