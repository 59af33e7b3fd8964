using IdentityModel.Client;

namespace Porifera.Services;

/// <summary>
/// For a server behind a proxy that ends TLS: the server names itself with http while it is reached
/// with https, so the issuer and the endpoints are accepted when they match the authority but for
/// the scheme and a trailing slash.
/// </summary>
public class HerokuAuthorityValidationStrategy : IAuthorityValidationStrategy
{
    public AuthorityValidationResult IsIssuerNameValid(string issuerName, string expectedAuthority)
    {
        if (string.IsNullOrWhiteSpace(issuerName))
        {
            return AuthorityValidationResult.CreateError("Issuer name is missing");
        }

        return Normalise(issuerName) == Normalise(expectedAuthority)
            ? AuthorityValidationResult.SuccessResult
            : AuthorityValidationResult.CreateError($"Issuer name {issuerName} does not match the authority {expectedAuthority}");
    }

    public AuthorityValidationResult IsEndpointValid(string endpoint, IEnumerable<string> expectedAuthority)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return AuthorityValidationResult.CreateError("Endpoint is missing");
        }

        // An endpoint must lie under one of the authorities, so "https://host/x" is accepted for the
        // authority "http://host/" but "https://hostile/x" is not.
        var normalised = Normalise(endpoint) + "/";
        return expectedAuthority.Any(a => normalised.StartsWith(Normalise(a) + "/", StringComparison.OrdinalIgnoreCase))
            ? AuthorityValidationResult.SuccessResult
            : AuthorityValidationResult.CreateError($"Endpoint {endpoint} is not under the authority");
    }

    private static string Normalise(string url)
    {
        url = url.Trim().TrimEnd('/');
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "https://" + url[7..] : url;
    }
}
