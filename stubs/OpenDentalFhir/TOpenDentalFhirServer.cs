// Stand-in for the Open Dental FHIR API (the Open Dental cloud), which these machines cannot reach.
// It listens on a loopback prefix and answers GET .../patient with a FHIR Bundle of the Patient
// resources it was given, to callers whose Authorization header is "ODFHIR developerKey/customKey".
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace OpenDentalFhir
{
    /// <summary>
    /// Listens on a loopback-only prefix with a background loop that answers each request: 401
    /// unless the Authorization header matches exactly, 404 unless it is a GET ending in /patient,
    /// and otherwise a Bundle wrapping every given patient under fullUrl prefix + patient/ + id.
    /// Dispose closes the listener, so GetContext throws and the loop ends.
    /// </summary>
    public class TOpenDentalFhirServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly string mPrefix;
        private readonly JsonArray mPatients;
        private readonly string mAuthorization;

        public TOpenDentalFhirServer(string aPrefix, string aPatientsJson, string aDeveloperKey, string aCustomKey)
        {
            if (!new Uri(aPrefix).IsLoopback)
            {
                throw new ArgumentException("aPrefix");
            }
            mPrefix = aPrefix;
            mPatients = JsonNode.Parse(aPatientsJson).AsArray();
            mAuthorization = String.Format("ODFHIR {0}/{1}", aDeveloperKey, aCustomKey);
            mListener.Prefixes.Add(aPrefix);
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                if (context.Request.Headers["Authorization"] != mAuthorization)
                {
                    context.Response.StatusCode = 401;
                    body = "{\"error\":\"Invalid developer key or customer key.\"}";
                }
                else if ((context.Request.HttpMethod != "GET") || !context.Request.Url.AbsolutePath.EndsWith("/patient"))
                {
                    context.Response.StatusCode = 404;
                    body = "{\"error\":\"Not found.\"}";
                }
                else
                {
                    var entry = new JsonArray();
                    foreach (var patient in mPatients)
                    {
                        entry.Add(new JsonObject { ["fullUrl"] = mPrefix + "patient/" + patient?["id"], ["resource"] = patient?.DeepClone() });
                    }
                    body = new JsonObject { ["resourceType"] = "Bundle", ["total"] = mPatients.Count, ["entry"] = entry }.ToJsonString();
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/fhir+json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }

        public static void Main(string[] aArgs)
        {
            using (new TOpenDentalFhirServer(aArgs[0], File.ReadAllText(aArgs[1]), aArgs[2], aArgs[3]))
            {
                Console.WriteLine("Open Dental FHIR stand-in listening on {0}", aArgs[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
