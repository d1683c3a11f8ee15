// Stand-in for the maker's JaldaLin web client (not available here): talks JSON over HTTP to the document site.
// Wire format shared with stubs/DocumentSite: the resource is the DTO type's name without "Dto"; GET {base}{resource}
// reads, POST {base}{resource}/search searches, POST {base}{resource}?request={json}&fileName={name} sends a file as the
// body. Every request carries X-Api-Token and X-Api-Secret. Answers are {"Data": ..., "Errors": [...]}, where an
// error with "ValidationRules" is a validation error.
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using JaldaLin.Application.WebApi.Events;
using JaldaLin.Validations.Errors;
using JaldaLin.Validations.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JaldaLin.Application.WebApi.Events
{
    public enum WebApiClientRequestStatus
    {
        Sending,
        Completed,
        Failed
    }

    public class WebApiClientRequestProgressReport
    {
        public WebApiClientRequestStatus Status { get; set; }
        public bool IsCompleted { get; set; }
        public string ErrorMessage { get; set; }
    }
}

namespace JaldaLin.Application.WebApi
{
    public class WebApiClientConfiguration
    {
        public WebApiClientConfiguration(Uri baseUri, Version apiVersion)
        {
            BaseUri = baseUri;
            ApiVersion = apiVersion;
        }

        public Uri BaseUri { get; }
        public Version ApiVersion { get; }
        public string ApplicationName { get; set; }
        public Version ApplicationVersion { get; set; }
        public NetworkCredential Credentials { get; set; }
        public string AuthenticationSecret { get; set; }
    }

    public class SearchResult<T>
    {
        public List<T> Items { get; set; } = new List<T>();
    }

    public class WebApiRequestOptions
    {
        internal Stream FileStream { get; private set; }
        internal string FileName { get; private set; }
        internal CancellationToken CancellationToken { get; private set; }
        internal Func<WebApiClientRequestProgressReport, Task> ProgressCallback { get; private set; }

        public WebApiRequestOptions WithFileUpload(Stream fileStream, string fileName)
        {
            FileStream = fileStream;
            FileName = fileName;
            return this;
        }

        public WebApiRequestOptions WithCancellationToken(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            return this;
        }

        public WebApiRequestOptions WithProgressUpdate(Func<WebApiClientRequestProgressReport, Task> progressCallback)
        {
            ProgressCallback = progressCallback;
            return this;
        }
    }

    /// <summary>
    /// Sends the caller's stream without closing it: the caller still moves the file afterwards.
    /// </summary>
    internal class FileUploadContent : HttpContent
    {
        private readonly Stream _stream;

        public FileUploadContent(Stream stream)
        {
            _stream = stream;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) => _stream.CopyToAsync(stream);

        protected override bool TryComputeLength(out long length)
        {
            length = _stream.Length - _stream.Position;
            return true;
        }
    }

    /// <summary>
    /// A site that answers with errors gives a failed result; a site that can't be reached throws.
    /// </summary>
    public class WebApiClient : IDisposable
    {
        private readonly WebApiClientConfiguration _configuration;
        private readonly HttpClient _httpClient;

        public WebApiClient(WebApiClientConfiguration configuration)
        {
            _configuration = configuration;
            _httpClient = new HttpClient();
        }

        public async Task<OperationResult<T>> GetAsync<T>()
        {
            using (var request = CreateRequest(HttpMethod.Get, ResourceName(typeof(T))))
                return await SendAsync<T>(request, CancellationToken.None).ConfigureAwait(false);
        }

        public async Task<OperationResult<SearchResult<T>>> SearchAsync<T>(object search)
        {
            using (var request = CreateRequest(HttpMethod.Post, ResourceName(typeof(T)) + "/search"))
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(search), Encoding.UTF8, "application/json");
                return await SendAsync<SearchResult<T>>(request, CancellationToken.None).ConfigureAwait(false);
            }
        }

        public async Task<OperationResult> CreateAsync<TRequest>(TRequest createRequest, Action<WebApiRequestOptions> configureOptions)
        {
            var options = new WebApiRequestOptions();
            configureOptions?.Invoke(options);

            var resource = ResourceName(typeof(TRequest)) + "?request=" + Uri.EscapeDataString(JsonConvert.SerializeObject(createRequest));
            if (options.FileName != null)
                resource += "&fileName=" + Uri.EscapeDataString(Path.GetFileName(options.FileName));

            using (var request = CreateRequest(HttpMethod.Post, resource))
            {
                request.Content = new FileUploadContent(options.FileStream ?? new MemoryStream());
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                await ReportAsync(options, WebApiClientRequestStatus.Sending, null).ConfigureAwait(false);
                try
                {
                    var result = await SendAsync<object>(request, options.CancellationToken).ConfigureAwait(false);
                    await ReportAsync(options, result.Success ? WebApiClientRequestStatus.Completed : WebApiClientRequestStatus.Failed,
                        result.Errors.FirstOrDefault()?.Message).ConfigureAwait(false);
                    return result;
                }
                catch (Exception ex)
                {
                    await ReportAsync(options, WebApiClientRequestStatus.Failed, ex.Message).ConfigureAwait(false);
                    throw;
                }
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private static string ResourceName(Type type)
        {
            var name = type.Name;
            return name.EndsWith("Dto", StringComparison.Ordinal) ? name.Substring(0, name.Length - 3) : name;
        }

        private static Task ReportAsync(WebApiRequestOptions options, WebApiClientRequestStatus status, string errorMessage)
        {
            return options.ProgressCallback?.Invoke(new WebApiClientRequestProgressReport
            {
                Status = status,
                IsCompleted = status != WebApiClientRequestStatus.Sending,
                ErrorMessage = errorMessage
            }) ?? Task.FromResult(0);
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string resource)
        {
            var request = new HttpRequestMessage(method, new Uri(_configuration.BaseUri, resource));
            request.Headers.Add("X-Api-Token", _configuration.Credentials?.Password ?? string.Empty);
            request.Headers.Add("X-Api-Secret", _configuration.AuthenticationSecret ?? string.Empty);
            request.Headers.Add("X-Api-Version", _configuration.ApiVersion?.ToString() ?? string.Empty);
            if (!string.IsNullOrEmpty(_configuration.ApplicationName))
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue(_configuration.ApplicationName, _configuration.ApplicationVersion?.ToString()));
            return request;
        }

        private async Task<OperationResult<T>> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var answer = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);

                var result = new OperationResult<T>();
                foreach (var error in answer["Errors"] as JArray ?? new JArray())
                    result.Errors.Add(error["ValidationRules"] is JArray ? error.ToObject<ValidationError>() : error.ToObject<Error>());

                if (response.IsSuccessStatusCode && result.Errors.Count == 0)
                {
                    result.Success = true;
                    result.Data = answer["Data"] is JToken data && data.Type != JTokenType.Null ? data.ToObject<T>() : default;
                }
                else if (result.Errors.Count == 0)
                {
                    result.Errors.Add(new Error { Message = $"The site answered {(int)response.StatusCode} {response.ReasonPhrase}" });
                }

                return result;
            }
        }
    }
}
