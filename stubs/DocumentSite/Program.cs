// Stand-in for the document site (not available here): answers the web client of stubs/JaldaLin over HTTP on this
// machine, from a settings file, and stores what it receives in a folder.
// Start: mono DocumentSite.exe --urls http://localhost:5080/ --settings site.json --store received
using System.Net;
using System.Text;
using JaldaLin.Services.Contracts.Configuration;
using JaldaLin.Services.Contracts.DocumentStates;
using JaldaLin.Services.Contracts.Documents;
using JaldaLin.Services.Contracts.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DocumentSite
{
    public class SiteAccount
    {
        public string Token { get; set; }
        public string Secret { get; set; }
        public List<string> StoreDocumentStateIds { get; set; } = new List<string>();
    }

    public class SiteSettings
    {
        public List<SiteAccount> Accounts { get; set; } = new List<SiteAccount>();
        public List<DocumentStateDto> DocumentStates { get; set; } = new List<DocumentStateDto>();
        public HeadlessSaveToJaldaLinClientConfigurationDto ClientConfiguration { get; set; }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];

            if (!options.TryGetValue("urls", out var urls) || !options.TryGetValue("settings", out var settingsPath) || !options.TryGetValue("store", out var storeFolder))
            {
                Console.Error.WriteLine("Usage: DocumentSite.exe --urls http://localhost:PORT/ --settings SETTINGS.json --store FOLDER");
                return 2;
            }

            var settings = JsonConvert.DeserializeObject<SiteSettings>(File.ReadAllText(settingsPath));
            Directory.CreateDirectory(storeFolder);

            var listener = new HttpListener();
            foreach (var url in urls.Split(';'))
                listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Console.WriteLine($"Document site listening on {urls}, storing into {Path.GetFullPath(storeFolder)}");

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    var (status, answer) = Answer(settings, storeFolder, context.Request);
                    // The whole request is read before anything is answered, so that a refusal reaches the client.
                    context.Request.InputStream.CopyTo(Stream.Null);
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
                    Send(context.Response, status, answer);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try
                    {
                        Send(context.Response, 500, Failure(ex.Message));
                    }
                    catch (Exception)
                    {
                        // The client is gone.
                        context.Response.Abort();
                    }
                }
            }
        }

        private static (int, JObject) Answer(SiteSettings settings, string storeFolder, HttpListenerRequest request)
        {
            var account = settings.Accounts.FirstOrDefault(candidate =>
                candidate.Token == request.Headers["X-Api-Token"] && candidate.Secret == request.Headers["X-Api-Secret"]);
            if (account == null)
                return (401, Failure("The token or the secret is not valid"));

            var resource = request.Url.AbsolutePath.TrimEnd('/');
            resource = resource.Substring(resource.LastIndexOf("/api/", StringComparison.OrdinalIgnoreCase) + 5);

            switch (request.HttpMethod + " " + resource)
            {
                case "GET HeadlessSaveToJaldaLinClientConfiguration":
                    return (200, Success(settings.ClientConfiguration));

                case "POST DocumentState/search":
                    var search = JsonConvert.DeserializeObject<DocumentStateSearchDto>(ReadBody(request));
                    var found = search.AccessRights == DocumentAccessRightFlags.StoreDocumentFull
                        ? StorableStates(settings, account).ToList()
                        : new List<DocumentStateDto>();
                    return (200, Success(new { Items = found }));

                case "POST DocumentFile":
                    var document = JsonConvert.DeserializeObject<DocumentFileDto>(request.QueryString["request"] ?? "{}");
                    var documentState = StorableStates(settings, account).FirstOrDefault(state => state.DocumentStateId == document.DocumentStateId);
                    if (documentState == null)
                        return (400, Rejection($"The document state '{document.DocumentStateId}' is unknown or not permitted"));

                    var fileName = Path.GetFileName(request.QueryString["fileName"] ?? "document");
                    var stored = Store(Path.Combine(storeFolder, documentState.DocumentStateId), fileName, request);
                    Console.WriteLine($"Stored '{stored}' as {documentState.Name}");
                    return (200, Success(null));

                default:
                    return (404, Failure($"Unknown resource '{request.HttpMethod} {resource}'"));
            }
        }

        private static IEnumerable<DocumentStateDto> StorableStates(SiteSettings settings, SiteAccount account)
        {
            return settings.DocumentStates.Where(state => account.StoreDocumentStateIds.Contains(state.DocumentStateId));
        }

        /// <summary>
        /// Keeps the document only when everything that the request declared has arrived.
        /// </summary>
        private static string Store(string folder, string fileName, HttpListenerRequest request)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            for (var attempt = 1; File.Exists(path); attempt++)
                path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)} ({attempt}){Path.GetExtension(fileName)}");

            try
            {
                using (var file = File.Create(path))
                {
                    request.InputStream.CopyTo(file);
                    if (file.Length != request.ContentLength64)
                        throw new IOException($"The request was cut off: {file.Length} of {request.ContentLength64} bytes arrived");
                }
            }
            catch (Exception)
            {
                File.Delete(path);
                throw;
            }

            return path;
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static JObject Success(object data) => new JObject { ["Data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data) };

        private static JObject Failure(string message) => new JObject { ["Errors"] = new JArray(new JObject { ["Message"] = message }) };

        private static JObject Rejection(string message) => new JObject
        {
            ["Errors"] = new JArray(new JObject
            {
                ["Message"] = "The document was rejected",
                ["ValidationRules"] = new JArray(new JObject { ["Message"] = message })
            })
        };

        private static void Send(HttpListenerResponse response, int status, JObject answer)
        {
            var body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.OutputStream.Close();
        }
    }
}
