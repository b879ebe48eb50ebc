using System;
using System.Xml.Serialization;
using PrilaVia.Objects;
using Veldabex.BizObjects;

namespace PrilaVia.Parameter {
    /// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:wbdcoreservices/schema/eingabe/16/01")]
    [System.Xml.Serialization.XmlRootAttribute("KontoAenderungEingabeparameter", Namespace="urn:wbdcoreservices/schema/eingabe/16/01", IsNullable=false)]
    public class KontoAenderungEingabeparameter {
        
        private Kommunikation[] kommunikationsListeField;
        
        private string _gutberatenId;
        
        private string internesPersonenkennzeichen;
        
        private eAnredeSchluessel anredeSchluesselField;
        
        private string titelField;
        
        private string vorNameField;
        
        private string nameField;
        
        private string namensZusatzField;
        
        private System.DateTime geburtsdatumField;
        
        private string isoLaendercodeField;
        
        private string postleitzahlField;
        
        private string ortField;
        
        private string strasseField;
        
        private string hausnummerField;
        
        private System.Nullable<eAdressTyp> adressTypField;
        
        private bool adressTypFieldSpecified;
        
        private string adressBemerkungField;
        
        private string registerEintragField;
        
        private ePersonenkreis personenkreis;
        
        private eJaNeinSchluessel benachrichtigungPerEmailField;
        
        private System.Nullable<eSynchronisationsstrategie> synchronisationsstrategie;
        
        public bool FillData(GdVUser user, out string message) {
            bool success = false;
            message = string.Empty;
            if (user.checkMandatoryFields(true, out message)) {
                try {
                    this.AdressBemerkung = "";
                    this.NamensZusatz = "";
                    this.gutberatenId = user.AgentId;
                    this.Titel = user.Title;
                    this.VorName = user.Firstname;
                    this.Name = user.Lastname;
                    if (user.Birthday.HasValue) this.Geburtsdatum = user.Birthday.Value;
                    this.AnredeSchluessel = eAnredeSchluessel.Item001;
                    if (user.Salutation.ToLower().Equals("frau")) this.AnredeSchluessel = eAnredeSchluessel.Item002;
                    this.IsoLaendercode = user.ContactData.CountryValue.ToString();
                    this.postleitzahlField = user.ContactData.ZipCode;
                    this.ortField = user.ContactData.Town;
                    this.Strasse = null;
                    this.Hausnummer = null;
                    if (! string.IsNullOrEmpty(user.ContactData.Street)) this.Strasse = user.ContactData.Street;
                    if (! string.IsNullOrEmpty(user.ContactData.Number)) this.Hausnummer = user.ContactData.Number;
                    this.InternesPersonenkennzeichen = user.UserId.ToString();
                    this.BenachrichtigungPerEmail = user.EMailNotification ? eJaNeinSchluessel.ja : eJaNeinSchluessel.nein;
                    this.AdressTypSpecified = true;
                    if (user.ContactData.Type == BOUser.ContactType.Company) {
                        this.AdressTyp = eAdressTyp.Item002;
                    } else {
                        this.AdressTyp = eAdressTyp.Item001;
                    }
                    switch (user.PlainAgentStatus.ToLower()) {
                        case "agentstatus1":
                            this.Personenkreis = ePersonenkreis.Item005;
                            break;
                        case "agentstatus2":
                            this.Personenkreis = ePersonenkreis.Item003;
                            break;
                        case "agentstatus3":
                            this.Personenkreis = ePersonenkreis.Item002;
                            break;
                        case "agentstatus4":
                            this.Personenkreis = ePersonenkreis.Item001;
                            break;
                        case "agentstatus5":
                            this.Personenkreis = ePersonenkreis.Item004;
                            break;
                        case "agentstatus6":
                            this.Personenkreis = ePersonenkreis.Item007;
                            break;
                        case "agentstatus7":
                            this.Personenkreis = ePersonenkreis.Item008;
                            break;
                        case "agentstatus8":
                            this.Personenkreis = ePersonenkreis.Item009;
                            break;
                        case "agentstatus9":
                            this.Personenkreis = ePersonenkreis.Item010;
                            break;
                        default:
                            this.Personenkreis = ePersonenkreis.Item006;
                            break;
                    }
                    // Fill in the Authentification data
                    kommunikationsListeField = new Kommunikation[5];
                    Kommunikation kt = new Kommunikation();
                    kt.KommunikationsTypSpecified = true;
                    kt.KommunikationsTyp = eKommunikationsTyp.Item064;
                    kt.KommunikationsWert = user.AuthentificationMail;
                    this.kommunikationsListeField[0] = kt;
                    kt = new Kommunikation();
                    kt.KommunikationsTypSpecified = true;
                    kt.KommunikationsTyp = eKommunikationsTyp.Item065;
                    kt.KommunikationsWert = user.AuthentificationPhone;
                    this.kommunikationsListeField[1] = kt;
                    kt = new Kommunikation();
                    kt.KommunikationsTypSpecified = true;
                    kt.KommunikationsTyp = eKommunikationsTyp.Item050;
                    kt.KommunikationsWert = user.AuthentificationMail;
                    kommunikationsListeField[2] = kt;
                    // Front End Pohone number
                    if (! string.IsNullOrEmpty(user.ContactData.Phone)) {
                        kt = new Kommunikation();
                        kt.KommunikationsTypSpecified = true;
                        kt.KommunikationsTyp = eKommunikationsTyp.Item001;
                        kt.KommunikationsWert = user.ContactData.Phone;
                        this.kommunikationsListeField[3] = kt;
                    }
                    if (! string.IsNullOrEmpty(user.ContactData.Mobile)) {
                        kt = new Kommunikation();
                        kt.KommunikationsTypSpecified = true;
                        kt.KommunikationsTyp = eKommunikationsTyp.Item020;
                        kt.KommunikationsWert = user.ContactData.Mobile;
                        this.kommunikationsListeField[4] = kt;
                    }
                    this.Synchronisationsstrategie = eSynchronisationsstrategie.Item1;
                    success = true;
                } catch (Exception ex) {
                    message = ex.ToString();
                    success = false;
                }
            } else {
                message = string.Format("Missing mandatory fields ({0}) for user ({1})", message, user.ToString());
                success = false;
            }
            return success;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("KommunikationsListe", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public Kommunikation[] KommunikationsListe {
            get {
                return this.kommunikationsListeField;
            }
            set {
                this.kommunikationsListeField = value;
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
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=2)]
        public string InternesPersonenkennzeichen {
            get {
                return this.internesPersonenkennzeichen;
            }
            set {
                this.internesPersonenkennzeichen = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=3)]
        public eAnredeSchluessel AnredeSchluessel {
            get {
                return this.anredeSchluesselField;
            }
            set {
                this.anredeSchluesselField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=4)]
        public string Titel {
            get {
                return this.titelField;
            }
            set {
                this.titelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=5)]
        public string VorName {
            get {
                return this.vorNameField;
            }
            set {
                this.vorNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=6)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=7)]
        public string NamensZusatz {
            get {
                return this.namensZusatzField;
            }
            set {
                this.namensZusatzField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="date", Order=8)]
        public System.DateTime Geburtsdatum {
            get {
                return this.geburtsdatumField;
            }
            set {
                this.geburtsdatumField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=9)]
        public string IsoLaendercode {
            get {
                return this.isoLaendercodeField;
            }
            set {
                this.isoLaendercodeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=10)]
        public string Postleitzahl {
            get {
                return this.postleitzahlField;
            }
            set {
                this.postleitzahlField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=11)]
        public string Ort {
            get {
                return this.ortField;
            }
            set {
                this.ortField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=12)]
        public string Strasse {
            get {
                return this.strasseField;
            }
            set {
                this.strasseField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=13)]
        public string Hausnummer {
            get {
                return this.hausnummerField;
            }
            set {
                this.hausnummerField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=15)]
        public System.Nullable<eAdressTyp> AdressTyp {
            get {
                return this.adressTypField;
            }
            set {
                this.adressTypField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool AdressTypSpecified {
            get {
                return this.adressTypFieldSpecified;
            }
            set {
                this.adressTypFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=16)]
        public string AdressBemerkung {
            get {
                return this.adressBemerkungField;
            }
            set {
                this.adressBemerkungField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=17)]
        public string RegisterEintrag {
            get {
                return this.registerEintragField;
            }
            set {
                this.registerEintragField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=19)]
        public ePersonenkreis Personenkreis {
            get {
                return this.personenkreis;
            }
            set {
                this.personenkreis = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=20)]
        public eJaNeinSchluessel BenachrichtigungPerEmail {
            get {
                return this.benachrichtigungPerEmailField;
            }
            set {
                this.benachrichtigungPerEmailField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=21)]
        public System.Nullable<eSynchronisationsstrategie> Synchronisationsstrategie {
            get {
                return this.synchronisationsstrategie;
            }
            set {
                this.synchronisationsstrategie = value;
            }
        }
    }
}
