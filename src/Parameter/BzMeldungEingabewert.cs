using System;
using System.Text;
using System.Xml.Serialization;
using PrilaVia.Objects;

namespace PrilaVia.Parameter {
    /// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:wbdcoreservices/schema/eingabe/16/01")]
    [System.Xml.Serialization.XmlRootAttribute("BzMeldungEingabewert", Namespace="urn:wbdcoreservices/schema/eingabe/16/01", IsNullable=false)]
    public class BzMeldungEingabewert {
        
        private string _gutberatenId;
        private string nameBildungsmassnahme;
        private long bildungszeit;
        private System.DateTime seminarDatumVonField;
        private System.DateTime seminarDatumBisField;
        private eLernArt lernArtField;
        private eLernInhalt lernInhaltField;
        private string interneBuchungsIdField;
        private string ansprechpartnerTitelField;
        private string ansprechpartnerVornameField;
        private string ansprechpartnerNachnameField;
        private string ansprechpartnerTelefonnummerField;
        private string ansprechpartnerEMailField;
        
        public bool FillData(GdVUserCreditPoint creditPoint, out string message) 
        {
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
                    this.NameBildungsmassnahme = creditPoint.Title;
                    this.bildungszeit = creditPoint.EducationTime;
                    this.SeminarDatumVon = creditPoint.StartDate;
                    this.SeminarDatumBis = creditPoint.EndDate;
                    switch (creditPoint.PlainLearningType.ToLower()) {
                        case "presence":
                            this.LernArt = eLernArt.Item001;
                            break;
                        case "blendedlearning":
                            this.LernArt = eLernArt.Item003;
                            break;
                        case "guidedelearning":
                            this.LernArt = eLernArt.Item004;
                            break;
                        case "selfdirectedelearning":
                            this.LernArt = eLernArt.Item005;
                            break;
                        case "learningatworkplace":
                            this.LernArt = eLernArt.Item006;
                            break;
                        default:
                            this.LernArt = eLernArt.Item002;
                            break;
                    }
                    switch (creditPoint.PlainLearningContent.ToLower()) {
                        case "insurance2":
                            this.LernInhalt = eLernInhalt.Item002;
                            break;
                        case "insurance3":
                            this.LernInhalt = eLernInhalt.Item003;
                            break;
                        case "insurance4":
                            this.LernInhalt = eLernInhalt.Item005;
                            break;
                        case "insurance5general":// General
                            this.LernInhalt = eLernInhalt.Item006;
                            break;
                        case "insurance6business":
                            this.LernInhalt = eLernInhalt.Item004;
                            break;
                        case "consulting":
                            this.LernInhalt = eLernInhalt.Item007;
                            break;
                        default:
                            this.LernInhalt = eLernInhalt.Item001;
                            break;
                    }
                    this.InterneBuchungsId = creditPoint.ExportId.ToString();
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
        public string gutberatenId {
            get {
                return this._gutberatenId;
            }
            set {
                this._gutberatenId = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string NameBildungsmassnahme {
            get {
                return this.nameBildungsmassnahme;
            }
            set {
                this.nameBildungsmassnahme = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=2)]
        public long Bildungszeit {
            get {
                return this.bildungszeit;
            }
            set {
                this.bildungszeit = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=3)]
        public System.DateTime SeminarDatumVon {
            get {
                return this.seminarDatumVonField;
            }
            set {
                this.seminarDatumVonField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=4)]
        public System.DateTime SeminarDatumBis {
            get {
                return this.seminarDatumBisField;
            }
            set {
                this.seminarDatumBisField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=5)]
        public eLernArt LernArt {
            get {
                return this.lernArtField;
            }
            set {
                this.lernArtField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=6)]
        public eLernInhalt LernInhalt {
            get {
                return this.lernInhaltField;
            }
            set {
                this.lernInhaltField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=7)]
        public string InterneBuchungsId {
            get {
                return this.interneBuchungsIdField;
            }
            set {
                this.interneBuchungsIdField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=8)]
        public string AnsprechpartnerTitel {
            get {
                return this.ansprechpartnerTitelField;
            }
            set {
                this.ansprechpartnerTitelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=9)]
        public string AnsprechpartnerVorname {
            get {
                return this.ansprechpartnerVornameField;
            }
            set {
                this.ansprechpartnerVornameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=10)]
        public string AnsprechpartnerNachname {
            get {
                return this.ansprechpartnerNachnameField;
            }
            set {
                this.ansprechpartnerNachnameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=11)]
        public string AnsprechpartnerTelefonnummer {
            get {
                return this.ansprechpartnerTelefonnummerField;
            }
            set {
                this.ansprechpartnerTelefonnummerField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=12)]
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
