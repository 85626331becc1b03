// The library's main flow against the provider's stand-in (stubs/PscServer), whose address is the argument:
//   dotnet run --project examples/Exemplo -- http://127.0.0.1:5080/
using BLL;
using INFO;
using System.Security.Cryptography;
using System.Text;

var endereco = args.Length > 0 ? args[0].TrimEnd('/') + "/" : "http://127.0.0.1:5080/";
BLLGlobal.Instance.UrlVidas = endereco + "v0/";
BLLGlobal.Instance.UrlTrustedServices = endereco;
BLLGlobal.Instance.UrlAtualizacao = endereco;
BLLGlobal.Instance.UrlBucket = endereco + "bucket/";

await new BLLAplicacao().BoRegistrarAplicacao();
Console.WriteLine($"Aplicação registrada: client_id {BLLGlobal.Instance.ClientId}");

var autorizacao = new BLLAutorizacaoUsoChave();
// A null result means the authorization was refused. Item1 identifies the authorization, since it
// goes into the approve URL and the poll below, and Item2 holds the PNG bytes.
var pedido = await autorizacao.BoSolicitarAutorizacaoUsoChavePrivada("12345678901", INFOEnum.TIPO_AUTENTICACAO.QRCODE, null, null)
    ?? throw new InvalidOperationException("Autorização recusada.");
File.WriteAllBytes("qrcode.png", pedido.Item2);
Console.WriteLine($"QR code da autorização {pedido.Item1} salvo em qrcode.png");

// O celular do usuário aprova a autorização (o stand-in faz esse papel).
using (var http = new HttpClient())
    (await http.PostAsync(endereco + "stand-in/phone/approve/" + pedido.Item1, null)).EnsureSuccessStatusCode();
var codigo = "";
// An empty string is read as still pending, so the loop repeats the call until a non-empty code
// comes back.
while (codigo == "")
    codigo = await autorizacao.BoVerificarObterCodigoAutorizacao(pedido.Item1);

var token = new BLLGerenciarTokenAutorizacao().BoObterTokenAutorizacao(codigo);
BLLGlobal.Instance.TokenAcesso = token.AccessToken;
Console.WriteLine($"Token de acesso obtido, válido por {token.ExpiresIn} s");

// Only the first returned certificate is used; an empty list makes the indexer throw
// ArgumentOutOfRangeException.
var certificado = (await new BLLGerenciarCertificado().BoObterCertificadoDigital(token.AccessToken)).Certificados[0];
var x509 = new BLLGerenciarCertificado().ObterCertificado(certificado.CertificadoBase64);
Console.WriteLine($"Certificado {certificado.Alias}: {x509.Subject}");

var hash = SHA256.HashData(Encoding.UTF8.GetBytes("Documento de exemplo"));
// ValorBase64 carries the already computed digest, and HashAlgorithm names SHA-256 by its dotted
// OID, matching how the digest was made.
var assinatura = await new BLLAssinarDados().Assinar(new INFONamedPipe { ACAONamedPipe = (int)ACAO_NAMED_PIPE.ASSINATURA_COM_CRYPTOALG, Alias = "documento", ValorBase64 = Convert.ToBase64String(hash), HashAlgorithm = "2.16.840.1.101.3.4.2.1", SignatureFormat = "RAW", PaddingMethod = "PKCS1V1_5" }, certificado.Alias);
Console.WriteLine($"Assinatura: {assinatura?.JsonRetornoAPI}");

var cifrado = await new BLLEncryptDecrypt().EncryptDecrypt(new INFONamedPipe { ACAONamedPipe = (int)ACAO_NAMED_PIPE.ENCRYPT, Alias = "texto", ValorBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Texto de exemplo")) }, certificado.Alias);
Console.WriteLine($"Texto cifrado: {cifrado?.JsonRetornoAPI}");

// A null result is taken as meaning that the bucket has no update.
var atualizacao = new BLLGerenciarAtualizacaoAutomatica().VerificarUltimaVersaoCliente("update_configuration.json");
Console.WriteLine(atualizacao == null ? "Sem atualização no bucket" : $"Atualização no bucket: versão {atualizacao.Versao}, arquivo {atualizacao.NomeArquivo}");
