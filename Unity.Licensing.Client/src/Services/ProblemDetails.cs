/*
 * Holds the fields of an HTTP problem details body, which error responses are deserialized into
 * for logging.
 */
using System;

namespace Unity.Licensing.Client.Services
{
    internal class ProblemDetails
    {
        public string Type { get; set; }
        public string Title { get; set; }
        public int Status { get; set; }
        public string Detail { get; set; }
        public string Instance { get; set; }
    }
}
