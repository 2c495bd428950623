/*
 * Carries the outcome of one license request: success and allow flags, a transient-failure marker,
 * an optional status code, error text and the parsed server payload.
 */
namespace AlnoRex.Licensing;

public sealed class ArcLicenseClientResult
{
public bool IsSuccess { get; set; }

public bool IsAllowed { get; set; }

public bool IsTransientFailure { get; set; }

public int? StatusCode { get; set; }

public string ErrorType { get; set; } = string.Empty;

public string Message { get; set; } = string.Empty;

public ArcLicenseServerResponse? Payload { get; set; }
}
