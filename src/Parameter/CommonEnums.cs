using System.Xml.Serialization;

namespace PrilaVia.Parameter
{
    /// <summary>
    /// 70
    /// Besondere Personengruppen müssen den Personenkreis angeben.
    /// </summary>
    public enum ePersonenkreis
    {
        /// <summary>
        /// Versicherungsvermittler
        /// </summary>
        [XmlEnum("001")]
        Item001, 
        
        /// <summary>
        /// Finanzanlagenvermittler
        /// </summary>
        [XmlEnum("002")]
        Item002,

        /// <summary>
        /// Immobilienkreditvermittler
        /// </summary>
        [XmlEnum("003")]
        Item003, 

        /// <summary>
        /// Beteiligungsvermittler
        /// </summary>
        [XmlEnum("004")]
        Item004, 

        /// <summary>
        /// Maklerservice Versicherungen
        /// </summary>
        [XmlEnum("005")]
        Item005, 

        /// <summary>
        /// Maklerservice Kapitalanlagen
        /// </summary>
        [XmlEnum("006")]
        Item006, 

        /// <summary>
        /// Versicherungsmakler
        /// </summary>
        [XmlEnum("007")]        
        Item007,

        /// <summary>
        /// Finanzanlagenvermittler
        /// </summary>
        [XmlEnum("008")]        
        Item008,

        /// <summary>
        /// Versicherungsmakler
        /// </summary>
        [XmlEnum("009")]        
        Item009,

        /// <summary>
        /// Finanzanlagenvermittler
        /// </summary>
        [XmlEnum("010")]        
        Item010,
    }
    
    /// <summary>
    /// The XmlEnum strings are the codes sent on the wire; member order and the underlying int
    /// values are not.
    /// </summary>
    public enum eAdressTyp
    {
        [XmlEnum("001")]
        Item001,

        [XmlEnum("002")]
        Item002,

        [XmlEnum("010")]
        Item010,
    }

    /// <summary>
    /// The codes are not in declaration order (060 comes before 050), so never convert the
    /// underlying int to a code.
    /// </summary>
    public enum eKommunikationsTyp
    {
        /// <summary>
        /// Postanschrift
        /// </summary>
        [XmlEnum("001")]
        Item001,

        /// <summary>
        /// E-Mail
        /// </summary>
        [XmlEnum("020")]
        Item020,

        /// <summary>
        /// Mobiltelefon
        /// </summary>
        [XmlEnum("060")]
        Item060,

        /// <summary>
        /// Telefon
        /// </summary>
        [XmlEnum("050")]
        Item050,

        /// <summary>
        /// Telefax direkt
        /// </summary>
        [XmlEnum("064")]
        Item064,

        /// <summary>
        /// Sonstige Telefax
        /// </summary>
        [XmlEnum("065")]
        Item065,
    }

    /// <summary>
    /// 33
    /// Kennzeichnung der Art der Bestätigung für die Zertifizierungs-Periode:
    /// 001 = rollierend bei Beantragung
    /// 002 = Jahr
    /// 003 = Monat
    /// Der Standardwert ist 002.
    /// </summary>
    public enum eZertifizierungsPeriode
    {
        /// <summary>
        /// The summary gives 002 as the default, but an unset field of this type holds Item001, the
        /// first member.
        /// </summary>
        [XmlEnum("001")]
        Item001,
        
        [XmlEnum("002")]
        Item002,
        
        [XmlEnum("003")]
        Item003,
    }

    /// <summary>
    /// 240
    /// Anredeschlüssel der VB
    /// </summary>
    public enum eAnredeSchluessel
    {
        /// <summary>
        /// Frau
        /// </summary>
        [XmlEnum("001")]
        Item001,

        /// <summary>
        /// Herr
        /// </summary>
        [XmlEnum("002")]
        Item002
    }

    /// <summary>
    /// 123
    /// Art der Lernunterlage
    /// </summary>
    public enum eLernArt
    {
        /// <summary>
        /// Schriftliche Lerneinheiten
        /// </summary>
        [XmlEnum("001")]
        Item001,

        /// <summary>
        /// Zusammenfassungsblatt
        /// </summary>
        [XmlEnum("002")]
        Item002,

        /// <summary>
        /// Ergänzendes Fachbuch
        /// </summary>
        [XmlEnum("003")]
        Item003,

        /// <summary>
        /// Ergänzende Skripte
        /// </summary>
        [XmlEnum("004")]
        Item004,

        /// <summary>
        /// Literaturempfehlung
        /// </summary>
        [XmlEnum("005")]
        Item005,

        /// <summary>
        /// Zusammenfassungsblatt für Teilgebiete
        /// </summary>
        [XmlEnum("006")]
        Item006,

        /// <summary>
        /// Sonstiges (nur neue Lernkonzepte zu melden)
        /// </summary>
        [XmlEnum("007")]
        Item007,
    }

    /// <summary>
    /// The codes 001 to 004 and 005 to 007 look like answers to two different questions in one
    /// enum; keep the codes unchanged.
    /// </summary>
    public enum eLernInhalt
    {
        /// <summary>
        /// ich hätte meine Beratung besser durchführen können
        /// </summary>
        [XmlEnum("001")]
        Item001,

        /// <summary>
        /// hat meine bestehenden Fachkenntnisse gefestigt
        /// </summary>
        [XmlEnum("002")]
        Item002,

        /// <summary>
        /// konnte meine Fachkenntnisse erweitern
        /// </summary>
        [XmlEnum("003")]
        Item003,

        /// <summary>
        /// habe ich überwiegend bereits gewusst
        /// </summary>
        [XmlEnum("004")]
        Item004,

        /// <summary>
        /// angemessen
        /// </summary>
        [XmlEnum("005")]
        Item005,

        /// <summary>
        /// zu umfangreich
        /// </summary>
        [XmlEnum("006")]
        Item006,

        /// <summary>
        /// zu oberflächlich
        /// </summary>
        [XmlEnum("007")]
        Item007,
    }

    /// <summary>
    /// 330
    /// Die VB hat die Wahlmöglichkeiten:
    /// einmaligen Datenbestand in das PYV einspielen
    /// die automatisierte Synchronisation aktivieren
    /// Der Standardwert ist nein.
    /// </summary>
    public enum eSynchronisationsstrategie
    {
        /// <summary>
        /// einmaligen Datenbestand in das PYV einspielen
        /// </summary>
        [XmlEnum("0")]
        Item0,

        /// <summary>
        /// die automatisierte Synchronisation aktivieren
        /// </summary>
        [XmlEnum("1")]
        Item1
    }

    /// <summary>
    /// nein / ja
    /// </summary>
    public enum eJaNeinSchluessel
    {
        /// <summary>
        /// nein
        /// </summary>
        nein,

        /// <summary>
        /// ja
        /// </summary>
        ja
    }

    /// <summary>
    /// 230
    /// Datumswert auf dem die Selektion im PYV basiert:
    /// Selektionsdatum = 0 (Buchungsdatum)
    /// Selektionsdatum = 1 (Stornierungsdatum)
    /// Standardwert ist 0.
    /// </summary>
    public enum datumAuswahlCt
    {
        /// <summary>
        /// Buchungsdatum
        /// </summary>
        BUCHUNGSDATUM,

        /// <summary>
        /// Stornierungsdatum
        /// </summary>
        STORNODATUM
    }
}
