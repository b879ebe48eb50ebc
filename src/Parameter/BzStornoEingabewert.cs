using System;
using System.Text;
using System.Xml.Serialization;
using PrilaVia.Objects;

namespace PrilaVia.Parameter {
    /// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:wbdcoreservices/schema/eingabe/16/01")]
    [System.Xml.Serialization.XmlRootAttribute("BzStornoEingabewert", Namespace="urn:wbdcoreservices/schema/eingabe/16/01", IsNullable=false)]
    public class BzStornoEingabewert {
        
        private string wBDBuchungsId;
        
        private string _gutberatenId;
        
        private string ansprechpartnerTitelField;
        
        private string ansprechpartnerVornameField;
        
        private string ansprechpartnerNachnameField;
        
        private string ansprechpartnerTelefonnummerField;
        
        private string ansprechpartnerEMailField;
        
        public bool FillData(GdVUserCreditPoint creditPoint, out string message) {
            bool success = false;
            StringBuilder interMessage = new StringBuilder(200);
            bool goToDo = true;
            if (creditPoint.AgentId.Trim().Equals(string.Empty)) {
                interMessage.AppendLine(string.Format("The given CreditPoint ({0} - Education Time: {1}) will not be part of the export, due of missing gutberatenId for the User {2}", creditPoint.Id.ToString(), creditPoint.EducationTime.ToString(), creditPoint.UserId.ToString()));
                success = false;
                goToDo = false;
            }
            
            if ((creditPoint.ExternalId.Trim().Equals(string.Empty)) && (creditPoint.EducationTime < 0)) {
                interMessage.AppendLine(string.Format("The given CreditPoint ({0} - Education Time: {1}) will not be part of the export, due of missing External Reference Id for the User {2}", creditPoint.Id.ToString(), creditPoint.EducationTime.ToString(), creditPoint.UserId.ToString()));
                success = false;
                goToDo = false;
            }
            
            if (goToDo) {
                try {
                    // set the gutberatenId
                    this.gutberatenId = creditPoint.AgentId;
                    this.WBDBuchungsId = creditPoint.ExternalId;
                    if (! string.IsNullOrEmpty(creditPoint.ContactPersonTitle)) this.AnsprechpartnerTitel = creditPoint.ContactPersonTitle;
                    if (! string.IsNullOrEmpty(creditPoint.ContactPersonEMail)) this.AnsprechpartnerEMail = creditPoint.ContactPersonEMail;
                    if (! string.IsNullOrEmpty(creditPoint.ContactPersonLastname)) this.AnsprechpartnerNachname = creditPoint.ContactPersonLastname;
                    if (! string.IsNullOrEmpty(creditPoint.ContactPersonFirstname)) this.AnsprechpartnerVorname = creditPoint.ContactPersonFirstname;
                    if (! string.IsNullOrEmpty(creditPoint.ContactPersonPhone)) this.AnsprechpartnerTelefonnummer = creditPoint.ContactPersonPhone;
                    success = true;
                } catch (Exception ex) { 
                    interMessage = new StringBuilder(ex.ToString());
                    success = false;
                }
            }
            
            message = interMessage.ToString();
            return success;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public string WBDBuchungsId {
            get {
                return this.wBDBuchungsId;
            }
            set {
                this.wBDBuchungsId = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string gutberatenId {
            get {
                return this._gutberatenId;
            }
            set {
                this._gutberatenId = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=2)]
        public string AnsprechpartnerTitel {
            get {
                return this.ansprechpartnerTitelField;
            }
            set {
                this.ansprechpartnerTitelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=3)]
        public string AnsprechpartnerVorname {
            get {
                return this.ansprechpartnerVornameField;
            }
            set {
                this.ansprechpartnerVornameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=4)]
        public string AnsprechpartnerNachname {
            get {
                return this.ansprechpartnerNachnameField;
            }
            set {
                this.ansprechpartnerNachnameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=5)]
        public string AnsprechpartnerTelefonnummer {
            get {
                return this.ansprechpartnerTelefonnummerField;
            }
            set {
                this.ansprechpartnerTelefonnummerField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=6)]
        public string AnsprechpartnerEMail {
            get {
                return this.ansprechpartnerEMailField;
            }
            set {
                this.ansprechpartnerEMailField = value;
            }
        }
    }
}
