using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Jalnovik.DevTools.AspNetCore.Tests;

/// <summary>
/// The example host as the program joins it, with a bearer signing key and a log collector added.
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>
{
    private const string Issuer = "tests";
    private static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);

    public FakeLogCollector Logs => Services.GetFakeLogCollector();

    public string CreateToken() => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = Issuer,
        Audience = Issuer,
        Expires = DateTime.UtcNow.AddMinutes(5),
        SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(SigningKey), SecurityAlgorithms.HmacSha256)
    });

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Authentication:Schemes:Bearer:ValidIssuer", Issuer);
        builder.UseSetting("Authentication:Schemes:Bearer:ValidAudiences:0", Issuer);
        builder.UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Issuer", Issuer);
        builder.UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Value", Convert.ToBase64String(SigningKey));
        builder.UseSetting("Logging:LogLevel:Jalnovik", "Trace");
        builder.ConfigureLogging(logging => logging.AddFakeLogging());
    }
}

/// <summary>One host for every test class; the tests run one after another, as the OData list is shared.</summary>
[CollectionDefinition(nameof(ExampleHost))]
public sealed class ExampleHostCollection : ICollectionFixture<ExampleHost>;
