// Stand-in for the servers that the library calls and that can't be had here: the provider's (PSC) OAuth,
// certificate and signing API (BLLGlobal.UrlVidas = <address>/v0/), its trusted services (UrlTrustedServices =
// <address>/: QR code and authorization poll), the update bucket (UrlBucket = <address>/bucket/, the files of the
// folder given with --bucket) and the update server (UrlAtualizacao = <address>/). It keeps its state in memory
// and makes each user's key and certificate on first sight. The user's phone is a stand-in too:
// POST stand-in/phone/approve/{jti} approves a pending authorization.
// Start: dotnet run --project stubs/PscServer -- --urls http://127.0.0.1:5080 --bucket <folder>
using BLL;
using INFO;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Numerics;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PscServer;

/// <summary>
/// Chains the OAuth steps through in-memory dictionaries. Registration fills aplicacoes. Authorize
/// checks S256 PKCE and the scope (signature_session needs a positive lifetime), creates the user
/// on first sight and files the request under its JWT id. Approval assigns a code and indexes it in
/// codigos. The token exchange removes the code, so it works once, checks the secret and the
/// verifier, and issues a bearer token that expires after the lifetime or 300 seconds. The signing
/// and encryption endpoints require that token, and a single_signature token signs only once. The
/// update endpoints call the library's own BLL.
/// </summary>
public static class Servidor
{
    private record Aplicacao(string ClientSecret, string Nome);
    private record Usuario(RSA Chave, X509Certificate2 Certificado, string Alias);
    private class Autorizacao
    {
        public string ClientId, LoginHint, Escopo, CodeChallenge, Token, Codigo;
        public int TempoValidade;
    }
    private class Acesso
    {
        public string LoginHint, Escopo;
        public DateTime Expira;
        public bool Usado;
    }

    public static Task Main(string[] args) => Criar(args).RunAsync();

    public static WebApplication Criar(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var bucket = app.Configuration["bucket"] ?? Directory.GetCurrentDirectory();
        var aplicacoes = new ConcurrentDictionary<string, Aplicacao>();
        var autorizacoes = new ConcurrentDictionary<string, Autorizacao>();
        var codigos = new ConcurrentDictionary<string, Autorizacao>();
        var acessos = new ConcurrentDictionary<string, Acesso>();
        var usuarios = new ConcurrentDictionary<string, Usuario>();
        var chaveJwt = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        string Aleatorio() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
        IResult Erro(string mensagem, int status) => Results.Json(mensagem, statusCode: status);
        async Task<JObject> Corpo(HttpRequest request) => JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());

        Usuario NovoUsuario(string loginHint)
        {
            var chave = RSA.Create(2048);
            var pedido = new CertificateRequest($"CN=USUARIO {loginHint}:{loginHint}", chave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new Usuario(chave, pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)), "cert-" + loginHint);
        }

        // The user behind the Bearer token, or null when the token is unknown or expired.
        Acesso AcessoValido(HttpRequest request)
        {
            var cabecalho = request.Headers.Authorization.ToString();
            return cabecalho.StartsWith("Bearer ") && acessos.TryGetValue(cabecalho.Substring(7), out var acesso) && acesso.Expira > DateTime.UtcNow ? acesso : null;
        }

        app.MapPost("v0/oauth/application/", async (HttpRequest request) =>
        {
            var corpo = await Corpo(request);
            var nome = (string)corpo["name"];
            if (string.IsNullOrWhiteSpace(nome) || corpo["redirect_uris"] is not JArray)
                return Erro("name e redirect_uris são obrigatórios", 400);
            var clientId = Guid.NewGuid().ToString();
            aplicacoes[clientId] = new Aplicacao(Aleatorio(), nome);
            return Results.Json(new { client_id = clientId, client_secret = aplicacoes[clientId].ClientSecret }, statusCode: 201);
        });

        app.MapGet("v0/oauth/authorize/", (HttpRequest request) =>
        {
            var q = request.Query;
            if (!aplicacoes.TryGetValue(q["client_id"].ToString(), out var aplicacao))
                return Erro("client_id desconhecido", 401);
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]) || string.IsNullOrEmpty(q["login_hint"]))
                return Erro("pedido de autorização inválido", 400);
            var escopo = q["scope"].ToString();
            var tempo = 0;
            if (escopo == "signature_session" ? !int.TryParse(q["lifetime"], out tempo) || tempo <= 0 : escopo != "single_signature")
                return Erro("scope ou lifetime inválido", 400);
            var jti = Guid.NewGuid().ToString();
            var jwt = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                claims: new[] { new Claim(JwtRegisteredClaimNames.Jti, jti), new Claim("applicationName", aplicacao.Nome) },
                expires: DateTime.UtcNow.AddMinutes(10), signingCredentials: new SigningCredentials(chaveJwt, SecurityAlgorithms.HmacSha256)));
            usuarios.GetOrAdd(q["login_hint"].ToString(), NovoUsuario);
            autorizacoes[jti] = new Autorizacao { ClientId = q["client_id"], LoginHint = q["login_hint"], Escopo = escopo, TempoValidade = tempo, CodeChallenge = q["code_challenge"], Token = jwt };
            return Results.Redirect($"/trusted-services/authorizations/?token={jwt}");
        });

        app.MapGet("trusted-services/authorizations/", (string token) =>
            autorizacoes.Values.Any(a => a.Token == token) ? Results.Json(new { status = "pending" }) : Erro("token desconhecido", 404));

        app.MapGet("trusted-services/authorizations/qrcodes", (string token) =>
        {
            if (!autorizacoes.Values.Any(a => a.Token == token))
                return Erro("token desconhecido", 404);
            using var dados = new QRCodeGenerator().CreateQrCode(token, QRCodeGenerator.ECCLevel.L);
            return Results.Bytes(new PngByteQRCode(dados).GetGraphic(4), "image/png");
        });

        app.MapPost("stand-in/phone/approve/{jti}", (string jti) =>
        {
            if (!autorizacoes.TryGetValue(jti, out var autorizacao))
                return Erro("autorização desconhecida", 404);
            autorizacao.Codigo ??= Aleatorio();
            codigos[autorizacao.Codigo] = autorizacao;
            return Results.Ok();
        });

        app.MapGet("trusted-services/authentications/", (string code) =>
            !autorizacoes.TryGetValue(code ?? "", out var autorizacao) ? Erro("autorização desconhecida", 404)
            : autorizacao.Codigo == null ? Results.Json(new { status = "pending" }, statusCode: 202)
            : Results.Json(new { code = autorizacao.Codigo }));

        app.MapPost("v0/oauth/token", async (HttpRequest request) =>
        {
            var f = await request.ReadFormAsync();
            if (!aplicacoes.TryGetValue(f["client_id"].ToString(), out var aplicacao) || aplicacao.ClientSecret != f["client_secret"])
                return Erro("client_id ou client_secret inválido", 401);
            if (f["grant_type"] != "authorization_code" || !codigos.TryRemove(f["code"].ToString(), out var autorizacao) || autorizacao.ClientId != f["client_id"])
                return Erro("código de autorização inválido", 400);
            if (Base64UrlEncoder.Encode(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != autorizacao.CodeChallenge)
                return Erro("code_verifier não confere com o code_challenge", 400);
            var segundos = autorizacao.Escopo == "signature_session" ? autorizacao.TempoValidade : 300;
            var token = Aleatorio();
            acessos[token] = new Acesso { LoginHint = autorizacao.LoginHint, Escopo = autorizacao.Escopo, Expira = DateTime.UtcNow.AddSeconds(segundos) };
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = segundos, scope = autorizacao.Escopo });
        });

        app.MapGet("v0/oauth/certificate-discovery-authorization/", (HttpRequest request) =>
        {
            var acesso = AcessoValido(request);
            if (acesso == null)
                return Erro("token de acesso inválido", 401);
            var usuario = usuarios[acesso.LoginHint];
            return Results.Json(new { status = "S", certificates = new[] { new { alias = usuario.Alias, certificate = Convert.ToBase64String(usuario.Certificado.RawData) } } });
        });

        async Task<IResult> Assinar(HttpRequest request, bool comAlgoritmo)
        {
            var acesso = AcessoValido(request);
            if (acesso == null || acesso.Escopo == "single_signature" && acesso.Usado)
                return Erro("token de acesso inválido", 401);
            acesso.Usado = true;
            var corpo = await Corpo(request);
            var usuario = usuarios[acesso.LoginHint];
            if ((string)corpo["certificate_alias"] != usuario.Alias || corpo["hashes"] is not JArray hashes)
                return Erro("certificate_alias ou hashes inválido", 400);
            var assinaturas = new List<object>();
            foreach (var item in hashes)
            {
                var hash = Convert.FromBase64String((string)item["hash"]);
                var assinatura = comAlgoritmo
                    ? usuario.Chave.SignHash(hash, HashAlgorithmName.FromOid((string)item["hash_algorithm"]), RSASignaturePadding.Pkcs1)
                    : AssinarPkcs1SemAlgoritmo(usuario.Chave, hash);
                assinaturas.Add(new { id = (string)item["id"], raw_signature = Convert.ToBase64String(assinatura) });
            }
            return Results.Json(new { certificate_alias = usuario.Alias, signatures = assinaturas });
        }

        app.MapPost("v0/oauth/signature/", (HttpRequest request) => Assinar(request, true));
        app.MapPost("v0/oauth/signature-without-hashing-cryptographic-alg/", (HttpRequest request) => Assinar(request, false));

        app.MapPost("v0/oauth/encrypt/", async (HttpRequest request) =>
        {
            var acesso = AcessoValido(request);
            if (acesso == null)
                return Erro("token de acesso inválido", 401);
            var corpo = await Corpo(request);
            var usuario = usuarios[acesso.LoginHint];
            if ((string)corpo["certificate_alias"] != usuario.Alias)
                return Erro("certificate_alias inválido", 400);
            var cifrado = usuario.Certificado.GetRSAPublicKey().Encrypt(Convert.FromBase64String((string)corpo["data"]), RSAEncryptionPadding.Pkcs1);
            return Results.Json(new { certificate_alias = usuario.Alias, data = Convert.ToBase64String(cifrado) });
        });

        app.MapGet("bucket/{arquivo}", (string arquivo) =>
        {
            var caminho = Path.Combine(bucket, Path.GetFileName(arquivo));
            return File.Exists(caminho) ? Results.File(File.ReadAllBytes(caminho), "application/octet-stream") : Results.NotFound();
        });

        app.MapPost("api/Atualizacao/RegistrarVersao/", async (HttpRequest request) =>
        {
            var atualizacao = JsonConvert.DeserializeObject<INFOAtualizacao>(await new StreamReader(request.Body).ReadToEndAsync());
            new BLLGerenciarAtualizacaoAutomatica().GravarArquivoAtualizaoBaseLocal(atualizacao);
            return Results.Ok();
        });

        app.MapGet("api/Atualizacao/RemoverVersaoAtualizacao/", () =>
            new BLLGerenciarAtualizacaoAutomatica().RemoverArquivoAtualizaoBaseLocal() ? Results.Ok() : Erro("não foi possível remover a versão", 500));

        return app;
    }

    // PKCS#1 v1.5 signature padding (type 1) of the bytes as given, without a DigestInfo of its own.
    private static byte[] AssinarPkcs1SemAlgoritmo(RSA chave, byte[] dados)
    {
        var p = chave.ExportParameters(true);
        var bloco = new byte[p.Modulus.Length];
        bloco[1] = 1;
        Array.Fill(bloco, (byte)0xFF, 2, bloco.Length - dados.Length - 3);
        dados.CopyTo(bloco, bloco.Length - dados.Length);
        var assinatura = BigInteger.ModPow(new BigInteger(bloco, true, true), new BigInteger(p.D, true, true), new BigInteger(p.Modulus, true, true));
        var bytes = assinatura.ToByteArray(true, true);
        var resultado = new byte[bloco.Length];
        bytes.CopyTo(resultado, resultado.Length - bytes.Length);
        return resultado;
    }
}
