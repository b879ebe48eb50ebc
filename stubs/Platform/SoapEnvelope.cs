// Stand-in of WSE 3.0's Microsoft.Web.Services3.SoapEnvelope: a SOAP message as an XmlDocument.
using System.Xml;

namespace Microsoft.Web.Services3
{
    public class SoapEnvelope : XmlDocument
    {
        private const string WsuNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        public XmlElement Header
        {
            get { return Part("Header"); }
        }

        public XmlElement Body
        {
            get { return Part("Body"); }
        }

        /// <summary>
        /// Also finds an element by its wsu:Id, as signed message parts are referenced.
        /// </summary>
        public override XmlElement GetElementById(string elementId)
        {
            XmlElement element = base.GetElementById(elementId);
            if (element != null)
                return element;
            foreach (XmlElement candidate in GetElementsByTagName("*"))
            {
                if (candidate.GetAttribute("Id", WsuNamespace) == elementId)
                    return candidate;
            }
            return null;
        }

        private XmlElement Part(string localName)
        {
            foreach (XmlNode node in DocumentElement.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == localName)
                    return (XmlElement)node;
            }
            return null;
        }
    }
}
