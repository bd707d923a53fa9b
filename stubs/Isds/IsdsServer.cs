/*
 * Stand-in for ISDS, the Czech state's data-box server, which can't be reached here. It serves on
 * 127.0.0.1 the four SOAP calls that the client makes, with Basic authentication, from isds.json in
 * its data folder: the boxes with their users, and the messages with the names of their attachments,
 * whose files lie in the same folder. A message is delivered deliveredDaysAgo days before the
 * server starts (a negative number delivers it later) and accepted at the first login of a user of
 * its recipient box after that, as ISDS does. Each .zfo is built on request: the message XML signed
 * as CMS SignedData with a certificate made at start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Isds
{
    public class IsdsServer : IDisposable
    {
        private class User
        {
            public string Login { get; set; }
            public string Password { get; set; }
            public string Name { get; set; }
        }

        private class Box
        {
            public string DbID { get; set; }
            public string Name { get; set; }
            public List<User> Users { get; set; } = new List<User>();
        }

        private class Msg
        {
            public string DmID { get; set; }
            public string Sender { get; set; }
            public string Recipient { get; set; }
            public string Annotation { get; set; }
            public double DeliveredDaysAgo { get; set; }
            public List<string> Files { get; set; } = new List<string>();
            public DateTime? Accepted;
        }

        private class Data
        {
            public List<Box> Boxes { get; set; }
            public List<Msg> Messages { get; set; }
        }

        private static readonly XNamespace ns = "http://isds.czechpoint.cz/v20";
        private static readonly XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly Dictionary<string, string> services = new Dictionary<string, string>
        {
            { "GetOwnerInfoFromLogin", "DsManage" },
            { "GetUserInfoFromLogin", "DsManage" },
            { "GetListOfReceivedMessages", "dx" },
            { "SignedMessageDownload", "dz" }
        };

        private readonly string folder;
        private readonly Data data;
        private readonly DateTime started = DateTime.Now;
        private readonly HttpListener listener = new HttpListener();
        private readonly X509Certificate2 certificate;

        public IsdsServer(string folder, int port)
        {
            this.folder = folder;
            data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(folder, "isds.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Url = string.Format("http://127.0.0.1:{0}/DS/", port);
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            // Plain HTTP on the loopback address, whereas ISDS serves its web services only over
            // HTTPS.
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;

            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=ISDS stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                certificate = request.CreateSelfSigned(started.AddDays(-1), started.AddYears(1));
            }
        }

        /// <summary>
        /// The base URL of the services, for DBOXMAN_ISDS_URL.
        /// </summary>
        public string Url { get; private set; }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var identity = (HttpListenerBasicIdentity)context.User.Identity;
            var box = data.Boxes.FirstOrDefault(b => b.Users.Any(u => u.Login == identity.Name && u.Password == identity.Password));
            if (box == null)
            {
                context.Response.StatusCode = 401;
                return;
            }
            var user = box.Users.First(u => u.Login == identity.Name);

            var now = DateTime.Now;
            foreach (var message in data.Messages.Where(m => m.Recipient == box.DbID && Delivered(m) <= now && m.Accepted == null))
                message.Accepted = now;

            var request = XElement.Load(context.Request.InputStream).Descendants(soapNs + "Body").Single().Elements().Single();
            var operation = request.Name.LocalName;
            string service;
            if (request.Name.Namespace != ns || !services.TryGetValue(operation, out service) || !context.Request.Url.AbsolutePath.EndsWith("/" + service))
            {
                context.Response.StatusCode = 404;
                return;
            }

            object[] result;
            if (operation == "GetOwnerInfoFromLogin")
                result = new object[] { new XElement(ns + "dbOwnerInfo", new XElement(ns + "dbID", box.DbID), new XElement(ns + "firmName", box.Name)), Status("db") };
            else if (operation == "GetUserInfoFromLogin")
            {
                var names = user.Name.Split(' ', 2);
                result = new object[] { new XElement(ns + "dbUserInfo", new XElement(ns + "pnFirstName", names[0]), new XElement(ns + "pnLastName", names.Length > 1 ? names[1] : "")), Status("db") };
            }
            else if (operation == "GetListOfReceivedMessages")
            {
                var from = (DateTime)request.Element(ns + "dmFromTime");
                var till = (DateTime)request.Element(ns + "dmToTime");
                // The dmStatusFilter and other filter fields of the request are ignored here, so
                // every delivered message of the box in the time range is listed, unlike ISDS,
                // which applies them.
                var records = data.Messages.Where(m => m.Recipient == box.DbID && Delivered(m) >= from && Delivered(m) <= till && Delivered(m) <= now)
                    .Skip((int)request.Element(ns + "dmOffset") - 1).Take((int)request.Element(ns + "dmLimit"))
                    .Select(m => new XElement(ns + "dmRecord", Fields(m), Times(m)));
                result = new object[] { new XElement(ns + "dmRecords", records), Status("dm") };
            }
            else
            {
                var message = data.Messages.FirstOrDefault(m => m.DmID == (string)request.Element(ns + "dmID") && m.Recipient == box.DbID && Delivered(m) <= now);
                if (message == null)
                    result = new object[] { Status("dm", "1219", "Zpráva neexistuje.") };
                else
                    result = new object[] { new XElement(ns + "dmSignature", Convert.ToBase64String(Zfo(message))), Status("dm") };
            }

            var envelope = new XElement(soapNs + "Envelope", new XElement(soapNs + "Body", new XElement(ns + operation + "Response", result)));
            var bytes = Encoding.UTF8.GetBytes(envelope.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private DateTime Delivered(Msg message)
        {
            return started.AddDays(-message.DeliveredDaysAgo);
        }

        private static XElement Status(string prefix, string code = "0000", string text = "Provedeno úspěšně.")
        {
            return new XElement(ns + prefix + "Status", new XElement(ns + prefix + "StatusCode", code), new XElement(ns + prefix + "StatusMessage", text));
        }

        private string BoxName(string dbID)
        {
            return data.Boxes.First(b => b.DbID == dbID).Name;
        }

        private IEnumerable<XElement> Fields(Msg message)
        {
            yield return new XElement(ns + "dmID", message.DmID);
            yield return new XElement(ns + "dbIDSender", message.Sender);
            yield return new XElement(ns + "dmSender", BoxName(message.Sender));
            yield return new XElement(ns + "dbIDRecipient", message.Recipient);
            yield return new XElement(ns + "dmRecipient", BoxName(message.Recipient));
            yield return new XElement(ns + "dmAnnotation", message.Annotation);
        }

        private IEnumerable<XElement> Times(Msg message)
        {
            yield return new XElement(ns + "dmDeliveryTime", Delivered(message));
            yield return new XElement(ns + "dmAcceptanceTime", message.Accepted);
        }

        /// <summary>
        /// The message XML with its attachments, signed.
        /// </summary>
        private byte[] Zfo(Msg message)
        {
            var files = message.Files.Select((name, i) => new XElement(ns + "dmFile",
                new XAttribute("dmMimeType", Path.GetExtension(name) == ".pdf" ? "application/pdf" : "application/octet-stream"),
                new XAttribute("dmFileMetaType", i == 0 ? "main" : "enclosure"),
                new XAttribute("dmFileDescr", name),
                new XElement(ns + "dmEncodedContent", Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, name))))));
            var xml = new XElement(ns + "dmReturnedMessage", new XElement(ns + "dmDm", Fields(message), new XElement(ns + "dmFiles", files)), Times(message));

            var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(xml.ToString())));
            cms.ComputeSignature(new CmsSigner(certificate));
            return cms.Encode();
        }
    }
}
