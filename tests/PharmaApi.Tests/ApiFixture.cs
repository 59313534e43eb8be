using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PharmaApi.Tests;

/// <summary>
/// Starts the real program once for all tests, against the PostgreSQL, MongoDB stand-in,
/// mosquitto and data-collection stand-in that run.sh started, and signs in as the seeded SuperAdmin.
/// </summary>
public class ApiFixture : IAsyncLifetime
{
    public const string AdminEmail = "superadmin@pharmaapi.local";
    public const string AdminPassword = "SuperAdmin@123";
    public static readonly string[] Keys = { "board-1", "bios-1", "cpu-1", "disk-1" };

    // Each run reads and writes its own MongoDB database, so readings of an earlier run never show.
    public WebApplicationFactory<Program> Factory { get; } = new WebApplicationFactory<Program>()
        .WithWebHostBuilder(builder => builder.UseSetting("MongoDb:DatabaseName", "PharmaApiTest" + DateTime.UtcNow.Ticks));
    public HttpClient Client { get; private set; }
    public string AdminToken { get; private set; }
    /// <summary>
    /// Reads the token without validating it; First throws if the token carries no "sub" claim.
    /// </summary>
    public string AdminId => new JwtSecurityTokenHandler().ReadJwtToken(AdminToken).Claims.First(c => c.Type == "sub").Value;

    public async Task InitializeAsync()
    {
        Client = Factory.CreateClient();
        // Runs once before any test of the "api" collection. Every call that passes no token is
        // sent with this admin token.
        AdminToken = await Login(AdminEmail, AdminPassword);
    }

    public Task DisposeAsync()
    {
        Factory.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the first 8 hex digits of a new Guid, e.g. "Role 3f9c01ab", so names stay distinct
    /// across tests that share the same tables.
    /// </summary>
    public static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N")[..8];

    public async Task<(HttpStatusCode Status, JObject Body)> Send(HttpMethod method, string url, object? body = null, string? token = null)
    {
        var request = new HttpRequestMessage(method, "api/" + url);
        // Only null falls back to the admin token. An empty string, as Login passes, sends no
        // admin credentials.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ?? AdminToken);
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }
        var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Bodies that don't start with "{" (arrays, plain text, empty) are wrapped under "raw" so
        // callers can still index the result.
        return (response.StatusCode, text.StartsWith("{") ? JObject.Parse(text) : new JObject { ["raw"] = text });
    }

    public async Task<JObject> Get(string url, string? token = null) => (await Send(HttpMethod.Get, url, null, token)).Body;

    public async Task<JObject> Post(string url, object body, string? token = null) => (await Send(HttpMethod.Post, url, body, token)).Body;

    public async Task<string> Login(string email, string password, string[]? keys = null)
    {
        // Key order is motherboard, BIOS, processor, hard drive; fewer than four keys throws.
        keys ??= Keys;
        var body = await Post("ApplicationUser/Login", new { Email = email, Password = password, MotherboardKey = keys[0], BiosKey = keys[1], ProcessorKey = keys[2], HardDriveKey = keys[3] }, "");
        // Throws with the whole response body so a failed login shows the server's message.
        return (string)body["accessToken"] ?? throw new InvalidOperationException(body.ToString());
    }

    /// <summary>
    /// Creates a user of the given Identity role through the API, gives it a new custom role that
    /// grants the given action ids (none when empty) and returns its token.
    /// </summary>
    public async Task<(string Id, string Token)> CreateUser(string role, params long[] actionIds)
    {
        var email = Guid.NewGuid().ToString("N")[..10] + "@test.local";
        var created = await Post("ApplicationUser/ApplicationUserCreateUpdate", new
        {
            Name = "User " + email, RoleName = role, Email = email, Password = "Passw0rd!", ConfirmPassword = "Passw0rd!",
            Country = "IN", State = "GJ", Address = "Street 1", PhoneNumberCode = "+91", PhoneNumber = 1234567, MobileNumberCode = "+91", MobileNumber = 7654321,
            MotherboardKey = Keys[0], BiosKey = Keys[1], ProcessorKey = Keys[2], HardDriveKey = Keys[3]
        });
        var id = (string)created["Id"] ?? throw new InvalidOperationException(created.ToString());
        if (actionIds.Length > 0)
        {
            var customRole = await Post("CustomRole/CustomRoleCreateUpdate", new { Name = Unique("Role"), AcionIds = actionIds });
            // "Data" of the custom role create response holds the new role's id.
            await Post("ApplicationUser/ApplicationUserCustomRolesCreateUpdate", new { ApplicationUserId = id, CustomRoleIds = new[] { (long)customRole["Data"] } });
        }
        // Logs in as the new user so the token reflects its own roles.
        return (id, await Login(email, "Passw0rd!"));
    }

    /// <summary>
    /// SHA-256 of the keys joined in order with no separator, as 64 lowercase hex digits.
    /// Reordering the keys changes the hash.
    /// </summary>
    public static string HardwareHash(string[] keys) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(keys)))).ToLowerInvariant();

    /// <summary>
    /// The caller owns and disposes the scope.
    /// </summary>
    public IServiceScope Scope() => Factory.Services.CreateScope();

    /// <summary>Reads documents back through the program's own IMongoDatabase.</summary>
    public List<T> Read<T>(string name, Expression<Func<T, bool>> filter) =>
        Factory.Services.GetRequiredService<IMongoDatabase>().GetCollection<T>(name).Find(filter).ToList();
}

/// <summary>
/// Test classes in this collection share one fixture and never run in parallel with each other.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture>
{
}
