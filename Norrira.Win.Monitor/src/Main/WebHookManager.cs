/*
 * Offers two separate webhook paths. RegisterClientAsync posts the client address as a JSON object
 * to a server URL. StartListening runs an HttpListener that answers every incoming request with
 * OK. Results and received messages go only to the console, not to the log or to other components.
 */
using System.Net.Http;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Norrira.Win.Monitor.Main
{
    public class WebHookManager
    {
        private Manager _manager;

        /// <summary>
        /// A single static HttpClient shared by all instances, so repeated registrations reuse its
        /// connections.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        public WebHookManager(Manager manager)
        {
            _manager = manager;
        }

        public async Task RegisterClientAsync(string serverApiUrl, string clientAddress)
        {
            // Produces a body of the form {"address":"..."} with the content type
            // application/json.
            var content = new StringContent(JsonSerializer.Serialize(new { address = clientAddress }), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(serverApiUrl, content);

            if (response.IsSuccessStatusCode)
                Console.WriteLine("Client erfolgreich registriert!");
            else
                Console.WriteLine("Fehler bei der Registrierung!");
        }

        public void StartListening(string localAddress)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(localAddress); // Beispiel: "http://+:PORT/notifications/"
            listener.Start();
            Console.WriteLine("Listening for server messages...");

            // The accept loop runs on a pool thread because GetContext blocks until a request
            // arrives.
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    try
                    {
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            var message = reader.ReadToEnd();
                            Console.WriteLine("Nachricht vom Server erhalten: " + message);

                            var response = context.Response;
                            var buffer = Encoding.UTF8.GetBytes("OK");
                            response.OutputStream.Write(buffer, 0, buffer.Length);
                            response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // A client that disconnects while its request is read or answered ends
                        // only its own request, not the loop.
                    }
                }
            });
        }
    }
}
