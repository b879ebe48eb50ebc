using System.Xml.Serialization;

namespace PrilaVia.Parameter {
	
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:wbdcoreservices/schema/eingabe/16/01")]
	[System.Xml.Serialization.XmlRootAttribute("BzAbfrageEingabewert", Namespace="urn:wbdcoreservices/schema/eingabe/16/01", IsNullable=false)]
	public class BzAbfrageEingabewert {
		
		private string _gutberatenId;
		
		private eZertifizierungsPeriode zertifizierungsPeriodeField;
		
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
		public eZertifizierungsPeriode ZertifizierungsPeriode {
			get {
				return this.zertifizierungsPeriodeField;
			}
			set {
				this.zertifizierungsPeriodeField = value;
			}
		}
	}
}
