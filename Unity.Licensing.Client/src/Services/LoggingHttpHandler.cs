/*
 * Wraps an inner HTTP handler to log each request at debug level and each response by its outcome:
 * successes as debug, failures as warnings, and transport exceptions as errors before they are
 * rethrown. The logger is named after the type argument, so each consumer gets its own request
 * log.
 */
using System.Net.Http;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Unity.Licensing.Client.Configuration;

namespace Unity.Licensing.Client.Services
{
    public class LoggingHttpHandler<TConsumer> : DelegatingHandler
    {
        private const string k_ProblemMediaType = "application/problem+json";

        /// <summary>
        /// Static per closed generic type, so each TConsumer has its own logger.
        /// </summary>
        private static readonly ILog k_Log = LogManager.GetLogger(Constants.LoggingRepository, GetLoggerName());

        public LoggingHttpHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
          System.Threading.CancellationToken cancellationToken)
        {
            // Formatted before sending so the exception log can name the request as well.
            var formattedRequest = FormatRequest(request);

            HttpResponseMessage response;
            try
            {
                k_Log.Debug($"Sending request: {formattedRequest}");

                response = await base.SendAsync(request, cancellationToken)
                  .ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                k_Log.Error($"/!\\ Exception caught while sending request: {formattedRequest}", ex);
                // Rethrown so callers see the same failure; no response is logged in this case.
                throw;
            }

            if (response.IsSuccessStatusCode)
            {
                k_Log.Debug($"Handled response: {DefaultFormatResponse(response)} from request: {formattedRequest}");
            }
            else
            {
                // Falls back to status code and reason phrase when the body is not a problem
                // document or lacks a title or detail.
                var unsuccessfulFormattedResponse = await FormatUnsuccessfulResponse(response);

                k_Log.Warn($"Handled response: {unsuccessfulFormattedResponse ?? DefaultFormatResponse(response)} from request: {formattedRequest}");
            }

            return response;
        }

        internal static string GetLoggerName()
        {
            // Example: a consumer type A.B.Client logs under A.B.Client.HttpRequests.
            return $"{typeof(TConsumer).FullName}.HttpRequests";
        }

        private string FormatRequest(HttpRequestMessage request)
        {
            return $"[{request.Method} | {request.RequestUri}]";
        }

        private string DefaultFormatResponse(HttpResponseMessage response)
        {
            return $"[{response.StatusCode} | {response.ReasonPhrase}]";
        }

        private async Task<string> FormatUnsuccessfulResponse(HttpResponseMessage response)
        {
            // Only bodies typed as problem JSON are read and parsed.
            if (response.Content?.Headers.ContentType?.MediaType == k_ProblemMediaType)
            {
                var responseJsonString = await response.Content.ReadAsStringAsync();
                try
                {
                    // Malformed JSON is ignored, and the caller uses the default format; an empty
                    // or null body deserializes to null and is ignored the same way.
                    var problem = JsonConvert.DeserializeObject<ProblemDetails>(responseJsonString);
                    // Both Title and Detail must be present; a body with only one of them is not
                    // used.
                    if (problem != null && !string.IsNullOrWhiteSpace(problem.Title) && !string.IsNullOrWhiteSpace(problem.Detail))
                    {
                        return $"[{response.StatusCode} | [Problem detail: Title: {problem.Title}, Detail: {problem.Detail}]]";
                    }
                }
                catch (JsonException) { }
            }

            return null;
        }
    }
}
