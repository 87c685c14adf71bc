// Stand-in for the store's web service: serves the JSON documents of a folder over HTTP on
// 127.0.0.1 by endpoint name (FOLDER/NAME.json for /NAME), 404 for a missing one and 204 for an
// empty one. It refuses every billing and licence request: nothing is paid for or licensed here.
using System.Net;
using System.Net.Sockets;

namespace StoreService
{
    public sealed class StoreServiceStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        private StoreServiceStandIn(string folder)
        {
            this.folder = Path.GetFullPath(folder);
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            BaseAddress = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            _ = ServeAsync();
        }

        public string BaseAddress { get; }

        public static StoreServiceStandIn Start(string folder) => new StoreServiceStandIn(folder);

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                string name = context.Request.Url.AbsolutePath.Trim('/');
                string file = Path.Combine(folder, name + ".json");
                var response = context.Response;
                if (name.Contains("Billing") || name.Contains("License"))
                {
                    response.StatusCode = (int)HttpStatusCode.Forbidden;
                }
                else if (name.Length == 0 || name.Contains('/') || name.Contains("..") || !File.Exists(file))
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }
                else
                {
                    byte[] body = await File.ReadAllBytesAsync(file);
                    response.StatusCode = (int)(body.Length == 0 ? HttpStatusCode.NoContent : HttpStatusCode.OK);
                    response.ContentType = "application/json";
                    await response.OutputStream.WriteAsync(body);
                }

                response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
