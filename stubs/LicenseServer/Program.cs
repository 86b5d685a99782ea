// Stand-in for the vendor's licence and usage server: refuses every install-date lookup, takes the
// agreement (/eula), trial (/trial) and usage (/usage) records and prints each body on one line, and
// answers / and /time with the Date header the plug-in reads as network time.
// Usage: dotnet run --project stubs/LicenseServer [port]   (port 5081 by default)
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 5081;
string prefix = $"http://127.0.0.1:{port}/";
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"LicenseServer listening on {prefix}");
Console.Out.Flush();

while (true)
{
    HttpListenerContext context;
    try { context = listener.GetContext(); }
    catch (HttpListenerException) { break; }
    try { Handle(context); }
    catch (Exception e) { Console.Error.WriteLine($"LicenseServer: {e.Message}"); }
}

static void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    string method = request.HttpMethod, path = request.Url.AbsolutePath.TrimEnd('/');
    int status = 404;
    string json = "{\"error\":\"not found\"}";
    if (path == "/install-date")
    {
        // A stand-in never holds an install date, so the plug-in keeps its local one.
        status = 403;
        json = "{\"error\":\"install date lookup refused\"}";
    }
    else if (method == "POST" && (path == "/eula" || path == "/trial" || path == "/usage"))
    {
        using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            Console.WriteLine($"POST {path} {reader.ReadToEnd().ReplaceLineEndings(" ")}");
        Console.Out.Flush();
        status = 200;
        json = "{\"ok\":true}";
    }
    else if ((method == "GET" || method == "HEAD") && (path == "" || path == "/time"))
    {
        status = 200;
        json = $"{{\"time\":\"{DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)}\"}}";
    }
    response.StatusCode = status;
    response.ContentType = "application/json";
    response.Headers["Date"] = DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture);
    byte[] body = Encoding.UTF8.GetBytes(json);
    response.ContentLength64 = body.Length;
    if (method != "HEAD") response.OutputStream.Write(body, 0, body.Length);
    response.Close();
}
