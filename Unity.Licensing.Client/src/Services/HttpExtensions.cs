/*
 * Helpers that serialize request objects into UTF-8 JSON content and read JSON or problem+json
 * responses; both use shared serializer settings that omit null values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services
{
    public static class HttpExtensions
    {
        private const string k_ApplicationJsonContentType = "application/json";
        private const string k_ApplicationProblemJsonContentType = "application/problem+json";

        /// <summary>
        /// NullValueHandling.Ignore leaves out null properties when serializing and skips null
        /// values when deserializing.
        /// </summary>
        private static readonly JsonSerializerSettings k_JsonSettings = new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore};

        private static readonly HashSet<string> k_SupportedTypes = new HashSet<string>{ k_ApplicationJsonContentType, k_ApplicationProblemJsonContentType };

        public static HttpContent CreateJsonRequestContent<TRequest>(TRequest request)
        {
            return new StringContent(
                content: JsonConvert.SerializeObject(request, k_JsonSettings),
                encoding: Encoding.UTF8,
                mediaType: k_ApplicationJsonContentType);
        }

        public static async Task<TResponse> ReadAsAsync<TResponse>(this HttpContent content) where TResponse : class
        {
            // Content that is null, has no Content-Type or has another media type yields null
            // without reading the body; the set compares media types with ordinal, case-sensitive
            // matching.
            if (content == null || !k_SupportedTypes.Contains(content.Headers.ContentType?.MediaType))
            {
                return default(TResponse);
            }

            string responseText = await content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<TResponse>(responseText, k_JsonSettings);
        }
    }
}
