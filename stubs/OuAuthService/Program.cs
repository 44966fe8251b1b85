/*
 * Stand-in for the maker's web service (SOAP 1.1, document/literal), which is not to be had here.
 * It answers GetOUInfo only: the result's first string is the FTP host it was started with,
 * encoded so that Back end's Crypter reads it back with the given key: each character XOR the
 * key's character at that place (the key repeating), as two hex digits.
 * Usage: OuAuthService <port> <ftp host[:port]> <key>
 */
using System.Security;
using System.Text;

var port = args[0];
var ftpHost = args[1];
var key = args[2];
const string Namespace = "http://www.alvedor.example/webservice/alvedor_OUAuth";

var app = WebApplication.CreateBuilder().Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapPost("/{**path}", (HttpRequest request) =>
{
    if (request.Headers["SOAPAction"].ToString().Trim('"') != Namespace + "/GetOUInfo")
    {
        return Soap("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>Only GetOUInfo is answered.</faultstring></soap:Fault>", 500);
    }
    var encoded = string.Concat(ftpHost.Select((c, i) => ((c ^ key[i % key.Length]) & 0xFF).ToString("X2")));
    return Soap($"<GetOUInfoResponse xmlns=\"{Namespace}\"><GetOUInfoResult><string>{SecurityElement.Escape(encoded)}</string></GetOUInfoResult></GetOUInfoResponse>", 200);
});

IResult Soap(string body, int status) => Results.Text(
    $"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{body}</soap:Body></soap:Envelope>",
    "text/xml; charset=utf-8", Encoding.UTF8, status);

app.Start();
Console.WriteLine($"Web service stand-in listening on 127.0.0.1:{port}");
app.WaitForShutdown();
