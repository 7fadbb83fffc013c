// Stand-in for the servers the uploader talks to, for this machine only (not the real services):
// a plain OpenID Connect sign-in server, the Map2Plan API and the file storage behind its upload URLs.
// Start: dotnet run --project stubs -- --urls http://127.0.0.1:5100 --data stubs/data.json --storage <folder>
// The user, domain settings, projects and tools come from the data file; file entries live in memory,
// uploaded bytes in the storage folder.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var issuer = builder.Configuration["urls"]!.Split(';')[0].TrimEnd('/');
var data = JsonNode.Parse(File.ReadAllText(builder.Configuration["data"]!))!;
var storage = Directory.CreateDirectory(builder.Configuration["storage"]!).FullName;
var user = data["User"]!;
var projects = data["Projects"].Deserialize<List<Project>>()!;

var rsa = RSA.Create(2048);
var signingKey = new RsaSecurityKey(rsa) { KeyId = Guid.NewGuid().ToString("N") };
var codes = new ConcurrentDictionary<string, (string ClientId, string? Nonce)>();
var accessTokens = new ConcurrentDictionary<string, bool>();
var files = new ConcurrentDictionary<Guid, FileEntry>();

string Token(string? audience, IEnumerable<Claim> claims) => new JwtSecurityTokenHandler().WriteToken(
    new JwtSecurityToken(issuer, audience, claims.Append(new Claim("sub", user["Sub"]!.ToString())),
        DateTime.UtcNow, DateTime.UtcNow.AddHours(1), new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256)));

bool Authorized(HttpContext context) =>
    context.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
    && accessTokens.ContainsKey(header["Bearer ".Length..]);

IResult Error(int status, string code) => Results.Json(
    new { errors = new[] { new { code, error = code, data = (object?)null } } }, statusCode: status);

string StoredPath(Guid id, string name) => Path.Combine(storage, id.ToString(), Path.GetFileName(name));

// Sign-in
app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = issuer,
    ["authorization_endpoint"] = $"{issuer}/connect/authorize",
    ["token_endpoint"] = $"{issuer}/connect/token",
    ["userinfo_endpoint"] = $"{issuer}/connect/userinfo",
    ["end_session_endpoint"] = $"{issuer}/connect/endsession",
    ["jwks_uri"] = $"{issuer}/.well-known/jwks",
    ["response_types_supported"] = new[] { "code" },
    ["subject_types_supported"] = new[] { "public" },
    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
    ["code_challenge_methods_supported"] = new[] { "S256" }
}));

app.MapGet("/.well-known/jwks", () =>
{
    var parameters = rsa.ExportParameters(false);
    return Results.Json(new
    {
        keys = new[]
        {
            new
            {
                kty = "RSA", use = "sig", alg = "RS256", kid = signingKey.KeyId,
                n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent)
            }
        }
    });
});

// In this stub the code is issued at once for the single user in the data file, with no sign-in
// page and no check of redirect_uri. An OpenID Connect provider authenticates the user first and
// accepts only registered redirect URIs.
app.MapGet("/connect/authorize", (string client_id, string redirect_uri, string state, string? nonce) =>
{
    var code = Guid.NewGuid().ToString("N");
    codes[code] = (client_id, nonce);
    return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state)}");
});

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    // Only grant_type and the code are checked here. The code_verifier is ignored, unlike an
    // OpenID Connect server advertising S256, which verifies it against the earlier
    // code_challenge. Refresh_token grants get invalid_grant.
    if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var grant))
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

    var name = new Claim("name", user["Name"]!.ToString());
    var accessToken = Token("map2plan-api", [name]);
    accessTokens[accessToken] = true;
    var identityClaims = grant.Nonce is null ? [name] : new[] { name, new Claim("nonce", grant.Nonce) };
    return Results.Json(new
    {
        access_token = accessToken,
        id_token = Token(grant.ClientId, identityClaims),
        refresh_token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        token_type = "Bearer",
        expires_in = 3600
    });
});

app.MapGet("/connect/userinfo", (HttpContext context) => Authorized(context)
    ? Results.Json(new { sub = user["Sub"]!.ToString(), name = user["Name"]!.ToString() })
    : Results.Unauthorized());

app.MapGet("/connect/endsession", (string? post_logout_redirect_uri) =>
    post_logout_redirect_uri is null ? Results.Ok() : Results.Redirect(post_logout_redirect_uri));

// Map2Plan API
var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
    Authorized(context.HttpContext) ? await next(context) : Results.Unauthorized());

api.MapGet("/domainsettings", () => Results.Json(data["DomainSettings"]));
api.MapGet("/projects", () => Results.Json(new JsonObject
{
    ["@odata.context"] = $"{issuer}/api/$metadata#Projects", ["value"] = data["Projects"]!.DeepClone()
}));
api.MapGet("/tools", () => Results.Json(new JsonObject
{
    ["@odata.context"] = $"{issuer}/api/$metadata#Tools", ["value"] = data["Tools"]!.DeepClone()
}));

IResult CreateFile(Guid? projectId, FileEntry file)
{
    var project = projectId.HasValue
        ? projects.FirstOrDefault(p => p.Id == projectId)
        : projects.FirstOrDefault(p => file.RecordedDate?.Date is { } date && p.StartDate.Date <= date && date <= p.EndDate.Date);
    if (project is null)
        return projectId.HasValue ? Error(404, "ProjectNotFoundException") : Error(400, "FileNotInFlightLogsException");
    if (files.Values.Any(f => f.Confirmed && f.ProjectId == project.Id && f.Name == file.Name && f.ContentLength == file.ContentLength))
        return Error(409, "FileDuplicateException");

    files[file.Id] = file with { ProjectId = project.Id };
    var isImage = file.MimeType?.StartsWith("image") ?? false;
    string Url(string name) => $"{issuer}/storage/{file.Id}/{Uri.EscapeDataString(Path.GetFileName(name))}";
    return Results.Json(new
    {
        Id = file.Id.ToString(),
        UploadUrl = Url(file.Name),
        file.MimeType,
        ThumbnailSmallUploadUrl = isImage ? Url("Small-Thumbnail.jpg") : null,
        ThumbnailMediumUploadUrl = isImage ? Url("Medium-Thumbnail.jpg") : null,
        ThumbnailLargeUploadUrl = isImage ? Url("Large-Thumbnail.jpg") : null,
        ProjectId = project.Id
    });
}

api.MapPost("/projects/{projectId:guid}/files", (Guid projectId, FileEntry file) => CreateFile(projectId, file));
api.MapPost("/files", (FileEntry file) => CreateFile(null, file));

api.MapGet("/projects/{projectId:guid}/files/{fileId:guid}/validate", (Guid projectId, Guid fileId, string md5) =>
{
    if (!files.TryGetValue(fileId, out var file) || file.ProjectId != projectId)
        return Error(404, "FileNotFoundException");
    var path = StoredPath(fileId, file.Name);
    var valid = File.Exists(path) && Convert.ToBase64String(MD5.HashData(File.ReadAllBytes(path))) == md5;
    if (valid)
        files[fileId] = file with { Confirmed = true };
    return Results.Json(new JsonObject { ["@odata.context"] = $"{issuer}/api/$metadata#Edm.Boolean", ["value"] = valid });
});

api.MapDelete("/files/{id:guid}", (Guid id) =>
{
    if (!files.TryRemove(id, out _))
        return Error(404, "FileNotFoundException");
    if (Directory.Exists(Path.Combine(storage, id.ToString())))
        Directory.Delete(Path.Combine(storage, id.ToString()), true);
    return Results.NoContent();
});

// Storage
app.MapPut("/storage/{id:guid}/{name}", async (Guid id, string name, HttpRequest request) =>
{
    if (!files.ContainsKey(id))
        return Results.NotFound();
    Directory.CreateDirectory(Path.Combine(storage, id.ToString()));
    await using var stream = File.Create(StoredPath(id, name));
    await request.Body.CopyToAsync(stream);
    return Results.Created();
});

app.Run();

record Project(Guid Id, string Name, DateTime StartDate, DateTime EndDate);

record FileEntry(Guid Id, string Name, long ContentLength, string? MimeType, DateTimeOffset? RecordedDate)
{
    public Guid ProjectId { get; init; }
    public bool Confirmed { get; init; }
}
