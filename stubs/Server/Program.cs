// Stand-in for the identity and e-signature server that the application's trustedx* settings
// point at, which can't be had here. It answers only what the application calls: the OAuth 2.0
// authorization page, the token endpoints, userinfo and logout, and the upload, signer process,
// signer page and content of documents. It keeps everything in memory and does not sign: the
// content of a document is the bytes that were uploaded.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string clientId = app.Configuration["ClientId"];
string clientSecret = app.Configuration["ClientSecret"];

var codigos = new ConcurrentDictionary<string, Codigo>();
var tokens = new ConcurrentDictionary<string, Usuario>();
var documentos = new ConcurrentDictionary<string, byte[]>();
// Signer processes by the id of their pending task, which is what the signer's page is given.
var procesos = new ConcurrentDictionary<string, Proceso>();

string Nuevo() => Guid.NewGuid().ToString("N");

// The user of a valid Bearer token, or null.
Usuario Portador(HttpRequest request)
{
    string cabecera = request.Headers.Authorization.ToString();
    if (cabecera.StartsWith("Bearer ") && tokens.TryGetValue(cabecera.Substring(7), out Usuario usuario))
    {
        return usuario;
    }
    return null;
}

bool ClienteValido(HttpRequest request)
{
    string cabecera = request.Headers.Authorization.ToString();
    if (!cabecera.StartsWith("Basic "))
    {
        return false;
    }
    try
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(cabecera.Substring(6))) == clientId + ":" + clientSecret;
    }
    catch (FormatException)
    {
        return false;
    }
}

// Keeps the bytes of an uploaded document under a new id.
async Task<string> Guardar(IFormFile documento)
{
    string id = Nuevo();
    using (var memoria = new MemoryStream())
    {
        await documento.CopyToAsync(memoria);
        documentos[id] = memoria.ToArray();
    }
    return id;
}

IResult ErrorOAuth(string error, string descripcion) =>
    Results.Json(new { error, error_description = descripcion }, statusCode: 400);

// The authorization page: asks for a user name, with Accept and Cancel.
app.MapGet("/authserver/oauth", (HttpRequest request) =>
{
    var q = request.Query;
    if (q["client_id"] != clientId || q["response_type"] != "code" || string.IsNullOrEmpty(q["redirect_uri"]))
    {
        return ErrorOAuth("invalid_request", "unknown client, response_type or redirect_uri");
    }
    string Oculto(string nombre) =>
        $"<input type=\"hidden\" name=\"{nombre}\" value=\"{System.Net.WebUtility.HtmlEncode(q[nombre])}\">";
    string html = "<!DOCTYPE html><html><body><form method=\"post\" action=\"/authserver/oauth\">"
        + Oculto("redirect_uri") + Oculto("state") + Oculto("scope") + Oculto("acr_values")
        + "<label>Usuario <input name=\"usuario\"></label>"
        + "<button name=\"boton\" value=\"accept\">Aceptar</button>"
        + "<button name=\"boton\" value=\"cancel\">Cancelar</button></form></body></html>";
    return Results.Content(html, "text/html");
});

app.MapPost("/authserver/oauth", (HttpRequest request) =>
{
    var f = request.Form;
    var parametros = new Dictionary<string, string> { ["state"] = f["state"] };
    if (f["boton"] == "accept" && !string.IsNullOrEmpty(f["usuario"]))
    {
        string codigo = Nuevo();
        codigos[codigo] = new Codigo(new Usuario(f["usuario"], f["scope"], f["acr_values"]), f["redirect_uri"]);
        parametros["code"] = codigo;
    }
    else
    {
        parametros["error"] = "access_denied";
    }
    return Results.Redirect(QueryHelpers.AddQueryString(f["redirect_uri"], parametros));
});

// One token endpoint for sign-in (authorization_code) and for signing (client_credentials).
IResult Token(HttpRequest request)
{
    if (!ClienteValido(request))
    {
        return ErrorOAuth("invalid_client", "wrong client credentials");
    }
    var f = request.Form;
    Usuario usuario;
    if (f["grant_type"] == "authorization_code")
    {
        if (!codigos.TryRemove(f["code"].ToString(), out Codigo codigo) || codigo.RedirectUri != f["redirect_uri"])
        {
            return ErrorOAuth("invalid_grant", "unknown code or redirect_uri");
        }
        usuario = codigo.Usuario;
    }
    else if (f["grant_type"] == "client_credentials")
    {
        usuario = new Usuario(clientId, f["scope"], null);
    }
    else
    {
        return ErrorOAuth("unsupported_grant_type", "unsupported grant_type");
    }
    string token = Nuevo();
    tokens[token] = usuario;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, scope = usuario.Scope });
}
app.MapPost("/authserver/oauth/token", Token);
app.MapPost("/signserver/oauth/token", Token);

app.MapGet("/resources/openid/v1/users/me", (HttpRequest request) =>
{
    Usuario usuario = Portador(request);
    if (usuario == null)
    {
        return Results.Unauthorized();
    }
    return Results.Json(new
    {
        sub = usuario.Nombre,
        name = usuario.Nombre,
        given_name = usuario.Nombre,
        email = usuario.Nombre + "@localhost",
        acr = usuario.Acr,
        amr = new[] { "password" },
        authn_details = new { authnFlow = usuario.Acr, authnLevel = "1", directSso = "false", targetAcr = usuario.Acr }
    });
});

app.MapGet("/idp/logout", (string redirect_uri) => Results.Redirect(redirect_uri));

const string esign = "/resources/esignsp/v2";
string Base(HttpRequest request) => request.Scheme + "://" + request.Host + esign;

app.MapPost(esign + "/documents", async (HttpRequest request) =>
{
    if (Portador(request) == null)
    {
        return Results.Unauthorized();
    }
    IFormFile documento = (await request.ReadFormAsync()).Files["document"];
    if (documento == null)
    {
        return Results.BadRequest(new { error = "missing document" });
    }
    return Results.Json(new { id = await Guardar(documento) }, statusCode: 201);
});

// Takes the process as a JSON body naming uploaded documents, or as multipart with "process"
// and the "document" to sign.
app.MapPost(esign + "/signer_processes", async (HttpRequest request) =>
{
    if (Portador(request) == null)
    {
        return Results.Unauthorized();
    }
    JsonNode proceso;
    var ids = new List<string>();
    try
    {
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            proceso = JsonNode.Parse(form["process"].ToString());
            IFormFile documento = form.Files["document"];
            if (documento == null)
            {
                return Results.BadRequest(new { error = "missing document" });
            }
            ids.Add(await Guardar(documento));
        }
        else
        {
            proceso = await JsonNode.ParseAsync(request.Body);
            foreach (JsonNode documento in proceso?["documents"] as JsonArray ?? new JsonArray())
            {
                ids.Add((string)documento?["id"]);
            }
        }
    }
    catch (Exception e) when (e is JsonException || e is InvalidOperationException)
    {
        return Results.BadRequest(new { error = "invalid process" });
    }
    if (ids.Count == 0 || ids.Any(id => id == null || !documentos.ContainsKey(id)))
    {
        return Results.BadRequest(new { error = "unknown document" });
    }
    string idProceso = Nuevo();
    string tarea = Nuevo();
    procesos[tarea] = new Proceso((string)proceso?["finish_callback_url"], ids);
    string raiz = Base(request);
    return Results.Json(new
    {
        process_type = (string)proceso?["process_type"],
        id = idProceso,
        self = raiz + "/signer_processes/" + idProceso,
        tasks = new { pending = new[] { new { type = "sign", id = tarea, url = raiz + "/tasks/" + tarea } } },
        documents = ids.Select(id => new { url = raiz + "/documents/" + id, content = raiz + "/documents/" + id + "/content" })
    }, statusCode: 201);
});

// Stands for the signer's page, which the browser opens: the process is done at once.
app.MapGet(esign + "/tasks/{tarea}", (string tarea) =>
{
    if (!procesos.TryGetValue(tarea, out Proceso proceso))
    {
        return Results.NotFound();
    }
    proceso.Terminado = true;
    return Results.Redirect(QueryHelpers.AddQueryString(proceso.FinishCallbackUrl, "status", "finished"));
});

app.MapGet(esign + "/documents/{id}/content", (string id, HttpRequest request) =>
{
    if (Portador(request) == null)
    {
        return Results.Unauthorized();
    }
    if (!documentos.TryGetValue(id, out byte[] contenido))
    {
        return Results.NotFound();
    }
    if (!procesos.Values.Any(p => p.Terminado && p.Documentos.Contains(id)))
    {
        return Results.Conflict(new { error = "the signer process is not finished" });
    }
    return Results.Bytes(contenido, "application/pdf");
});

app.Run();

record Usuario(string Nombre, string Scope, string Acr);

record Codigo(Usuario Usuario, string RedirectUri);

class Proceso
{
    public Proceso(string finishCallbackUrl, List<string> documentos)
    {
        this.FinishCallbackUrl = finishCallbackUrl;
        this.Documentos = documentos;
    }

    public string FinishCallbackUrl { get; }
    public List<string> Documentos { get; }
    public bool Terminado { get; set; }
}
