// Stand-in for the app's sign-in service: an authentication handler that signs every request in as
// the user named in the settings (SignIn:UserId, and SignIn:Permissions, a list such as
// "Product.view Product.create"), so that user id and permission checks read real claims.
// With no SignIn:UserId the request stays anonymous.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RalraTra.Stubs.SignIn;

public class SignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "SignIn";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var userId = configuration["SignIn:UserId"];
        if (string.IsNullOrEmpty(userId)) return Task.FromResult(AuthenticateResult.NoResult());

        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, userId) };
        foreach (var permission in (configuration["SignIn:Permissions"] ?? string.Empty).Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
            claims.Add(new Claim("permission", permission));

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}
