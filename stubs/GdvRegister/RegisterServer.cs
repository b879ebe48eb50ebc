// Stand-in of the GDV register: the ISTS sign-in (challenge, signed challenge, token) and the WBD
// services for persons and bookings, over HTTP on 127.0.0.1, with its state held in memory.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Web.Services3;

namespace GdvRegister
{
    /// <summary>
    /// Serves the register on one port until disposed.
    /// </summary>
    public class RegisterServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Trust = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        private static readonly XNamespace Utility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        private static readonly XNamespace IstsError = "http://www.tgic.de/intern/itc/ISTSError/1.0";
        private static readonly string[] BookingFields = { "gutberatenId", "WBDBuchungsId", "InterneBuchungsId", "NameBildungsmassnahme",
            "Bildungszeit", "SeminarDatumVon", "SeminarDatumBis", "Lernform", "LernInhalt", "AnlegerNutzerId", "BuchendeOrganisationsId",
            "OrganisationsName", "BuchungsDatum", "Korrekturbuchung", "Storniert", "StornoNutzerId", "StornoOrganisationsId", "StornoDatum", "StornoOrganisationsName" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly DataSet _data = new DataSet("Register");
        // Session id to the partner id and the challenge issued in it.
        private readonly Dictionary<string, string[]> _sessions = new Dictionary<string, string[]>();
        // Token to the partner id it was issued for and its expiry.
        private readonly Dictionary<string, Tuple<string, DateTime>> _tokens = new Dictionary<string, Tuple<string, DateTime>>();
        private readonly Random _random = new Random();
        private volatile bool _closed;

        /// <summary>
        /// Starts from the persons and bookings of the seed file, if one is given.
        /// </summary>
        public RegisterServer(int port, string seedFile)
        {
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            DataTable persons = _data.Tables.Add("Person");
            foreach (string column in new[] { "gutberatenId", "InternesPersonenkennzeichen", "VorName", "Name", "Geburtsdatum", "AnlageDatum", "Kontobeginn", "OrganisationsId" })
                persons.Columns.Add(column);
            DataTable bookings = _data.Tables.Add("Booking");
            foreach (string column in BookingFields)
                bookings.Columns.Add(column);
            if (seedFile != null)
                _data.ReadXml(seedFile, XmlReadMode.IgnoreSchema);
        }

        /// <summary>
        /// Persons and bookings the register holds.
        /// </summary>
        public DataSet Data
        {
            get { return _data; }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (!_closed)
                {
                    try
                    {
                        Handle(_listener.GetContext());
                    }
                    catch (Exception) when (_closed)
                    {
                        // Closed while waiting for a request.
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _closed = true;
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string request;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                request = reader.ReadToEnd();
            XElement answer;
            try
            {
                context.Response.StatusCode = 200;
                answer = Answer(context, request);
            }
            catch (RefusalException refusal)
            {
                context.Response.StatusCode = 500;
                answer = refusal.Answer;
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                answer = Fault(ex.Message).Answer;
            }
            byte[] content = Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting));
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }

        private XElement Answer(HttpListenerContext context, string request)
        {
            XDocument message = XDocument.Parse(request);
            if (context.Request.Url.AbsolutePath == "/ists")
                return Ists(context, message, request);

            string partnerId = Authorize(message);
            XElement input = message.Root.Elements(Soap + "Body").Elements().Elements().FirstOrDefault();
            if (input == null)
                throw Fault("The request carries no input");
            switch (context.Request.Url.AbsolutePath)
            {
                case "/person/create":
                    return CreatePerson(partnerId, input);
                case "/person/edit":
                    DataRow edited = Person(Field(input, "gutberatenId"));
                    foreach (string field in new[] { "VorName", "Name", "Geburtsdatum", "InternesPersonenkennzeichen" })
                        edited[field] = Field(input, field, false) ?? edited[field];
                    return Result(new XElement("gutberatenId", edited["gutberatenId"]));
                case "/booking/create":
                    return CreateBooking(partnerId, input);
                case "/booking/cancel":
                    return CancelBooking(partnerId, input);
                case "/booking/query":
                    DataRow person = Person(Field(input, "gutberatenId"));
                    return Result(new XElement("InternesPersonenkennzeichen", person["InternesPersonenkennzeichen"]),
                        new XElement("BeginnErsteZertifizierungsperiode", person["Kontobeginn"]),
                        Bookings().Where(b => b.Field<string>("gutberatenId") == person.Field<string>("gutberatenId"))
                            .Select(b => new XElement("Buchung", BookingFields.Select(f => new XElement(f, b[f])))));
                default:
                    throw Fault("Unknown service " + context.Request.Url.AbsolutePath);
            }
        }

        /// <summary>
        /// A token request with a partner id gets a challenge in a new session; the challenge
        /// signed with the certificate in KeyInfo, sent in that session, gets a token.
        /// </summary>
        private XElement Ists(HttpListenerContext context, XDocument message, string request)
        {
            XElement challenge = message.Descendants(Trust + "Challenge").FirstOrDefault();
            string sessionId;
            if (challenge == null)
            {
                sessionId = Guid.NewGuid().ToString("N");
                string partnerId = (string)message.Descendants(Trust + "PartnerId").FirstOrDefault();
                if (string.IsNullOrWhiteSpace(partnerId))
                    throw IstsFailure(sessionId, 101, "No partner id given for the token request");
                string value = Convert.ToBase64String(RandomBytes(24));
                _sessions[sessionId] = new[] { partnerId.Trim(), value };
                context.Response.AppendHeader("Set-Cookie", "ISTSSESSION=" + sessionId + "; Path=/");
                return Envelope(new XElement(Trust + "RequestSecurityTokenResponse", new XElement(Trust + "SignChallenge", new XElement(Trust + "Challenge", value))));
            }

            sessionId = (context.Request.Headers["Cookie"] ?? string.Empty).Split(';').Select(part => part.Trim())
                .Where(part => part.StartsWith("ISTSSESSION=")).Select(part => part.Substring(12)).FirstOrDefault() ?? string.Empty;
            string[] session;
            if (!_sessions.TryGetValue(sessionId, out session))
                throw IstsFailure(sessionId, 102, "No challenge was issued in this session");
            _sessions.Remove(sessionId);
            if (challenge.Value != session[1])
                throw IstsFailure(sessionId, 103, "The signed challenge is not the one issued in this session");
            if (!SignatureValid(request))
                throw IstsFailure(sessionId, 104, "The signature of the challenge is not valid");

            string token = Convert.ToBase64String(RandomBytes(32));
            DateTime expires = DateTime.UtcNow.AddMinutes(30);
            _tokens[token] = Tuple.Create(session[0], expires);
            return Envelope(new XElement(Trust + "RequestSecurityTokenResponse",
                new XElement(Trust + "Lifetime", new XElement(Utility + "Created", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                    new XElement(Utility + "Expires", XmlConvert.ToString(expires, XmlDateTimeSerializationMode.Utc))),
                new XElement(Trust + "RequestedSecurityToken", new XElement(Saml + "EncryptedAssertion", token))));
        }

        private static bool SignatureValid(string request)
        {
            SoapEnvelope message = new SoapEnvelope();
            message.LoadXml(request);
            XmlElement signature = message.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
            if (signature == null || message.Body == null)
                return false;
            SignedXml signed = new SignedXml(message);
            signed.LoadXml(signature);
            X509Certificate2 certificate = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(data => data.Certificates.Cast<X509Certificate>())
                .Select(c => new X509Certificate2(c)).FirstOrDefault();
            string body = "#" + message.Body.GetAttribute("Id", Utility.NamespaceName);
            return certificate != null && signed.SignedInfo.References.OfType<Reference>().Any(r => r.Uri == body)
                && signed.CheckSignature(certificate, true);
        }

        /// <summary>
        /// The partner id of the unexpired token the request's header carries.
        /// </summary>
        private string Authorize(XDocument message)
        {
            XElement assertion = message.Descendants(Saml + "EncryptedAssertion").FirstOrDefault();
            Tuple<string, DateTime> token;
            if (assertion == null || !_tokens.TryGetValue(assertion.Value, out token) || token.Item2 < DateTime.UtcNow)
                throw Fault("The request carries no valid security token");
            return token.Item1;
        }

        private XElement CreatePerson(string partnerId, XElement input)
        {
            string id;
            do
                id = string.Format("{0:D8}-{1:D6}-{2:D2}", _random.Next(100000000), _random.Next(1000000), _random.Next(100));
            while (Persons().Any(p => p.Field<string>("gutberatenId") == id));
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            _data.Tables["Person"].Rows.Add(id, Field(input, "InternesPersonenkennzeichen", false), Field(input, "VorName"), Field(input, "Name"),
                Field(input, "Geburtsdatum"), today, today, partnerId);
            return Result(new XElement("gutberatenId", id), new XElement("AnlageDatum", today));
        }

        private XElement CreateBooking(string partnerId, XElement input)
        {
            DataRow person = Person(Field(input, "gutberatenId"));
            string id;
            do
                id = string.Format("{0:D6}{1:D6}", _random.Next(1000000), _random.Next(1000000));
            while (Bookings().Any(b => b.Field<string>("WBDBuchungsId") == id));
            _data.Tables["Booking"].Rows.Add(person["gutberatenId"], id, Field(input, "InterneBuchungsId", false), Field(input, "NameBildungsmassnahme"),
                Field(input, "Bildungszeit"), Date(Field(input, "SeminarDatumVon")), Date(Field(input, "SeminarDatumBis")), Field(input, "LernArt", false),
                Field(input, "LernInhalt", false), partnerId, partnerId, null, DateTime.Today.ToString("yyyy-MM-dd"), "false", "false");
            return Result(new XElement("WBDBuchungsId", id), new XElement("Kontobeginn", person["Kontobeginn"]));
        }

        private XElement CancelBooking(string partnerId, XElement input)
        {
            DataRow person = Person(Field(input, "gutberatenId"));
            string id = Field(input, "WBDBuchungsId");
            DataRow booking = Bookings().FirstOrDefault(b => b.Field<string>("WBDBuchungsId") == id && b["gutberatenId"].Equals(person["gutberatenId"]));
            if (booking == null)
                throw Fault(string.Format("Unknown booking {0} for gutberatenId {1}", id, person["gutberatenId"]));
            if (booking.Field<string>("Storniert") == "true")
                throw Fault(string.Format("Booking {0} is cancelled already", id));
            booking["Storniert"] = "true";
            booking["StornoDatum"] = DateTime.Today.ToString("yyyy-MM-dd");
            booking["StornoNutzerId"] = partnerId;
            booking["StornoOrganisationsId"] = partnerId;
            return Result(new XElement("WBDBuchungsId", id), new XElement("Kontobeginn", person["Kontobeginn"]));
        }

        private DataRow Person(string id)
        {
            DataRow person = Persons().FirstOrDefault(p => p.Field<string>("gutberatenId") == id);
            if (person == null)
                throw Fault("Unknown gutberatenId " + id);
            return person;
        }

        private IEnumerable<DataRow> Persons()
        {
            return _data.Tables["Person"].AsEnumerable();
        }

        private IEnumerable<DataRow> Bookings()
        {
            return _data.Tables["Booking"].AsEnumerable();
        }

        /// <summary>
        /// Text of the input's field; a required field that is missing or empty is refused.
        /// </summary>
        private static string Field(XElement input, string name, bool required = true)
        {
            string value = input.Elements().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
            if (required && string.IsNullOrWhiteSpace(value))
                throw Fault("Mandatory field " + name + " is missing");
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static string Date(string value)
        {
            return XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.RoundtripKind).ToString("yyyy-MM-dd");
        }

        private byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            _random.NextBytes(bytes);
            return bytes;
        }

        private static XElement Envelope(XElement content)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Soap), new XElement(Soap + "Body", content));
        }

        /// <summary>
        /// An answer whose body holds the result element with the given fields.
        /// </summary>
        private static XElement Result(params object[] fields)
        {
            return Envelope(new XElement("Antwort", new XElement("Ergebnis", fields)));
        }

        private static RefusalException Fault(string text)
        {
            return new RefusalException(Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soapenv:Client"), new XElement("faultstring", text))));
        }

        private static RefusalException IstsFailure(string sessionId, int code, string text)
        {
            return new RefusalException(new XElement(IstsError + "Error", new XElement(IstsError + "SessionId", sessionId),
                new XElement(IstsError + "Timestamp", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                new XElement(IstsError + "Trace", new XElement(IstsError + "Code", code), new XElement(IstsError + "ErrorText", text))));
        }

        /// <summary>
        /// A request the register refuses, with the answer that tells why.
        /// </summary>
        private class RefusalException : Exception
        {
            public RefusalException(XElement answer)
            {
                Answer = answer;
            }

            public XElement Answer { get; private set; }
        }
    }
}
