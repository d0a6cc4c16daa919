using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Xunit;

// The store is one shared instance, so the tests that read it run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeRio.MQ.Tests
{
    /// <summary>
    /// The store that App.config's dataType names, as a site's own class would be: it keeps each call
    /// as "save|remove endpoint p256dh auth", keys in Base64.
    /// </summary>
    public class TestStore : IWebPushData
    {
        public readonly List<string> Calls = new List<string>();

        public void SavePushEndpoint(string endpointUri, byte[] p256dh, byte[] auth)
        {
            Calls.Add(String.Join(" ", "save", endpointUri, Convert.ToBase64String(p256dh), Convert.ToBase64String(auth)));
        }

        public void RemovePushEndpoint(string endpointUri, byte[] p256dh, byte[] auth)
        {
            Calls.Add(String.Join(" ", "remove", endpointUri, Convert.ToBase64String(p256dh), Convert.ToBase64String(auth)));
        }
    }

    /// <summary>
    /// Stands for the push service or FCM on 127.0.0.1: answers the next request as told and gives back
    /// what it got.
    /// </summary>
    class PushService : IDisposable
    {
        public class Received
        {
            public string Method;
            public string ContentType;
            public NameValueCollection Headers;
            public byte[] Body;
        }

        private readonly HttpListener _listener = new HttpListener();

        public Uri Endpoint { get; private set; }

        public PushService()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Endpoint = new Uri("http://127.0.0.1:" + port + "/push/1");
        }

        public Task<Received> Answer(int statusCode, string statusDescription = null, string body = "")
        {
            return Task.Run(() => {
                var context = _listener.GetContext();
                var received = new Received { Method = context.Request.HttpMethod, ContentType = context.Request.ContentType, Headers = context.Request.Headers };
                using (var stream = new MemoryStream()) {
                    context.Request.InputStream.CopyTo(stream);
                    received.Body = stream.ToArray();
                }
                context.Response.StatusCode = statusCode;
                if (statusDescription != null)
                    context.Response.StatusDescription = statusDescription;
                var answer = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                return received;
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>A request as a web server hands it to ASP.NET, with its method and body.</summary>
    class Request : SimpleWorkerRequest
    {
        private readonly string _method;
        private readonly byte[] _body;

        public Request(string method, string page, string query, string body, TextWriter output)
            : base(page, query, output)
        {
            _method = method;
            _body = Encoding.UTF8.GetBytes(body ?? "");
        }

        public override string GetHttpVerbName() { return _method; }

        public override byte[] GetPreloadedEntityBody() { return _body; }

        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentLength) return _body.Length.ToString();
            if (index == HeaderContentType && _method == "POST") return "application/x-www-form-urlencoded";
            return base.GetKnownRequestHeader(index);
        }
    }

    /// <summary>
    /// A site hosted by ASP.NET in its own application domain: a folder beside the tests with their
    /// assemblies in bin/ and App.config as its web.config.
    /// </summary>
    public class Site : MarshalByRefObject
    {
        public static Site Start()
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site");
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(dll, Path.Combine(dir, "bin", Path.GetFileName(dll)), true);
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(dir, "web.config"), true);
            return (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", dir);
        }

        public string Process(string method, string page, string query, string body)
        {
            var output = new StringWriter();
            HttpRuntime.ProcessRequest(new Request(method, page, query, body, output));
            return output.ToString();
        }
    }
}
