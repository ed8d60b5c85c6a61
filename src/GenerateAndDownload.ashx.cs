/*
 * An ASP.NET handler that logs in to a remote document service, has it generate a file from the
 * request's query string, waits for the generation to finish and streams the resulting file back
 * as a download. ProcessRequest reads the service URL and credentials from configuration and
 * builds a bearer-token HttpClient through GetAuthenticatedClient. It splits the query string into
 * the "id" value and answer labels and passes them to GenerateWithAnswerLabels. The returned name
 * and URL drive the download in GetStreamFromUrl, which reuses the client's Authorization header.
 * The client lives for one request and is disposed in the finally block.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Practices.ServiceLocation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace GenerateAndDownload
{
    public class GenerateAndDownload : IHttpHandler
    {
        /// <summary>
        /// Returning false makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Declared outside the try so the finally block can dispose it when login or
            // generation fails; it stays null if the configuration lookup throws first.
            HttpClient webClient = null;
            try
            {
                var config = ServiceLocator.Current.GetInstance<IConfigurationRoot>();
                string serviceUrl = config["generateanddownload:serviceurl"];
                string serviceUser = config["generateanddownload:serviceuser"];
                string servicePassword = config["generateanddownload:servicepassword"];

                // Create an authenticated client for the web service.
                webClient = Task.Run(async () => await GetAuthenticatedClient(serviceUrl, serviceUser, servicePassword))
                    .GetAwaiter().GetResult();

                // Stays empty when the query has no "id" key. The comparison is case-sensitive, so
                // "ID" is sent as an answer label instead.
                string projectGuid = "";
                Dictionary<string, string> labels = new Dictionary<string, string>();
                foreach (var l in context.Request.QueryString.AllKeys)
                {
                    // AllKeys holds a null key for query items written without a name, such as
                    // "?abc", so those items are skipped.
                    if (l == null)
                        continue;
                    if (l.Equals("id"))
                    {
                        projectGuid = context.Request.QueryString[l];
                    }
                    else
                    {
                        // A repeated key appears only once in AllKeys, and the indexer joins its
                        // values with commas, so Add never sees a duplicate: "?a=1&a=2" gives
                        // label "a" with value "1,2".
                        labels.Add(l, context.Request.QueryString[l]);

                    }
                }

                // GetResult blocks the request thread until polling ends and rethrows the original
                // exception rather than an AggregateException.
                GeneratedResponse generatedFile = Task.Run(async () => await GenerateWithAnswerLabels(webClient, projectGuid, labels))
                    .GetAwaiter().GetResult();

                context.Response.Clear();
                context.Response.BufferOutput = true;

                context.Response.AddHeader("content-disposition",
                    "attachment; filename=\"" + generatedFile.filename + "\"");
                context.Response.ContentType = "application/octet-stream";
                // Passing the client's header authenticates the download with the same "Bearer
                // <token>" used for the API calls.
                var fileStream = GetStreamFromUrl(generatedFile.url, webClient.DefaultRequestHeaders.Authorization);
                fileStream.CopyTo(context.Response.OutputStream);
                context.Response.Flush();
                context.Response.Close();
                // Response.End aborts the thread by throwing ThreadAbortException, which the catch
                // filter lets pass.
                context.Response.End();
            }
            catch (Exception e) when (!(e is System.Threading.ThreadAbortException))
            {
                // Every other exception, including non-success statuses from
                // EnsureSuccessStatusCode, produces an empty 500 response.
                Console.Error.WriteLine(e);
                context.Response.Clear();
                context.Response.StatusCode = 500;
                context.Response.Flush();
                context.Response.Close();
                context.Response.End();
            }
            finally
            {
                webClient?.Dispose();
            }
        }

        /// <summary>
        /// Downloads raw bytes from a URL. Uses WebClient to do an HTTP GET request and save the binary data.
        /// </summary>
        /// <param name="url">direct access url</param>
        /// <param name="authHead">authentication header for custom call.</param>
        /// <returns>stream over the downloaded bytes</returns>
        private Stream GetStreamFromUrl(string url, AuthenticationHeaderValue authHead)
        {
            // The whole file is buffered in memory before it is copied to the response.
            byte[] fileData = null;
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("Authorization", authHead.ToString());
                fileData = wc.DownloadData(url);
            }

            return new MemoryStream(fileData);
        }

        /// <summary>
        /// Logs in to the data service and retrieves a JWT token to include in requests.
        /// Creates a client with the token as a default header to send with all requests.
        /// </summary>
        /// <param name="serviceUrl">Data service url</param>
        /// <param name="serviceUsername">Authorizaed username for the data service</param>
        /// <param name="servicePassword">Password for the authorized user</param>
        /// <returns>An HTTP client to use for future calls to the remote data service</returns>
        private async Task<HttpClient> GetAuthenticatedClient(string serviceUrl, string serviceUsername, string servicePassword)
        {
            var client = new HttpClient();
            // Relative paths such as "login/forms" resolve against this base, so a base URL
            // without a trailing slash loses its last path segment.
            client.BaseAddress = new Uri(serviceUrl);
            client.DefaultRequestHeaders.Add("Accept", "application/json");

            var login = new JObject();
            login.Add("UserName", serviceUsername);
            login.Add("Password", servicePassword);

            // The credentials are posted as a JSON body of the form {"UserName": ..., "Password":
            // ...}.
            var authResponse =
                    await client.PostAsync("login/forms",
                        new StringContent(login.ToString(), Encoding.UTF8, "application/json"));
            authResponse.EnsureSuccessStatusCode();
            var auth = await authResponse.Content.ReadAsStringAsync();
            var token = JObject.Parse(auth);

            // Every later request on this client carries the token read from the login response's
            // AuthorizationToken field.
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token["AuthorizationToken"]);

            return client;
        }

        /// <summary>
        /// Serializes to {"values": {label: value, ...}}, the body of the generate request.
        /// </summary>
        private class GenerateObject
        {
            public Dictionary<string, string> values { get; set; }
        }

        private class GeneratedResponse
        {
            public string filename { get; set; }
            public string url { get; set; }
        }
        /// <summary>
        /// Requests generation of a document with the given answer labels and waits for the generated file.
        /// </summary>
        /// <param name="client">An authenticated HTTP client</param>
        /// <param name="projectGroupGuid">Project guid to generate from</param>
        /// <param name="labels">Answer labels and their values</param>
        /// <returns>The generated file's name and location</returns>
        private async Task<GeneratedResponse> GenerateWithAnswerLabels(HttpClient client, string projectGroupGuid, Dictionary<string, string> labels)
        {
            GenerateObject generateObj = new GenerateObject();
            generateObj.values = labels;

            var generate = JsonConvert.SerializeObject(generateObj);
            var generateResponse =
                 await client.PostAsync($"generate/{Uri.EscapeDataString(projectGroupGuid)}",
                     new StringContent(generate, Encoding.UTF8, "application/json"));
            GeneratedResponse gResponse = new GeneratedResponse();
            generateResponse.EnsureSuccessStatusCode();

            // The Location header points to the operation resource that is polled for the
            // generation status.
            var operationsUrl = generateResponse.Headers.Location;
            var delayMilliseconds = 2000;
            string resourceUrl;

            while (true)
            {
                // The first check waits 2000 ms; later waits use the Retry-After value.
                await Task.Delay(delayMilliseconds);
                using (var operationsResponse = await client.GetAsync(operationsUrl))
                {
                    operationsResponse.EnsureSuccessStatusCode();

                    // A Retry-After header means the operation is still running, and its delta
                    // sets the next wait, so "Retry-After: 5" gives 5000 ms. The body is read only
                    // when the header is absent.
                    if (operationsResponse.Headers.Contains("Retry-After"))
                        delayMilliseconds = (int)operationsResponse.Headers.RetryAfter.Delta.Value.TotalMilliseconds;
                    else
                    {
                        var status = await operationsResponse.Content.ReadAsStringAsync();
                        var operationsResult = JObject.Parse(status);

                        // A status other than "succeeded" ends polling at once and returns
                        // gResponse with filename and url unset.
                        if ((string)operationsResult["status"] == "succeeded")
                        {
                            resourceUrl = (string)operationsResult["resourceLocation"];
                            break;
                        }

                        Console.WriteLine((string)operationsResult["status"]);
                        return gResponse;
                    }
                }
            }

            // Follows the result's paging: each page lists files, and "@nextLink" names the next
            // page until it is absent.
            while (true)
            {
                using (var resourceResponse = await client.GetAsync(resourceUrl))
                {
                    resourceResponse.EnsureSuccessStatusCode();
                    var status = await resourceResponse.Content.ReadAsStringAsync();
                    var resourceResult = JObject.Parse(status);

                    var files = (JArray)resourceResult["files"];

                    // Each file overwrites the previous one, so only the last file on the last
                    // page is returned; files "a.docx" then "b.pdf" yield "b.pdf".
                    foreach (var item in files)
                    {
                        var file = (JObject)item;
                        gResponse.filename = file["filename"].ToString();
                        gResponse.url = file["resourceLocation"].ToString();
                    }

                    if (resourceResult["@nextLink"] == null)
                        break;

                    resourceUrl = (string)resourceResult["@nextLink"];
                }
            }
            return gResponse;
        }
    }
}
