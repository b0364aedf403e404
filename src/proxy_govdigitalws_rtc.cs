// SOAP client of the govdigital RTC web service: SOAP 1.1 document/literal wrapped, namespace http://nfse.abrasf.org.br.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_govdigitalws_rtc
{
    /// <summary>
    /// Each method posts a SOAP 1.1 envelope to the inherited Url. This class never sets Url, so
    /// the caller assigns it before the first call.
    /// </summary>
    [WebServiceBinding(Name = "NfseServiceImplPctuServiceSoapBinding", Namespace = NAMESPACE)]
    public class NfseServiceImplPctuService : SoapHttpClientProtocol
    {
        private const string NAMESPACE = "http://nfse.abrasf.org.br";

        /// <summary>
        /// In wrapped literal style, both parameters become string elements nfseCabecMsg and
        /// nfseDadosMsg inside RecepcionarLoteRpsSincronoRequest, so XML passed in travels as
        /// escaped text. The SOAPAction header is the namespace plus /RecepcionarLoteRpsSincrono.
        /// </summary>
        [SoapDocumentMethod(NAMESPACE + "/RecepcionarLoteRpsSincrono", RequestElementName = "RecepcionarLoteRpsSincronoRequest", RequestNamespace = NAMESPACE,
            ResponseElementName = "RecepcionarLoteRpsSincronoResponse", ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRpsSincrono(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Invoke finds the SOAP attributes by this method name, so the string has to match the
            // method. Element 0 of its result is the text of outputXML.
            return (string)Invoke("RecepcionarLoteRpsSincrono", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        /// <summary>
        /// This method builds the same envelope shape as the other two; only the operation name,
        /// SOAPAction and wrapper element names change.
        /// </summary>
        [SoapDocumentMethod(NAMESPACE + "/SubstituirNfse", RequestElementName = "SubstituirNfseRequest", RequestNamespace = NAMESPACE,
            ResponseElementName = "SubstituirNfseResponse", ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string SubstituirNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("SubstituirNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/CancelarNfse", RequestElementName = "CancelarNfseRequest", RequestNamespace = NAMESPACE,
            ResponseElementName = "CancelarNfseResponse", ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}
