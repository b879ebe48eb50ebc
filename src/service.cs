using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Web.Services3;
using static Veldabex.BizObjects.Mandator;
using Veldabex.Core;
using WELRODOR.Utils;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using PrilaVia.Objects;
using PrilaVia.Parameter;

namespace PrilaVia
{
    /// <summary>
    /// Static entry point for the service calls. Every call runs PrepareRequest first, which stores
    /// the assertion in a static field of the calling thread, and then Execute inserts that
    /// assertion into the request.
    /// </summary>
    public class Service
    {
        /// <summary>
        /// <SAMLAssertion Value for requests/>, one per thread, so that a call running at the
        /// same time for another mandator can't replace it between PrepareRequest and Execute.
        /// </summary>
        [ThreadStatic]
        static XmlElement _assertion = null;

        /// <summary>
        /// Runs the token handshake in a fixed order: request a challenge, load the certificate,
        /// then sign the challenge. Each step needs the state left by the one before it, so the
        /// order cannot change. On failure, errorMessage holds the failing step's LastError text
        /// and false is returned.
        /// </summary>
        internal static bool PrepareRequest(GdvServiceSettings currentSetting, out string errorMessage)
        {
            bool success = false;
            errorMessage = string.Empty;
            try
            {
                ISTS _token = new ISTS(currentSetting);
                //Request challenge
                if (_token.InquireToken())
                {
                    //load Mandator certificate, if valide -> sign challenge
                    if (_token.LoadMandatorCertificate(currentSetting.CertificateFile, currentSetting.CertificatePwd))
                    {
                        //--Token in den weiteren requests mitgeben. Nur wer das Token hat, kann auf seine Daten zugreifen
                        if (_token.SignChallenge())
                        {
                            // Reading SAMLAssertion can start the challenge and signing steps
                            // again if the stored response is missing or expired. It returns only
                            // the EncryptedAssertion element, as an XmlElement, or null when that
                            // failed. The value goes into the thread's static field, so a later
                            // PrepareRequest on the same thread replaces it.
                            _assertion = _token.SAMLAssertion;
                            success = _assertion != null;
                            if (!success)
                                errorMessage = _token.LastError.ErrorMessage;
                        }
                        else
                        {
                            errorMessage = _token.LastError.ErrorMessage;
                        }
                    }
                    else
                    {
                        errorMessage = _token.LastError.ErrorMessage;
                    }
                }
                else
                {
                    errorMessage = _token.LastError.ErrorMessage;
                }
            }
            catch (Exception ex)
            {
                // Exceptions do not leave this method. They become the returned message, so
                // callers only check the bool.
                errorMessage = ex.Message;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Returns null for a null envelope. Otherwise it returns a DataSet inferred from the
        /// payload, which is the first child of the body's first child. Table and column names
        /// therefore follow the element names in the response.
        /// </summary>
        internal static DataSet ConvertSoapEnvelope(SoapEnvelope requestResult)
        {
            DataSet result = null;
            if (requestResult != null)
            {
                result = new DataSet();
                // Both FirstChild calls must exist. An empty body, or a body element without
                // children, makes this line throw.
                XmlElement data = (XmlElement)requestResult.Body.FirstChild.FirstChild;
                XmlDocument doc = new XmlDocument();
                // ImportNode is needed because the node belongs to the envelope's document and
                // cannot be appended to another one.
                XmlElement element = doc.ImportNode(data, true) as XmlElement;
                doc.AppendChild(doc.CreateNode(XmlNodeType.XmlDeclaration, "", ""));
                doc.AppendChild(element);
                // Only the element's markup is read. The declaration added to doc does not reach
                // ReadXml.
                System.IO.StringReader xmlSR = new System.IO.StringReader(element.OuterXml);
                result.ReadXml(xmlSR);
            }
            return result;
        }

        /// <summary>
        /// Execute service request using the passed uri.
        /// </summary>
        /// <param name="ServiceUri">Service uri which will be called.</param>
        /// <param name="XmlTemplate">Xml string containing the xml template data. It will be made usable translate into an XmlDocument.</param>
        /// <param name="inputParam">Parameterobject which data within it will be added to the XmlTemplate</param>
        /// <returns>SoapEnvelope as result of the called service</returns>
        internal static SoapEnvelope Execute(string ServiceUri, string XmlTemplate, object inputParam)
        {
            HttpWebRequest request = ISTS.CreateSoapRequest(ServiceUri);
            XmlDocument xmlTemplate = new XmlDocument();
            xmlTemplate.LoadXml(XmlTemplate);

            SoapEnvelope xmlData = new SoapEnvelope();
            xmlData.LoadXml(xmlTemplate.InnerXml);
            // The assertion is spliced in as text. The template must contain the placeholder
            // exactly as written, or the request goes out with no token.
            xmlData.InnerXml = xmlData.InnerXml.Replace("#SECURITY_TOKEN#", _assertion.OuterXml);

            try
            {
                // The serialized parameter becomes the last child of the body's first element. The
                // templates must supply that operation element as the body's first child.
                AddSerializeChild(xmlData.Body.FirstChild, inputParam);

                WebResponse response;
                using (System.IO.Stream s = request.GetRequestStream())
                {
                    xmlData.Save(s);
                }
                // A non-success HTTP status throws a WebException from this call, which the
                // handler below turns into an exception carrying the server's response body.
                response = request.GetResponse();

                SoapEnvelope result = new SoapEnvelope();
                result.Load(response.GetResponseStream());
                return result;
            }
            catch (WebException exWeb)
            {
                // When the server sent a body, such as a SOAP fault, that text becomes the
                // exception message so the fault detail reaches the caller. Without a response,
                // for example on a connection failure, the WebException is rethrown.
                if (exWeb.Response != null)
                {
                    using (System.IO.Stream respowseStream = exWeb.Response.GetResponseStream())
                    {
                        string xmlExResult = new System.IO.StreamReader(respowseStream).ReadToEnd();
                        try
                        {
                            System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Parse(xmlExResult);
                            throw new Exception(doc.Document.ToString());
                        }
                        catch (Exception)
                        {
                            throw new Exception(xmlExResult);
                        }
                    }
                }
                else
                    throw exWeb;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Add the Serialized Child and append it to the passed node data.
        /// </summary>
        /// <param name="parentNode">Parent data into which the element will be added to.</param>
        /// <param name="classObject">Child object which will be serialized.</param>
        /// <returns>True if success, else false</returns>
        static bool AddSerializeChild(XmlNode parentNode, object classObject)
        {
            bool success = false;
            MemoryStream objMS = null;
            XmlTextWriter objXmlWriter = null;
            XmlDocument objXmlDoc = null;

            try
            {
                // The single empty prefix mapping stops XmlSerializer from adding xsi and xsd
                // namespace declarations to the root of the serialized element.
                XmlSerializerNamespaces emptyNS = new XmlSerializerNamespaces();
                emptyNS.Add("", "");
                XmlSerializer serializer = new XmlSerializer(classObject.GetType());

                objMS = new MemoryStream();
                objXmlWriter = new XmlTextWriter(objMS, Encoding.UTF8);
                objXmlDoc = new XmlDocument();

                objXmlWriter.Formatting = Formatting.Indented;
                objXmlWriter.IndentChar = ' ';
                serializer.Serialize(objXmlWriter, classObject, emptyNS);
                // The stream must be rewound after writing, or Load reads from the end and finds
                // no root element.
                objMS.Seek(0, SeekOrigin.Begin);
                objXmlDoc.Load(objMS);
                // The serialized root belongs to objXmlDoc, so it has to be imported into the
                // envelope's document before it can be appended.
                XmlElement element = parentNode.OwnerDocument.ImportNode(objXmlDoc.DocumentElement, true) as XmlElement;
                parentNode.AppendChild(element);
                success = true;
            }
            catch (Exception)
            {
                success = false;
                throw;
            }
            finally
            {
                if (objXmlDoc != null)
                {
                    objXmlDoc = null;
                }
                if (objXmlWriter != null)
                {
                    objXmlWriter.Dispose();
                }

                objXmlWriter = null;
                if (objMS != null)
                {
                    objMS.Dispose();
                }

                objMS = null;
            }
            return success;
        }

        /// <summary>
        /// Provides a possible solution for none found 'table' columns. Returns katenated data from all table and columns.
        /// </summary>
        /// <param name="table">DataSet returned from soap request</param>
        /// <param name="expectedColumn">Provided column name</param>
        /// <returns>Returns all column and data list of all tables if the expected column couldn't be found. Otherwise, returns empty string.</returns>
        static string DataSetToErroMessage(DataSet table, string expectedColumn)
        {
            StringBuilder errorMessage = new StringBuilder(200);
            if (table != null && table.Tables.Count > 0 && table.Tables[0].Rows.Count > 0)
            {
                errorMessage.AppendLine(string.Format("Column '{0}' not directly found. Checking result Table for manual check.", expectedColumn));
                foreach (DataRow row in table.Tables[0].Rows)
                {
                    foreach (DataColumn column in table.Tables[0].Columns)
                    {
                        // Example of one line: tab, "gutberatenId = 'X'", then \n\r, followed by
                        // the line break that AppendLine adds.
                        errorMessage.AppendLine(string.Format("\t{0} = '{1}'\n\r", column.ColumnName, row[column.Ordinal].ToString()));
                    }
                }
            }
            else
            {
                errorMessage.AppendLine("No Data retrieved from WebService to get user data for updating!");
            }

            return errorMessage.ToString();
        }

        #region User

        public class User
        {
            /// <summary>
            /// Call the webservice for creating a new user
            /// </summary>
            /// <param name="settingData">Setting data read from config</param>
            /// <param name="userData">User data to be created. New assigned Id is updated</param>
            /// <param name="errorMessage">Response message if something wen wrong. Otherwise, empty string</param>
            /// <returns>True if user was created, otherwise false</returns>
            public static bool Create(Veldabex.BizObjects.Mandator.GdvServiceSettings settingData, ref GdVUser userData, out string errorMessage)
            {
                bool success = false;
                errorMessage = string.Empty;

                ErstanlageEingabeparameter createReq = new ErstanlageEingabeparameter();
                // FillData can reject the input and set errorMessage. That message is returned as
                // it is, and no token is requested.
                if (createReq.FillData(userData, out errorMessage))
                {
                    // The validation result is cleared here, so a later failure reports only its
                    // own message.
                    errorMessage = string.Empty;
                    if (Service.PrepareRequest(settingData, out errorMessage))
                    {
                        try
                        {
                            DataSet tempCreated = Service.ConvertSoapEnvelope(Service.Execute(settingData.Endpoints.CreateUser, ServiceSettings.Templates.User.Created, createReq));
                            if (tempCreated != null && tempCreated.Tables.Count > 0 && tempCreated.Tables[0].Rows.Count > 0 && tempCreated.Tables[0].Columns.Contains("gutberatenId"))
                            {
                                userData.AgentId = tempCreated.Tables[0].Rows[0]["gutberatenId"].ToString();
                                // Local now is a fallback for responses without AnlageDatum. When
                                // the column exists, the server date replaces it.
                                userData.Created = DateTime.Now;
                                if (tempCreated.Tables[0].Columns.Contains("AnlageDatum"))
                                {
                                    userData.Created = CommonHelper.GetDate(tempCreated.Tables[0].Rows[0]["AnlageDatum"]);
                                }
                                // An id column that is present but empty still counts as failure
                                // and produces the diagnostic dump.
                                success = userData.AgentId != string.Empty;
                                if (!success)
                                {
                                    errorMessage = DataSetToErroMessage(tempCreated, "gutberatenId");
                                }
                            }
                            else
                            {
                                errorMessage = DataSetToErroMessage(tempCreated, "gutberatenId");
                            }
                        }
                        catch (Exception ex)
                        {
                            // The full exception text, including the stack trace, is returned
                            // rather than only the message.
                            errorMessage = ex.ToString();
                        }
                    }
                }
                return success;
            }

            public static bool Edit(Veldabex.BizObjects.Mandator.GdvServiceSettings settingData,ref GdVUser userData, out string errorMessage)
            {
                bool success = false;
                errorMessage = string.Empty;

                KontoAenderungEingabeparameter changeReq = new KontoAenderungEingabeparameter();
                if (changeReq.FillData(userData, out errorMessage))
                {
                    errorMessage = string.Empty;
                    if (Service.PrepareRequest(settingData, out errorMessage))
                    {
                        try
                        {
                            DataSet tempChanged = Service.ConvertSoapEnvelope(Service.Execute(settingData.Endpoints.EditUser, ServiceSettings.Templates.User.Edit, changeReq));
                            // Success means only that a gutberatenId column and at least one row
                            // came back. Its value is not compared with the edited user.
                            if (tempChanged != null && tempChanged.Tables.Count > 0 && tempChanged.Tables[0].Rows.Count > 0 && tempChanged.Tables[0].Columns.Contains("gutberatenId"))
                            {
                                success = true;
                            }
                            else
                            {
                                errorMessage = DataSetToErroMessage(tempChanged, "gutberatenId");
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessage = ex.ToString();
                        }
                    }
                }
                return success;
            }
        }
        #endregion

        #region Credit Points
        /// <summary>
        /// Quelle -> https://xml-entwicklung.gdv-dl.de/webservices/bzmeldung/1_0/nat
        /// Vermttlerkommunikation -> GDV_050_Version 2.1.1_2016-01-18.pdf -> Fl-6629
        /// </summary>
        public class CreditPoint
        {
            /// <summary>
            /// Create a new score for user. User has to be created already!
            /// </summary>
            /// <param name="settingData">gdv settings</param>
            /// <param name="creditPointData">score data including userdata to be created.</param>
            /// <param name="errorMessage">error message in case of an error. Otherwise, empty string</param>
            /// <returns>True if user was created, otherwise False</returns>
            public static bool Create(Veldabex.BizObjects.Mandator.GdvServiceSettings settingData, ref GdVUserCreditPoint creditPointData, out string errorMessage)
            {
                bool success = false;
                errorMessage = string.Empty;

                BzMeldungEingabewert createReq = new BzMeldungEingabewert();
                if (createReq.FillData(creditPointData, out errorMessage))
                {
                    errorMessage = string.Empty;
                    if (Service.PrepareRequest(settingData, out errorMessage))
                    {
                        try
                        {
                            DataSet tempData = Service.ConvertSoapEnvelope(Service.Execute(settingData.Endpoints.CreateScore, ServiceSettings.Templates.CreditPoints.Create, createReq));
                            if (tempData != null && tempData.Tables.Count > 0 && tempData.Tables[0].Rows.Count > 0 && tempData.Tables[0].Columns.Contains("WBDBuchungsId"))
                            {
                                creditPointData.ExternalId = tempData.Tables[0].Rows[0]["WBDBuchungsId"].ToString();
                                // Kontobeginn is read without a column check. A response that has
                                // WBDBuchungsId but not Kontobeginn throws here.
                                creditPointData.AccountCreationDate = CommonHelper.GetDate(tempData.Tables[0].Rows[0]["Kontobeginn"]);
                                // As with user creation, an empty booking id counts as failure.
                                success = creditPointData.ExternalId != string.Empty;
                                if (!success)
                                {
                                    errorMessage = DataSetToErroMessage(tempData, "WBDBuchungsId");
                                }
                            }
                            else
                            {
                                errorMessage = DataSetToErroMessage(tempData, "WBDBuchungsId");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A refused request (SOAP fault) becomes the message, as for users.
                            errorMessage = ex.ToString();
                        }
                    }
                }
                return success;
            }

            /// <summary>
            /// Storno from score.
            /// </summary>
            /// <param name="settingData">gdv settings</param>
            /// <param name="creditPointData">score data including userdata to be created.</param>
            /// <param name="errorMessage">error message in case of an error. Otherwise, empty string</param>
            /// <returns>True if user was handled, otherwise False</returns>
            public static bool Storno(Veldabex.BizObjects.Mandator.GdvServiceSettings settingData,ref GdVUserCreditPoint creditPointData, out string errorMessage)
            {
                bool success = false;
                errorMessage = string.Empty;

                BzStornoEingabewert createReq = new BzStornoEingabewert();
                if (createReq.FillData(creditPointData, out errorMessage))
                {
                    errorMessage = string.Empty;
                    if (Service.PrepareRequest(settingData, out errorMessage))
                    {
                        try
                        {
                            DataSet tempData = Service.ConvertSoapEnvelope(Service.Execute(settingData.Endpoints.CancelScore, ServiceSettings.Templates.CreditPoints.Strono, createReq));
                            if (tempData != null && tempData.Tables.Count > 0 && tempData.Tables[0].Rows.Count > 0 && tempData.Tables[0].Columns.Contains("WBDBuchungsId"))
                            {
                                // The same unchecked Kontobeginn read as in Create applies here.
                                creditPointData.AccountCreationDate = CommonHelper.GetDate(tempData.Tables[0].Rows[0]["Kontobeginn"]);
                                success = true;
                            }
                            else
                            {
                                errorMessage = DataSetToErroMessage(tempData, "WBDBuchungsId");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A refused request (SOAP fault) becomes the message, as for users.
                            errorMessage = ex.ToString();
                        }
                    }
                }
                return success;
            }

            /// <summary>
            /// Select certain vermiller from WBD score service.
            /// </summary>
            public static bool Retrieve(Veldabex.BizObjects.Mandator.GdvServiceSettings settingData,
                                        string vermittlerId,
                                        out DataSet creditPoints,
                                        out string errorMessage)
            {
                bool success = false;
                errorMessage = string.Empty;
                creditPoints = null;
                errorMessage = string.Empty;
                if (Service.PrepareRequest(settingData, out errorMessage))
                {
                    BzAbfrageEingabewert readReq = new BzAbfrageEingabewert();
                    readReq.gutberatenId = vermittlerId;
                    // The certification period is fixed for every query. Callers cannot choose it.
                    readReq.ZertifizierungsPeriode = eZertifizierungsPeriode.Item003;
                    DataSet tempData = Service.ConvertSoapEnvelope(Service.Execute(settingData.Endpoints.RetrieveScores, ServiceSettings.Templates.CreditPoints.SelectSingleUser, readReq));
                    if (tempData != null && tempData.Tables.Count > 0)
                    {
                        creditPoints = tempData;
                        success = true;
                    }
                    else
                    {
                        errorMessage = DataSetToErroMessage(tempData, "WBDBuchungsId");
                    }
                }
                return success;
            }
        }
        #endregion
    }

    /// <summary>
    /// Obtains the security token in two round trips to the issue endpoint: a challenge request,
    /// then the challenge signed with the mandator certificate. The cookie from the first response
    /// links the two. _tokenChain records which steps succeeded, and SignChallenge refuses to run
    /// until the earlier steps are flagged.
    /// </summary>
    public class ISTS
    {
        /*
        Integrationsschicht zum Service-Aufruf (Ablauf)

        Anmeldung: https://webservices.dev.gdv-dl.de/file/LoginV2.1GeneraliserteClaims.doc
        Anmeldung testen: https://webservices.dev.gdv-dl.de/file/LoginV2.1GeneraliserteClaims-1.1.doc
        PingService: https://webservices.dev.gdv-dl.de/testweb/wbdws/services/WBD30VermWriteV10200?wsdl
        */

        /// <summary>
        /// http://www.gdv-dl.de/1_0/itsts,      GDV-Doku: 2.8.0
        /// http://www.gdv-dl.de/1_0/itsts,      die GDV-Referenz
        /// https://xml-entwicklung.gdv-dl.de/webservices/itsts/1_0          GDV-Referenz mit Filename
        /// </summary>

        #region Classes

        /// <summary>
        /// Class which including known WBD ISTS error codes to receive from registration request.
        /// </summary>
        public class ISTSError : Exception
        {
            const string NAMESPACE = "http://www.tgic.de/intern/itc/ISTSError/1.0";
            string _sessionId;
            DateTime? _timestamp;
            int _errorCode;
            string _errorText;
            string _errorDetails;


            /// <summary>
            /// Reads session, timestamp and trace details from an ISTS error element. Trace
            /// children are matched by local name only, so their namespace prefix does not matter.
            /// </summary>
            internal ISTSError(XElement error)
            {
                XNamespace ns = NAMESPACE;
                XElement current = null;
                if (error.Element(ns + "SessionId") != null)
                {
                    _sessionId = error.Element(ns + "SessionId").Value;
                }
                if (error.Element(ns + "Timestamp") != null)
                {
                    // DateTime.Parse uses the current culture and throws on a timestamp it cannot
                    // read.
                    _timestamp = DateTime.Parse(error.Element(ns + "Timestamp").Value);
                }
                if (error.Descendants(ns + "Trace") != null)
                {
                    // SingleOrDefault throws if Trace contains more than one Code element.
                    // int.Parse throws on a non-numeric code. Either way the exception escapes
                    // this constructor.
                    current = error.Descendants(ns + "Trace").Descendants().SingleOrDefault(p => p.Name.LocalName.Equals("Code"));
                    if (current != null)
                    {
                        _errorCode = int.Parse(current.Value);
                    }
                    current = error.Descendants(ns + "Trace").Descendants().SingleOrDefault(p => p.Name.LocalName.Equals("Detail"));
                    if (current != null)
                    {
                        _errorDetails = current.Value;
                    }
                    current = error.Descendants(ns + "Trace").Descendants().SingleOrDefault(p => p.Name.LocalName.Equals("ErrorText"));
                    if (current != null)
                    {
                        _errorText = current.Value;
                    }
                }
            }

            internal ISTSError(Exception ex)
                : base(ex.Message, ex)
            {
                // The inner exception's message is preferred because a WebException's own message
                // is often only a generic status text.
                _errorText = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }

            public string ErrorMessage
            {
                // Detail wins over ErrorText when both are present. If neither was found, the
                // result is null.
                get { return string.IsNullOrEmpty(_errorDetails) ? _errorText : _errorDetails; }
            }
        }

        /// <summary>
        /// Signing of the Challange works with different 'non' known functions. To avoid an error the right function has to be set.
        /// Otherwise the XML will be encoded wrong and can't be read by the destination source.
        /// </summary>
        public class RsaPkCs1Sha256SignatureDescription : SignatureDescription
        {
            public RsaPkCs1Sha256SignatureDescription()
            {
                KeyAlgorithm = "System.Security.Cryptography.RSACryptoServiceProvider";
                DigestAlgorithm = "System.Security.Cryptography.SHA256Managed";
                FormatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureFormatter";
                DeformatterAlgorithm = "System.Security.Cryptography.RSAPKCS1SignatureDeformatter";
            }

            public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
            {
                AsymmetricSignatureDeformatter item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(this.DeformatterAlgorithm);
                item.SetKey(key);
                // The hash name must be set explicitly. Otherwise the deformatter would not know
                // that the digest it verifies is SHA-256.
                item.SetHashAlgorithm("SHA256");
                return item;
            }
        }
        #endregion

        #region Members

        string _issueEndpoint;
        string _cookieHeader;
        string _requestChallengeValue;
        X509Certificate2 _tokenCertificate;
        string _partnerId;

        ISTSError _lastError;
        XElement _requestSAMLAssertion;

        const string REQUESTSECURITYTOKENRESPONSE = "RequestSecurityTokenResponse";
        const string ISTSERROR = "Error";
        const string PLACEHOLDER_CHALLENGE = "#CHALLENGE_VALUE#";
        const string PLACEHOLDER_PARTNERID = "#PARTNER_ID#";
        readonly XNamespace REQUESTSECURITYTOKENRESPONSE_NAMESPACE;
        readonly XNamespace SAMLASSERTION_NAMESPACE;
        readonly XNamespace ISTSERROR_NAMESPACE;

        public ISTSError LastError { get { return _lastError; } }
        public string Challenge { get { return _requestChallengeValue; } }

        public XmlElement SAMLAssertion
        {
            get
            {
                // Refreshes the token when none is stored or it has expired. A refresh runs both
                // handshake steps again with the certificate already loaded. If either fails,
                // LastError keeps that step's error and null is returned.
                if (_requestSAMLAssertion == null || SAMLAssertionExired())
                {
                    if (!InquireToken() || !SignChallenge())
                    {
                        _lastError = _lastError ?? new ISTSError(new Exception(""));
                        return null;
                    }
                }
                return ToXmlElement(_requestSAMLAssertion.Descendants().SingleOrDefault(p => p.Name.LocalName.Equals("EncryptedAssertion")));
            }
        }

        /// <summary>
        /// Counts as expired when no response is stored or it has no Lifetime/Expires element. Only
        /// a parseable expiry later than now counts as valid.
        /// </summary>
        private bool SAMLAssertionExired()
        {
            bool isExpired = true;
            if (_requestSAMLAssertion != null)
            {
                XElement tokenExpDate = _requestSAMLAssertion.Elements(REQUESTSECURITYTOKENRESPONSE_NAMESPACE + "Lifetime").Descendants().SingleOrDefault(p => p.Name.LocalName.Equals("Expires"));
                if (tokenExpDate != null)
                {
                    DateTime currentDate = DateTime.Now;
                    // DateTime.Parse converts an expiry carrying a zone or a Z suffix to local
                    // time, so the comparison with DateTime.Now is made in local time. Example:
                    // Expires 10:00Z seen at 11:30 local in UTC+2 is 12:00 local, so it is still
                    // valid.
                    DateTime expiredDate = DateTime.Parse(tokenExpDate.Value);
                    if ((expiredDate - currentDate).TotalSeconds > 0)
                    {
                        isExpired = false;
                    }
                }
            }
            else
                isExpired = true;

            return isExpired;
        }

        public string PartnerId
        {
            get { return _partnerId; }
        }
        #endregion

        #region Token-Approved_Handling

        /// <summary>
        /// Step flags for the handshake. They are reset by prepareRequestChain at the start of
        /// every InquireToken, but for the certificate step, so a new challenge is signed with the
        /// certificate that was loaded and checked before.
        /// </summary>
        private SortedDictionary<string, bool> _tokenChain = new SortedDictionary<string, bool>();

        public ISTS(Veldabex.BizObjects.Mandator.GdvServiceSettings setting)
        {
            _issueEndpoint = setting.Endpoints.IssueEndPoint;
            /// <summary>
            /// SAMLAssertion - Für Stufe 1 erforderlich und für gesamte Kommunikation zwingend zu nutzen.
            /// </summary>
            REQUESTSECURITYTOKENRESPONSE_NAMESPACE = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
            /// <summary>
            /// Verschluesselter SAMLAssertion - Für Stufe 2
            /// </summary>
            SAMLASSERTION_NAMESPACE = "urn:oasis:names:tc:SAML:2.0:assertion";
            /// <summary>
            /// ISTS. Für Fehlerfälle bzw. die genaue Auswertung von Fehlern.
            /// </summary>
            ISTSERROR_NAMESPACE = "http://www.tgic.de/intern/itc/ISTSError/1.0";
            _partnerId = setting.PartnerId;
            prepareRequestChain();
        }

        /// <summary>
        /// All flags start false, but the certificate step keeps its last result. Only the keys
        /// added here are checked before signing.
        /// </summary>
        void prepareRequestChain()
        {
            bool certificatePrepared = _tokenChain.ContainsKey("PrepareCertificate") && _tokenChain["PrepareCertificate"];
            _tokenChain = new SortedDictionary<string, bool>();
            _tokenChain.Add("IssueToken", false);
            _tokenChain.Add("IssueTokenResponse", false);
            _tokenChain.Add("PrepareCertificate", certificatePrepared);
            _tokenChain.Add("SignChallenge", false);
            _tokenChain.Add("SignChallengResponse", false);
        }
        #endregion

        #region RequestHelper

        /// <summary>
        /// Default request used for the prepared WDB webservices handling.
        /// </summary>
        /// <param name="requestedUrl">Webservice url</param>
        /// <returns>returns the generated soap request data.</returns>
        HttpWebRequest CreateCookieSoapRequest(string requestedUrl)
        {
            HttpWebRequest webeRequest = CreateSoapRequest(requestedUrl);
            if (!string.IsNullOrEmpty(this._cookieHeader))
            {
                // The session cookie from the challenge response must go with the signature
                // request, so the issuer can match the signed challenge to the challenge it
                // issued.
                webeRequest.Headers.Set("cookie", this._cookieHeader);
            }
            return webeRequest;
        }

        /// <summary>
        /// Helper which creates an soap request object with prefilled header values and post request setting
        /// </summary>
        /// <param name="requestedUrl">Web service URL for the soap request.</param>
        /// <returns>Returns created and prefilled soap request object.</returns>
        public static HttpWebRequest CreateSoapRequest(string requestedUrl)
        {
            HttpWebRequest tempRequest = (HttpWebRequest)WebRequest.Create(requestedUrl);
            tempRequest.AllowAutoRedirect = true;
            // Adds a header whose name is the given text and whose value is empty. It is not a
            // SOAPAction value.
            tempRequest.Headers.Add("SOAP:Action");
            // The templates are saved as UTF-8 to the request stream, matching this declared
            // charset.
            tempRequest.ContentType = "text/xml;charset=\"utf-8\"";
            tempRequest.Accept = "text/xml";
            tempRequest.Method = "POST";
            return tempRequest;
        }
        #endregion

        #region Requests

        public bool InquireToken()
        {
            bool success = false;

            prepareRequestChain();
            try
            {
                HttpWebRequest webRequest = CreateCookieSoapRequest(_issueEndpoint);
                XmlDocument requestXmlBody = new XmlDocument();
                requestXmlBody.LoadXml(ServiceSettings.Templates.ISTS.IssueToken);
                // The partner id is inserted by plain text replacement, so the template must
                // contain the placeholder literally.
                requestXmlBody.InnerXml = requestXmlBody.InnerXml.Replace(PLACEHOLDER_PARTNERID, this._partnerId);

                // Beim Beginn eines Handelns im Auftrag/Namen eines weiteren Vertriebspartners kann optional durch "ActAs" die ID des aufzurufenden Vertriebspartners angegeben werden.
                // Diese wird dann als Vertriebspartner-ID im ISTS für die weiteren Service-Aufrufe gesetzt.
                using (Stream stream = webRequest.GetRequestStream())
                {
                    requestXmlBody.Save(stream);
                }

                // This flag is set before the response is read. A failing GetResponse still leaves
                // IssueToken marked, while IssueTokenResponse stays false.
                _tokenChain["IssueToken"] = true;
                //Only go this path if the request has worked successfully and token were created. otherwise procede with catch path.
                WebResponse webResponse = webRequest.GetResponse();
                XDocument strResponse = XDocument.Load(webResponse.GetResponseStream());
                if (strResponse.Descendants(REQUESTSECURITYTOKENRESPONSE_NAMESPACE + REQUESTSECURITYTOKENRESPONSE) != null)
                {
                    // Value is the concatenated text of the whole response element. That text is
                    // used as the challenge. First throws if the element is absent.
                    _requestChallengeValue = strResponse.Descendants(REQUESTSECURITYTOKENRESPONSE_NAMESPACE + REQUESTSECURITYTOKENRESPONSE).First().Value;
                    // Only the Set-Cookie header value is kept. It is replayed as is in the
                    // signing request.
                    _cookieHeader = webResponse.Headers.Get("Set-Cookie");
                }
                _tokenChain["IssueTokenResponse"] = true;
                success = true;
            }
            catch (WebException webEx)
            {
                _lastError = new ISTSError(webEx);

                if (webEx.Response != null)
                {
                    // An error body that is not XML makes XDocument.Load throw inside this catch
                    // block, and that exception leaves the method.
                    XDocument strResponse = XDocument.Load(webEx.Response.GetResponseStream());
                    if (strResponse.Descendants(ISTSERROR_NAMESPACE + ISTSERROR) != null)
                    {
                        _lastError = new ISTSError(strResponse.Descendants(ISTSERROR_NAMESPACE + ISTSERROR).First());
                    }
                }
                success = false;
            }
            catch (ISTSError ext)
            {
                _lastError = ext;
                success = false;
            }
            catch (Exception ex)
            {
                _lastError = new ISTSError(ex);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// WBDcom. 2.3.4
        /// </summary>
        /// <param name="certificatePath">File path relative to client-application</param>
        /// <param name="certificatePassword">File password</param>
        /// <returns>True if valid else false</returns>
        public bool LoadMandatorCertificate(string certificatePath, string certificatePassword)
        {
            bool success = false;
            // Exportable is required because SignChallenge exports the private key with
            // ToXmlString(true). The key isn't persisted, so loading it for every request leaves no
            // key files behind. A missing file or wrong password throws from this constructor to
            // the caller.
            X509Certificate2 certifikat = new X509Certificate2(certificatePath, certificatePassword, (X509KeyStorageFlags.MachineKeySet) | X509KeyStorageFlags.Exportable);

            _tokenChain["PrepareCertificate"] = false;
            if (certifikat != null)
            {
                _tokenChain["PrepareCertificate"] = true;
                _tokenCertificate = certifikat;
                success = true;
                // GetExpirationDateString returns local time in the current culture's format, and
                // DateTime.Parse reads it back with the same culture.
                if (DateTime.Parse(certifikat.GetExpirationDateString()) < DateTime.Now)
                {
                    _tokenChain["PrepareCertificate"] = false;
                    _lastError = new ISTSError(new Exception(string.Format("Found Certificate '{0}', but this certificate isn't valid anymore! (valid until {1})", certifikat.FriendlyName, certifikat.GetExpirationDateString())));
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// WBDcom. 2.8.4
        /// Challenge signieren und in der Einwilligungsstufe/classification schreiben
        /// Antwort SAML und Assertion und Unterschrift ISTS(von DCM ausgegeben)-Token
        /// </summary>
        /// <returns>True if successful</returns>
        public bool SignChallenge()
        {
            bool success = false;
            try
            {
                if (!_tokenChain["IssueTokenResponse"])
                    throw new Exception("IssueToken not correctly called for the current session! Execute IssueToken first!");

                if (!_tokenChain["PrepareCertificate"])
                    throw new Exception("LoadMandatorCertificate hadn't been executed correctly! Execute LoadMandatorCertificate first!");

                //it has already be done. Resetting status value to proceed
                _tokenChain["SignChallenge"] = false;
                _tokenChain["SignChallengeResponse"] = false;

                //1. Prepare the chanellenge template and fill challenge value
                XmlDocument xmlTemplate = new XmlDocument();
                xmlTemplate.LoadXml(ServiceSettings.Templates.ISTS.SignChallenge);
                // The challenge is inserted by plain text replacement. The template must contain
                // the placeholder literally.
                xmlTemplate.InnerXml = xmlTemplate.InnerXml.Replace(PLACEHOLDER_CHALLENGE, _requestChallengeValue);
                 
                #region DOTNET Signature
                //based on Example of https://www.dotnetperls.com/xmldocument-signxml
                //      https://www.dotnetperls.com/xml-signature
                SoapEnvelope doc = new SoapEnvelope();
                // Whitespace is dropped on load. The canonical form of the body that is hashed is
                // the one without formatting whitespace, and the document is sent in that same
                // form.
                doc.PreserveWhitespace = false;
                doc.LoadXml(xmlTemplate.InnerXml);

                //Wurde im vorherigen Create Token so ausgelesen und wird hier wieder übergeben.
                //WSU: Corresponding attributes in wsu namespace -> Id for the elements. 
                //In this case the id for <env:body> = 'Id-1979cedd-0d7d-47d1-b80a-c7cad3a542e4' has to be included in the signature
                //according to the WBD client application specifier

                // Signieren des SOAP-Bodys der zu versendenen Nachricht
                // Create a SignedXml object.
                // Add the key to the SignedXml document.
                SignedXml signedXml = new SignedXml(doc);
                Reference reference = new Reference();
                // This URI must equal the wsu:Id of the body in the SignChallenge template. If
                // they differ, ComputeSignature cannot find the referenced element and throws.
                reference.Uri = "#Id-1979cedd-0d7d-47d1-b80a-c7cad3a542e4";
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
                reference.AddTransform(new XmlDsigExcC14NTransform());

                SignedInfo info = new SignedInfo();
                info.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
                info.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                info.AddReference(reference);

                // Clearing these keeps the Type and Id attributes out of the Reference element in
                // the signature that is sent.
                reference.Type = null;
                reference.Id = null;

                //add the X509 signature to the key info and to the singature object.
                KeyInfo keyInfo = new KeyInfo();
                KeyInfoX509Data keyData = new KeyInfoX509Data(_tokenCertificate);
                keyInfo.AddClause(keyData);

                signedXml.KeyInfo = keyInfo;
                signedXml.AddReference(reference);

                // Canonicalization method
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;

                //Add the own method for signing purposes and for the ganzilized way the WBD specifier has defined
                CryptoConfig.AddAlgorithm(typeof(RsaPkCs1Sha256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
                // Provider type 24 is the RSA/AES provider, which supports SHA-256. A plain RSA
                // provider cannot sign with that hash. The named container is reused on every
                // call, and importing a key overwrites it.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) { KeyContainerName = "XML_DISG_RSA_KEY" });
                // The key is copied from the certificate into the SHA-256-capable provider, which
                // needs the exportable private key.
                rsa.FromXmlString(_tokenCertificate.PrivateKey.ToXmlString(true));

                signedXml.SigningKey = rsa;
                // order is important - 'SigningKey' -> 'SignatureMethod' -> 'ComputeSignature'
                signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                signedXml.ComputeSignature();

                // Get the XML representation of the signature and save
                // it to an XmlElement object.
                _tokenChain["SignChallenge"] = true;
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                ((XmlElement)doc.Header.GetElementsByTagName("wsse:Security")[0]).AppendChild(xmlDigitalSignature);
                #endregion

                #region Request data sending
                HttpWebRequest requestSignature = CreateCookieSoapRequest(_issueEndpoint);
                using (Stream stream = requestSignature.GetRequestStream())
                {
                    doc.Save(stream);
                }

                XDocument strResponse = XDocument.Load(requestSignature.GetResponse().GetResponseStream());
                // The whole RequestSecurityTokenResponse is stored. SAMLAssertion later takes the
                // expiry and the EncryptedAssertion from it.
                if (strResponse.Descendants(REQUESTSECURITYTOKENRESPONSE_NAMESPACE + REQUESTSECURITYTOKENRESPONSE) != null)
                {
                    var data = strResponse.Descendants(REQUESTSECURITYTOKENRESPONSE_NAMESPACE + REQUESTSECURITYTOKENRESPONSE).First();
                    if (data != null)
                    {
                        /// Inhalt des <SAMLAssertion/> Wird beinm senden der Request hinzugefügt. Der Token steht nach dem erfolgreichen Auffruf dem Wert -> RequestSecurityTokenResponse zur Verfügung
                        /// Stufe 2 ist die verschlolsselung der Assertion(erst über LDAP zu entschlüsseln)

                        _requestSAMLAssertion = data;
                    }
                }
                _tokenChain["SignChallengeResponse"] = true;
                #endregion

                success = true;
            }
            catch (WebException webEx)
            {
                _lastError = new ISTSError(webEx);
                if (webEx.Response != null)
                {
                    // A non-XML error body throws here, as it does in InquireToken.
                    XDocument strResponse = XDocument.Load(webEx.Response.GetResponseStream());
                    if (strResponse.Descendants(ISTSERROR_NAMESPACE + ISTSERROR) != null)
                    {
                        _lastError = new ISTSError(strResponse.Descendants(ISTSERROR_NAMESPACE + ISTSERROR).First());
                    }
                }
                success = false;
            }
            catch (ISTSError ext)
            {
                _lastError = ext;
                success = false;
            }
            catch (Exception ex)
            {
                _lastError = new ISTSError(ex);
                success = false;
            }
            return success;
        }
        #endregion

        #region Converter

        /// <summary>
        /// Converts a passed XElement object (XmlDocument based) to a working object for the folowing webservice calls.
        /// </summary>
        /// <param name="el">XmlDocument based XElement object</param>
        /// <returns>Converted object which can be used for following calls.</returns>
        public static System.Xml.XmlElement ToXmlElement(System.Xml.Linq.XElement el)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(el.CreateReader());
            return doc.DocumentElement;
        }
        #endregion

    }
}
