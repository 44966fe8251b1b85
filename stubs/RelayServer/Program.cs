/*
 * Stand-in for the relay server, a server that commands other machines and is not to be had here.
 * It issues tokens to the users it was started with, hands each caller's request to
 * /relay/{user}/{target}/{path} to that user's connector (which polls for it) and returns the
 * connector's answer. Usage: RelayServer <port> <user:password> [<user:password> ...]
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

var port = args[0];
var passwords = args.Skip(1).Select(a => a.Split(':', 2)).ToDictionary(a => a[0], a => a[1]);
var tokens = new ConcurrentDictionary<string, (string User, DateTime Expires)>();
var queues = new ConcurrentDictionary<string, Channel<RelayRequest>>();
var lastPoll = new ConcurrentDictionary<string, DateTime>();
var pending = new ConcurrentDictionary<string, TaskCompletionSource<RelayResponse>>();
var tokenLifetime = TimeSpan.FromSeconds(60);
var pollTime = TimeSpan.FromSeconds(10);

var app = WebApplication.CreateBuilder().Build();
app.Urls.Add($"http://127.0.0.1:{port}");

string UserOf(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var token) && token.Expires > DateTime.UtcNow ? token.User : null;
}

Channel<RelayRequest> QueueOf(string user) => queues.GetOrAdd(user, _ => Channel.CreateUnbounded<RelayRequest>());

app.MapPost("/token", (SignIn signIn) =>
{
    if (signIn.UserName == null || !passwords.TryGetValue(signIn.UserName, out var password) || password != signIn.Password)
    {
        return Results.Unauthorized();
    }
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = (signIn.UserName, DateTime.UtcNow + tokenLifetime);
    return Results.Ok(new Token(token, (int)tokenLifetime.TotalSeconds));
});

// The connector asks for the next request; it is answered at once or after the poll time with 204.
app.MapGet("/requests", async (HttpContext context) =>
{
    var user = UserOf(context.Request);
    if (user == null)
    {
        return Results.Unauthorized();
    }
    try
    {
        lastPoll[user] = DateTime.MaxValue;
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        wait.CancelAfter(pollTime);
        return Results.Ok(await QueueOf(user).Reader.ReadAsync(wait.Token));
    }
    catch (OperationCanceledException)
    {
        return Results.NoContent();
    }
    finally
    {
        lastPoll[user] = DateTime.UtcNow;
    }
});

app.MapPost("/responses/{id}", (HttpRequest request, string id, RelayResponse response) =>
{
    if (UserOf(request) == null)
    {
        return Results.Unauthorized();
    }
    return pending.TryRemove(id, out var answer) && answer.TrySetResult(response) ? Results.Ok() : Results.NotFound();
});

// A connector counts as connected while it polls, and for two seconds after each poll.
bool Connected(string user) => lastPoll.TryGetValue(user, out var polled) && polled > DateTime.UtcNow.AddSeconds(-2);

app.Map("/relay/{user}/{target}/{**path}", async (HttpContext context, string user, string target, string path) =>
{
    var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    var request = new RelayRequest(Guid.NewGuid().ToString("N"), target, context.Request.Method, "/" + path + context.Request.QueryString,
        context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToArray()), body.ToArray());
    var answer = new TaskCompletionSource<RelayResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
    pending[request.Id] = answer;
    var deadline = DateTime.UtcNow.AddSeconds(60);
    if (Connected(user))
    {
        await QueueOf(user).Writer.WriteAsync(request);
    }
    while (!answer.Task.IsCompleted)
    {
        if (!Connected(user) || DateTime.UtcNow > deadline)
        {
            pending.TryRemove(request.Id, out _);
            return Connected(user) ? Results.Text("The connector did not answer in time.", statusCode: 504)
                : Results.Text($"No connector of {user} is connected.", statusCode: 503);
        }
        await Task.WhenAny(answer.Task, Task.Delay(500));
    }
    var response = answer.Task.Result;
    context.Response.StatusCode = response.Status;
    foreach (var header in response.Headers ?? new Dictionary<string, string[]>())
    {
        if (header.Key != "Transfer-Encoding" && header.Key != "Content-Length")
        {
            context.Response.Headers[header.Key] = header.Value;
        }
    }
    await context.Response.Body.WriteAsync(response.Body ?? Array.Empty<byte>());
    return Results.Empty;
});

app.Start();
Console.WriteLine($"Relay server stand-in listening on 127.0.0.1:{port}");
app.WaitForShutdown();

record SignIn(string UserName, string Password);
record Token(string AccessToken, int ExpiresIn);
record RelayRequest(string Id, string Target, string Method, string Path, Dictionary<string, string[]> Headers, byte[] Body);
record RelayResponse(int Status, Dictionary<string, string[]> Headers, byte[] Body);
