using System.Text.Json.Nodes;

namespace Renlato.Windows.Platform;

/// <summary>A platform or local failure: the platform's error code (text via <see cref="Strings.ErrorKey"/>) and the HTTP status (0 when local).</summary>
public sealed class PlatformException(string code, int httpStatus = 0) : Exception(code)
{
    /// <summary>
    /// The code is also the exception message.
    /// </summary>
    public string Code { get; } = code;

    /// <summary>
    /// The status is 0 for local errors such as "network" and "code_format".
    /// </summary>
    public int HttpStatus { get; } = httpStatus;

    /// <summary>The error body's <c>details</c> object; for a rejected access code, <c>details.error</c> is the server's text.</summary>
    public JsonObject? Details { get; init; }

    /// <summary>The <c>Retry-After</c> of a <c>rate_limit</c> answer, in seconds.</summary>
    public int? RetryAfterSeconds { get; init; }

    /// <summary>True when the platform refused the access code itself.</summary>
    public bool IsCodeRejection => Code is "code_invalid" or "code_in_use" or "wrong_platform" or "code_replaced" or "onboarding_done";
}
