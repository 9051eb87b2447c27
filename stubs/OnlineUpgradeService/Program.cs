/*
 * STAND-IN for the maker's online upgrade web service, which can't be had here. An HTTPS SOAP 1.1
 * service at /Service/OnlineUpgradeService.svc/OnlineUpgradeService.svc answering the four
 * IOnlineUpgradeService operations as 005's generated client expects them (tempuri.org actions,
 * the data contracts' namespaces, OnlineUpgradeServiceFault for a refused call), from its data
 * folder:
 *   sites.json       serial number -> challenge code (HTTP Basic user name and password)
 *   catalogue.json   patches per product id (ids, versions, status, files, checksums, ...)
 *   enterprise.json  head-office configuration per serial number
 *   patches/         the patch files, served at /patches/<file> for the BITS download
 * Each ReportUpgradeStatus is appended to reports.log in the data folder.
 *
 * Usage: OnlineUpgradeServiceStandIn <data folder> <https port> <host name> [<bytes a second>]
 * With a rate, the patch files are served at most that fast, so that a download lasts.
 * The certificate for the host name is made at the first start and kept in the data folder as
 * standin.pfx and standin.crt (the latter for the client's trust store).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace OnlineUpgradeServiceStandIn
{
    /// <summary>
    /// Every SOAP POST is first checked against the Basic credentials in sites.json, and then
    /// dispatched on the local name of the first element in the SOAP body. The JSON data files are
    /// read again on each call, so edits take effect without a restart, and a missing file counts
    /// as empty. CheckForUpdates offers the lowest catalogue version above the running one that is
    /// not withdrawn. GetEnterpriseConfigurations looks up the caller's serial number,
    /// ReportUpgradeStatus only appends a line to the log, and IsPatchWithdrawn searches every
    /// product. Envelope wraps both replies and faults; Kestrel listens on loopback only, and patch
    /// files go out through SlowFile when a rate is given.
    /// </summary>
    public static class Program
    {
        private const string Contracts = "http://ixdevia.com.au/Enterprise/OnlineServices/Administration/7/3/1/";
        private const string Tempuri = "http://tempuri.org/";
        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static readonly object ReportLock = new object();

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: OnlineUpgradeServiceStandIn <data folder> <https port> <host name> [<bytes a second>]");
                Environment.Exit(1);
            }
            var data = Path.GetFullPath(args[0]);
            var certificate = Certificate(data, args[2]);
            var rate = args.Length > 3 ? int.Parse(args[3]) : 0;

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(args[1]), l => l.UseHttps(certificate)));
            var app = builder.Build();

            app.MapGet("/patches/{file}", (string file) =>
            {
                var path = Path.Combine(data, "patches", Path.GetFileName(file));
                if (!File.Exists(path))
                    return Results.NotFound();
                return rate > 0 ? Results.Stream(new SlowFile(path, rate), "application/octet-stream", enableRangeProcessing: true)
                    : Results.File(path, "application/octet-stream", enableRangeProcessing: true);
            });
            app.MapPost("/Service/OnlineUpgradeService.svc/OnlineUpgradeService.svc", context => Answer(context, data));

            Console.WriteLine("Online upgrade service stand-in on https://{0}:{1}/, data {2}", args[2], args[1], data);
            app.Run();
        }

        /// <summary>
        /// A self-signed certificate for the host name, kept so that the client's trust lasts.
        /// </summary>
        private static X509Certificate2 Certificate(string data, string host)
        {
            var pfx = Path.Combine(data, "standin.pfx");
            if (!File.Exists(pfx))
            {
                using (var key = RSA.Create(2048))
                {
                    // Each certificate gets a subject of its own, so that a client trusting several
                    // never takes one for the issuer of another.
                    var subject = "CN=" + host + ", O=Stand-in " + Guid.NewGuid().ToString("N").Substring(0, 8);
                    var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName(host);
                    request.CertificateExtensions.Add(names.Build());
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                    using (var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                    {
                        File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
                        File.WriteAllText(Path.Combine(data, "standin.crt"), created.ExportCertificatePem() + "\n");
                    }
                }
            }
            return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        }

        private static async Task Answer(HttpContext context, string data)
        {
            // The site's serial number and challenge code come as HTTP Basic credentials.
            var sites = Load<Dictionary<string, string>>(data, "sites.json");
            string serial = null, challenge = null;
            var header = context.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
                serial = pair[0];
                challenge = pair.Length > 1 ? pair[1] : "";
            }
            if (serial == null || !sites.TryGetValue(serial, out var expected) || expected != challenge)
            {
                if (serial != null)
                    Console.WriteLine("Refused serial number {0}", serial);
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"OnlineUpgradeService\"";
                return;
            }

            var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            var call = request.Root.Element(XName.Get("Body", Soap)).Elements().First();
            Func<string, string> argument = name => (string)call.Element(XName.Get(name, Tempuri));
            var operation = call.Name.LocalName;
            Console.WriteLine("{0} {1} from {2}", operation, string.Join(", ", call.Elements().Select(e => e.Value)), serial);

            var catalogue = Load<Dictionary<string, List<Patch>>>(data, "catalogue.json");
            Action<XmlWriter> result;
            switch (operation)
            {
                case "CheckForUpdates":
                    var product = argument("applicationId");
                    if (!catalogue.ContainsKey(product))
                    {
                        await Fault(context, "UnknownProduct", "No patches are published for application " + product + ".");
                        return;
                    }
                    var running = Version.Parse(argument("runningVersion"));
                    var next = catalogue[product]
                        .Where(p => p.Status != "Withdrawn" && Version.Parse(p.Version) > running)
                        .OrderBy(p => Version.Parse(p.Version))
                        .FirstOrDefault();
                    result = w => PatchDetails(w, next, serial, context.Request.Host.ToString());
                    break;
                case "GetEnterpriseConfigurations":
                    var enterprise = Load<Dictionary<string, Enterprise>>(data, "enterprise.json");
                    enterprise.TryGetValue(serial, out var configuration);
                    result = w => EnterpriseConfiguration(w, configuration);
                    break;
                case "ReportUpgradeStatus":
                    var report = call.Elements().First();
                    lock (ReportLock)
                    {
                        File.AppendAllText(Path.Combine(data, "reports.log"), JsonSerializer.Serialize(new
                        {
                            Serial = serial,
                            Received = DateTime.UtcNow,
                            Report = report.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value)
                        }) + Environment.NewLine);
                    }
                    result = null;
                    break;
                case "IsPatchWithdrawn":
                    var id = int.Parse(argument("patchDetailsId"));
                    var withdrawn = catalogue.Values.SelectMany(p => p).Any(p => p.Id == id && p.Status == "Withdrawn");
                    result = w => w.WriteString(withdrawn ? "true" : "false");
                    break;
                default:
                    await Fault(context, "UnknownOperation", "The operation " + operation + " is not offered.");
                    return;
            }

            await Reply(context, operation, result);
        }

        private static T Load<T>(string data, string file) where T : new()
        {
            var path = Path.Combine(data, file);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : new T();
        }

        private static async Task Reply(HttpContext context, string operation, Action<XmlWriter> result)
        {
            var body = Envelope(w =>
            {
                w.WriteStartElement(operation + "Response", Tempuri);
                if (result != null)
                {
                    w.WriteStartElement(operation + "Result", Tempuri);
                    result(w);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            });
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(body);
        }

        private static async Task Fault(HttpContext context, string code, string message)
        {
            Console.WriteLine("Fault {0}: {1}", code, message);
            var body = Envelope(w =>
            {
                w.WriteStartElement("s", "Fault", Soap);
                w.WriteElementString("faultcode", "", "s:Client");
                w.WriteElementString("faultstring", "", message);
                w.WriteStartElement("detail", "");
                w.WriteStartElement("OnlineUpgradeServiceFault", Contracts + "OnlineUpgradeServiceFault");
                w.WriteElementString("FaultCode", Contracts + "OnlineUpgradeServiceFault", code);
                w.WriteElementString("FaultMessage", Contracts + "OnlineUpgradeServiceFault", message);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            });
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(body);
        }

        private static string Envelope(Action<XmlWriter> body)
        {
            var text = new StringBuilder();
            using (var w = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("s", "Envelope", Soap);
                w.WriteStartElement("s", "Body", Soap);
                body(w);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>
        /// Members in the data contract's order (alphabetical), as the client's serializer reads them.
        /// </summary>
        private static void PatchDetails(XmlWriter w, Patch patch, string serial, string host)
        {
            var ns = Contracts + "AvailablePatchDetailsContract";
            Action<string, string> member = (name, value) => w.WriteElementString(name, ns, value);
            if (patch == null)
            {
                member("UpdatesAvailable", "false");
                return;
            }
            var location = string.IsNullOrEmpty(patch.FileLocation) ? "https://" + host + "/patches/" + patch.FileName : patch.FileLocation;
            member("AvailableVersion", patch.Version);
            member("CommandLineArgs", patch.Arguments ?? "");
            member("FileChecksumValue", patch.Checksum);
            member("FileLocation", location);
            member("PackageFileSize", patch.SizeMb.ToString(System.Globalization.CultureInfo.InvariantCulture));
            member("PatchDetailsId", patch.Id.ToString());
            member("PatchName", patch.Name);
            member("PatchStatus", patch.Status);
            member("PatchType", patch.Type ?? "Full");
            member("ReleaseNotesLink", patch.ReleaseNotes ?? "");
            member("SerialNumber", serial);
            if (patch.SunsetDays.HasValue)
                member("SunsetDays", patch.SunsetDays.Value.ToString());
            member("UpdatesAvailable", "true");
        }

        private static void EnterpriseConfiguration(XmlWriter w, Enterprise configuration)
        {
            var ns = Contracts + "PatchUpgradeConfigurationContract";
            Action<string, string> member = (name, value) => w.WriteElementString(name, ns, value);
            if (configuration == null)
            {
                member("ConfigurationsAvailable", "false");
                return;
            }
            member("CheckForUpdateTime", XmlConvert.ToString(TimeSpan.Parse(configuration.CheckForUpdateTime)));
            member("ConfigurationsAvailable", "true");
            member("IsAutoUpgradeTerminals", configuration.AutoUpgradeTerminals ? "true" : "false");
            member("IsOverrideSiteConfiguration", configuration.OverrideSiteConfiguration ? "true" : "false");
            member("PatchDownloadBehaviourCode", configuration.DownloadBehaviour);
            member("StartDownloadTime", XmlConvert.ToString(TimeSpan.Parse(configuration.StartDownloadTime)));
            member("StartInstallTime", XmlConvert.ToString(TimeSpan.Parse(configuration.StartInstallTime)));
        }
    }

    /// <summary>
    /// A patch file that reads at most rate bytes a second.
    /// </summary>
    public sealed class SlowFile : FileStream
    {
        private readonly int _rate;

        public SlowFile(string path, int rate) : base(path, FileMode.Open, FileAccess.Read, FileShare.Read)
        {
            _rate = rate;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, System.Threading.CancellationToken cancel = default)
        {
            var chunk = Math.Max(1, _rate / 10);
            await Task.Delay(1000 * chunk / _rate, cancel);
            return await base.ReadAsync(buffer.Slice(0, Math.Min(buffer.Length, chunk)), cancel);
        }
    }

    public class Patch
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Version { get; set; }
        public string ReleaseNotes { get; set; }
        public string FileName { get; set; }
        public string FileLocation { get; set; }
        public string Checksum { get; set; }
        public decimal SizeMb { get; set; }
        public string Arguments { get; set; }
        public int? SunsetDays { get; set; }
    }

    public class Enterprise
    {
        public string CheckForUpdateTime { get; set; }
        public string StartDownloadTime { get; set; }
        public string StartInstallTime { get; set; }
        public string DownloadBehaviour { get; set; }
        public bool AutoUpgradeTerminals { get; set; }
        public bool OverrideSiteConfiguration { get; set; }
    }
}
