/*
 * Exception that carries the HTTP status code of a failed request along with its message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Milerex.Launcher.Api;

public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode status, string message) : base(message)
    {
        Status = status;
    }

    public HttpStatusCode Status { get; }
}
