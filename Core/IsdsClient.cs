using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DBoxMan.Core
{
    /// <summary>
    /// Calls the ISDS web services (SOAP 1.1, Basic authentication) of one user. The base URL is
    /// the DBOXMAN_ISDS_URL environment variable, else the production address.
    /// </summary>
    internal class IsdsClient
    {
        internal static readonly XNamespace Ns = "http://isds.czechpoint.cz/v20";
        private static readonly XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly HttpClient http = new HttpClient();

        private readonly string authorization;

        internal IsdsClient(string login, string password)
        {
            authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
        }

        /// <summary>
        /// Returns the response element of the operation; a wrong login or password and a status
        /// code other than 0000 throw with a message for the user.
        /// </summary>
        internal async Task<XElement> Call(string service, string operation, params object[] content)
        {
            var baseUrl = Environment.GetEnvironmentVariable("DBOXMAN_ISDS_URL") ?? "https://ws1.mojedatovaschranka.cz/DS/";
            var envelope = new XElement(soapNs + "Envelope", new XElement(soapNs + "Body", new XElement(Ns + operation, content)));
            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/" + service);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authorization);
            request.Headers.Add("SOAPAction", "\"\"");
            request.Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml");

            using (var response = await http.SendAsync(request))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    throw new Exception("Přihlášení do datové schránky se nezdařilo: chybné přihlašovací jméno nebo heslo.");
                response.EnsureSuccessStatusCode();

                var result = XElement.Parse(await response.Content.ReadAsStringAsync()).Descendants(Ns + operation + "Response").Single();
                var status = result.Element(Ns + "dbStatus") ?? result.Element(Ns + "dmStatus");
                var prefix = status.Name.LocalName.Substring(0, 2);
                if ((string)status.Element(Ns + prefix + "StatusCode") != "0000")
                    throw new Exception((string)status.Element(Ns + prefix + "StatusMessage"));
                return result;
            }
        }
    }
}
