// Stand-in for the document generation service that src/GenerateAndDownload.ashx.cs calls:
// login, generation of a project's templates with answers, its operation, its result and its files.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

var settings = JObject.Parse(File.ReadAllText(args[0]))["generateanddownload"];
string serviceUrl = (string)settings["serviceurl"];
string projectsFolder = Path.Combine(AppContext.BaseDirectory, "projects");
var placeholder = new Regex(@"\{\{(\w+)\}\}");
var tokens = new HashSet<string>();
var operations = new Dictionary<string, Operation>();

var listener = new HttpListener();
listener.Prefixes.Add(serviceUrl);
listener.Start();
Console.WriteLine("Document generation stand-in listening on " + serviceUrl);

while (true)
{
    var context = listener.GetContext();
    try
    {
        Handle(context.Request, context.Response);
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e.Message);
        context.Response.Abort();
    }
}

void Handle(HttpListenerRequest request, HttpListenerResponse response)
{
    string[] path = request.Url.AbsolutePath.Substring(new Uri(serviceUrl).AbsolutePath.Length)
        .Split('/').Select(Uri.UnescapeDataString).ToArray();
    string body = new StreamReader(request.InputStream).ReadToEnd();
    string route = request.HttpMethod + " " + path[0];
    Operation operation = null;
    if (path.Length > 1)
        operations.TryGetValue(path[1], out operation);

    if (route == "POST login" && path[1] == "forms")
    {
        var login = JObject.Parse(body);
        if ((string)login["UserName"] == (string)settings["serviceuser"]
            && (string)login["Password"] == (string)settings["servicepassword"])
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens.Add("Bearer " + token);
            Send(response, 200, new JObject { ["AuthorizationToken"] = token });
        }
        else
            Send(response, 401);
    }
    else if (!tokens.Contains(request.Headers["Authorization"]))
        Send(response, 401);
    else if (route == "POST generate" && Directory.Exists(Path.Combine(projectsFolder, path[1])))
    {
        string operationId = Guid.NewGuid().ToString("N");
        operations[operationId] = new Operation
        {
            Folder = Path.Combine(projectsFolder, path[1]),
            Values = JObject.Parse(body)["values"].ToObject<Dictionary<string, string>>()
        };
        response.Headers["Location"] = serviceUrl + "operations/" + operationId;
        Send(response, 202);
    }
    else if (route == "GET operations" && operation != null && operation.Polls++ == 0)
    {
        response.Headers["Retry-After"] = "1";
        Send(response, 200, new JObject { ["status"] = "running" });
    }
    else if (route == "GET operations" && operation != null)
    {
        bool answered = Directory.GetFiles(operation.Folder).SelectMany(f => placeholder.Matches(File.ReadAllText(f)))
            .All(m => operation.Values.ContainsKey(m.Groups[1].Value));
        Send(response, 200, answered
            ? new JObject { ["status"] = "succeeded", ["resourceLocation"] = serviceUrl + "results/" + path[1] }
            : new JObject { ["status"] = "failed" });
    }
    else if (route == "GET results" && operation != null)
    {
        var files = Directory.GetFiles(operation.Folder).Select(Path.GetFileName).Select(name => new JObject
        {
            ["filename"] = name,
            ["resourceLocation"] = serviceUrl + "files/" + path[1] + "/" + Uri.EscapeDataString(name)
        });
        Send(response, 200, new JObject { ["files"] = new JArray(files) });
    }
    else if (route == "GET files" && operation != null && path.Length == 3
        && File.Exists(Path.Combine(operation.Folder, path[2])))
    {
        string text = placeholder.Replace(File.ReadAllText(Path.Combine(operation.Folder, path[2])),
            m => operation.Values[m.Groups[1].Value]);
        response.ContentType = "application/octet-stream";
        response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
        response.Close();
    }
    else
        Send(response, 404);
}

static void Send(HttpListenerResponse response, int status, JObject json = null)
{
    response.StatusCode = status;
    if (json != null)
    {
        response.ContentType = "application/json";
        response.OutputStream.Write(Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
    }
    response.Close();
}

class Operation
{
    public string Folder { get; set; }
    public Dictionary<string, string> Values { get; set; }
    public int Polls { get; set; }
}
