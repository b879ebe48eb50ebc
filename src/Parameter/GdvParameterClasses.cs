/*
 * XML-serializable request types for creating a person record through the web service.
 * ErstanlageEingabeparameter holds the person fields, and its XmlElement Order values fix the
 * element sequence. Kommunikation holds one type and value pair for its communication list.
 * FillData fills an instance from a GdVUser, but only after checkMandatoryFields(true) passes.
 * Because FillData reads ContactData and the user attributes, the user must have gone through
 * loadExtendedData first.
 */
using System;
using System.Xml.Serialization;
using PrilaVia.Objects;
using Veldabex.BizObjects;
using static Veldabex.BizObjects.BOUser;

namespace PrilaVia.Parameter
{
    public class ErstanlageEingabeparameter
    {
        private Kommunikation[] kommunikationsListeField;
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
        /// <summary>
        /// Nullable together with IsNullable=true on its property means a null value is written as
        /// an xsi:nil element rather than left out.
        /// </summary>
        private System.Nullable<eAdressTyp> adressTypField;
        private string adressBemerkungField;
        private eJaNeinSchluessel datenuebermittlungsKennzeichenField;
        private eJaNeinSchluessel datenschutzKennzeichenField;
        private string registerEintragField;
        private ePersonenkreis vermittlerStatusField;
        private eJaNeinSchluessel benachrichtigungPerEmailField;
        private eJaNeinSchluessel tpKennzeichenField;
        private string internesPersonenkennzeichen;

        /// <summary>
        /// XmlElement on an array writes each entry as a repeated KommunikationsListe element with
        /// no wrapper element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("KommunikationsListe", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)]
        public Kommunikation[] KommunikationsListe
        {
            get
            {
                return this.kommunikationsListeField;
            }
            set
            {
                this.kommunikationsListeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 1)]
        public eAnredeSchluessel AnredeSchluessel
        {
            get {
                return this.anredeSchluesselField;
            }
            set {
                this.anredeSchluesselField = value;
            }
        }

        /// <summary>
        /// With IsNullable=true, a null Titel still produces a nil element. Non-nullable string
        /// members such as VorName are simply omitted when null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=2)]
        public string Titel {
            get {
                return this.titelField;
            }
            set {
                this.titelField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=3)]
        public string VorName
        {
            get
            {
                return this.vorNameField;
            }
            set
            {
                this.vorNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=4)]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=5)]
        public string NamensZusatz
        {
            get
            {
                return this.namensZusatzField;
            }
            set
            {
                this.namensZusatzField = value;
            }
        }
        
        /// <summary>
        /// DataType "date" writes only the date part, so any time of day is dropped. If the
        /// property is never set, DateTime.MinValue is written.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, DataType="date", Order=6)]
        public System.DateTime Geburtsdatum
        {
            get {
                return this.geburtsdatumField;
            }
            set {
                this.geburtsdatumField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=7)]
        public string IsoLaendercode
        {
            get
            {
                return this.isoLaendercodeField;
            }
            set
            {
                this.isoLaendercodeField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("Postleitzahl", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=8)]
        public string Postleitzahl
        {
            get
            {
                return this.postleitzahlField;
            }
            set
            {
                this.postleitzahlField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=9)]
        public string Ort
        {
            get
            {
                return this.ortField;
            }
            set
            {
                this.ortField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=10)]
        public string Strasse
        {
            get
            {
                return this.strasseField;
            }
            set
            {
                this.strasseField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=11)]
        public string Hausnummer
        {
            get
            {
                return this.hausnummerField;
            }
            set
            {
                this.hausnummerField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=13)]
        public System.Nullable<eAdressTyp> AdressTyp
        {
            get
            {
                return this.adressTypField;
            }
            set
            {
                this.adressTypField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=14)]
        public string AdressBemerkung
        {
            get
            {
                return this.adressBemerkungField;
            }
            set
            {
                this.adressBemerkungField = value;
            }
        }
        
        /// <summary>
        /// The Ja and Nein flags in FillData come straight from the user attribute booleans.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=15)]
        public eJaNeinSchluessel DatenuebermittlungsKennzeichen
        {
            get
            {
                return this.datenuebermittlungsKennzeichenField;
            }
            set
            {
                this.datenuebermittlungsKennzeichenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=16)]
        public eJaNeinSchluessel DatenschutzKennzeichen
        {
            get
            {
                return this.datenschutzKennzeichenField;
            }
            set
            {
                this.datenschutzKennzeichenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=17)]
        public string RegisterEintrag {
            get {
                return this.registerEintragField;
            }
            set {
                this.registerEintragField = value;
            }
        }
        
        /// <summary>
        /// The public name Personenkreis is backed by vermittlerStatusField. FillData sets it from
        /// the agent status key.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=18)]
        public ePersonenkreis Personenkreis
        {
            get
            {
                return this.vermittlerStatusField;
            }
            set
            {
                this.vermittlerStatusField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=19)]
        public eJaNeinSchluessel BenachrichtigungPerEmail {
            get {
                return this.benachrichtigungPerEmailField;
            }
            set {
                this.benachrichtigungPerEmailField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=20)]
        public eJaNeinSchluessel TpKennzeichen
        {
            get
            {
                return this.tpKennzeichenField;
            }
            set
            {
                this.tpKennzeichenField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=true, Order=21)]
        public string InternesPersonenkennzeichen
        {
            get
            {
                return this.internesPersonenkennzeichen;
            }
            set
            {
                this.internesPersonenkennzeichen = value;
            }
        }
        
        /// <summary>
        /// Returns true only when the mandatory check passes and every assignment succeeds. A
        /// failed check wraps its list of missing fields into message. A thrown exception puts its
        /// text into message and can leave the properties partly filled.
        /// </summary>
        public bool FillData(GdVUser user, out string message)
        {
            bool res = false;
            message = string.Empty;
            // When the check passes, message comes back empty, so the success path returns an
            // empty message.
            if (user.checkMandatoryFields(true, out message))
            {
                try
                {
                    // Empty strings produce empty elements. Null would produce nil elements, since
                    // both properties are nullable.
                    this.AdressBemerkung = "";
                    this.NamensZusatz = "";
                    
                    this.Titel = user.Title;
                    this.VorName = user.Firstname;
                    this.Name = user.Lastname;
                    // The mandatory check already requires a birthday, so this branch is always
                    // taken here.
                    if (user.Birthday.HasValue)
                        this.Geburtsdatum = user.Birthday.Value;

                    // Only a salutation equal to "frau", ignoring case, selects Item002. "Herr",
                    // "Divers" and an empty salutation all keep Item001.
                    this.AnredeSchluessel = eAnredeSchluessel.Item001;
                    if (user.Salutation.ToLower().Equals("frau"))
                        this.AnredeSchluessel = eAnredeSchluessel.Item002;

                    this.IsoLaendercode = user.ContactData.CountryValue.ToString();
                    // Writing the backing fields directly has the same effect as the setters,
                    // which only assign.
                    this.postleitzahlField = user.ContactData.ZipCode;
                    this.ortField = user.ContactData.Town;
                    // Reset to null first, so a missing street or house number is serialized as a
                    // nil element.
                    this.Strasse = null;
                    this.Hausnummer = null;
                    if (!string.IsNullOrEmpty(user.ContactData.Street))
                        this.Strasse = user.ContactData.Street;
                    if (!string.IsNullOrEmpty(user.ContactData.Number))
                        this.Hausnummer = user.ContactData.Number;

                    
                    // The numeric user id serves as the internal person key.
                    this.InternesPersonenkennzeichen = user.UserId.ToString();
                    this.DatenuebermittlungsKennzeichen = user.TransmitionFlag ? eJaNeinSchluessel.ja : eJaNeinSchluessel.nein;
                    this.DatenschutzKennzeichen = user.ProtectionFlag ? eJaNeinSchluessel.ja : eJaNeinSchluessel.nein;
                    this.BenachrichtigungPerEmail = user.EMailNotification ? eJaNeinSchluessel.ja : eJaNeinSchluessel.nein;
                    this.TpKennzeichen = user.TPService ? eJaNeinSchluessel.ja : eJaNeinSchluessel.nein;
                    // Only a Company contact type selects Item002. Every other contact type gets
                    // Item001.
                    if (user.ContactData.Type == ContactType.Company)
                    {
                        this.AdressTyp = eAdressTyp.Item002;
                    }
                    else
                    {
                        this.AdressTyp = eAdressTyp.Item001;
                    }

                    // The lowercased status key picks the Personenkreis value. For example,
                    // "AgentStatus3" gives Item002, and any unlisted key gives Item006. The
                    // mandatory check has already ensured that the key is not empty.
                    switch (user.PlainAgentStatus.ToLower())
                    {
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

                    // The array has five fixed slots. Slots 0 to 2 are always filled. Slots 3 and
                    // 4 stay null without a phone or mobile number. A user with only a mobile
                    // number gets it in slot 1 as the authentication phone and again in slot 4,
                    // with slot 3 null.
                    this.KommunikationsListe = new Kommunikation[5];
                    Kommunikation k = new Kommunikation();
                    // The serializer reads KommunikationsTypSpecified to decide whether to write
                    // KommunikationsTyp, so this must be true for the type to appear.
                    k.KommunikationsTypSpecified = true;
                    k.KommunikationsTyp = eKommunikationsTyp.Item064; //harcoded def
                    // The mail may be empty here when mail notification is off, because the check
                    // requires a mail only in that case.
                    k.KommunikationsWert = user.AuthentificationMail;
                    this.KommunikationsListe[0] = k;
                   
                    k = new Kommunikation();
                    k.KommunikationsTypSpecified = true;
                    k.KommunikationsTyp = eKommunikationsTyp.Item065; //harcoded def
                    k.KommunikationsWert = user.AuthentificationPhone;
                    this.KommunikationsListe[1] = k;

                    k = new Kommunikation();
                    k.KommunikationsTypSpecified = true;
                    k.KommunikationsTyp = eKommunikationsTyp.Item050; //harcoded def
                    k.KommunikationsWert = user.AuthentificationMail;
                    this.KommunikationsListe[2] = k;

                    if (!string.IsNullOrEmpty(user.ContactData.Phone))
                    {
                        k = new Kommunikation();
                        k.KommunikationsTypSpecified = true;
                        k.KommunikationsTyp = eKommunikationsTyp.Item001; //harcoded def
                        k.KommunikationsWert = user.ContactData.Phone;
                        this.KommunikationsListe[3] = k;
                    }
                    if (!string.IsNullOrEmpty(user.ContactData.Mobile))
                    {
                        k = new Kommunikation();
                        k.KommunikationsTypSpecified = true;
                        k.KommunikationsTyp = eKommunikationsTyp.Item020; //harcoded def
                        k.KommunikationsWert = user.ContactData.Mobile;
                        this.KommunikationsListe[4] = k;
                    }

                    res = true;
                }
                catch (Exception e)
                {
                    message = e.ToString();
                    res = false;
                }
            }
            else
            {
                message = string.Format("Missing mandatory fields ({0}) for user ({1})", message, user.ToString());
                res = false;
            }
            return res;
        }
    }
    
    /// <summary>
    /// One communication entry: a type code plus its value, such as a phone number or a mail
    /// address.
    /// </summary>
    public class Kommunikation
    {
        private eKommunikationsTyp kommunikationsTypField;
        private bool kommunikationsTypFieldSpecified;
        private string kommunikationsWertField;

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public eKommunikationsTyp KommunikationsTyp
        {
            get
            {
                return this.kommunikationsTypField;
            }
            set
            {
                this.kommunikationsTypField = value;
            }
        }
        
        /// <summary>
        /// XmlIgnore keeps the flag itself out of the XML. Its default of false drops the
        /// KommunikationsTyp element.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool KommunikationsTypSpecified
        {
            get
            {
                return this.kommunikationsTypFieldSpecified;
            }
            set
            {
                this.kommunikationsTypFieldSpecified = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string KommunikationsWert
        {
            get
            {
                return this.kommunikationsWertField;
            }
            set
            {
                this.kommunikationsWertField = value;
            }
        }
    }
}
