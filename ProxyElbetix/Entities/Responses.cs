/*
 * Defines the shapes into which RESTServiceCaller's JavaScriptSerializer reads each JSON answer of
 * the Elbetix service. Each answer is an outer class whose one property is named Respuesta plus
 * the resource, holding a RespuestaWsCC subclass with Resultado, MensajeResultado and that
 * resource's own values. Properties are matched to JSON keys by name, so a renamed property is
 * left at its default. Answers of the same shape share it by inheritance, and three methods
 * reshape data before it is shown: masking a card number, ordering transactions and joining a
 * name.
 */
using System.Collections.Generic;
using System.Linq;

namespace ProxyElbetix.Entities
{
    /// <summary>
    /// RespuestaWsCC: the answer of a resource of the Elbetix service, under the key Respuesta + the resource's name:
    /// its result ("0" or "0000" when done, "99" when the session expired) and message.
    /// </summary>
    public class RespuestaWsCC : JsonEntity
    {
        /// <summary>
        /// Kept as text, so a code such as "0000" keeps its zeros and is not the same string as
        /// "0".
        /// </summary>
        public string Resultado { get; set; }
        public string MensajeResultado { get; set; }
    }

    public class RespuestaWsCCLogin : RespuestaWsCC
    {
        /// <summary>
        /// Stored by ValidateSession in SessionResources.Token and then sent in the Token header of
        /// every call made in the session.
        /// </summary>
        public string Token { get; set; }
    }

    public class LoginResponse : JsonEntity
    {
        /// <summary>
        /// This property's name is the key of the login answer; if it did not match, it would stay
        /// null and ValidateSession's read of Token would throw, which that method catches and
        /// turns into no token.
        /// </summary>
        public RespuestaWsCCLogin RespuestaWsCCLogin { get; set; }
    }

    /// <summary>The value of one UDI in pesos</summary>
    public class RespuestaWsCCValorUDIs : RespuestaWsCC
    {
        /// <summary>
        /// Read as double, while the balances and amounts below are decimal.
        /// </summary>
        public double ValorUDI { get; set; }
    }

    public class UDIsResponse : JsonEntity
    {
        public RespuestaWsCCValorUDIs RespuestaWsCCValorUDIs { get; set; }
    }

    public class RespuestaWsCCAutenticacionFaseUno : RespuestaWsCC
    {
        public string IdCliente { get; set; }
        public string IdProspecto { get; set; }
    }

    public class AuthPhaseOne : JsonEntity
    {
        public RespuestaWsCCAutenticacionFaseUno RespuestaWsCCAutenticacionFaseUno { get; set; }
    }

    public class RespuestaWsCCObtenerPreguntasAutenticacion : RespuestaWsCC
    {
        public string PreguntaSecreta { get; set; }
    }

    public class AuthQuestionsResponse : JsonEntity
    {
        public RespuestaWsCCObtenerPreguntasAutenticacion RespuestaWsCCObtenerPreguntasAutenticacion { get; set; }
    }

    /// <summary>Valida: "S" the answer is right, "N" it is not, "X" not validated</summary>
    public class RespuestaWsCCValidaRespuestaPreguntaSecreta : RespuestaWsCC
    {
        public string Valida { get; set; }
    }

    public class ValidateAnswerResponse : JsonEntity
    {
        public RespuestaWsCCValidaRespuestaPreguntaSecreta RespuestaWsCCValidaRespuestaPreguntaSecreta { get; set; }
    }

    /// <summary>A customer of the bank; ID is the customer's record in the product</summary>
    public class RespuestaWsCCObtieneInformacionCliente : RespuestaWsCC
    {
        public string ID { get; set; }
        /// <summary>
        /// Each of these nine values goes to one Customers field in CustomerManager.Create: Nombre
        /// to FirstName, ApellidoPaterno to LastName, ApellidoMaterno to SecondLastName, and the
        /// address parts to their fields.
        /// </summary>
        public string Nombre { get; set; }
        public string ApellidoPaterno { get; set; }
        public string ApellidoMaterno { get; set; }
        /// <summary>
        /// Kept as the service's text and stored unchanged in the Birthdate field by
        /// CustomerManager.Create; no date is parsed here.
        /// </summary>
        public string FechaNacimiento { get; set; }
        public string Calle { get; set; }
        public string NumeroExterior { get; set; }
        public string Municipio { get; set; }
        public string Estado { get; set; }
        public string CodigoPostal { get; set; }
    }

    public class CustomerInfoResponse : JsonEntity
    {
        public RespuestaWsCCObtieneInformacionCliente RespuestaWsCCObtieneInformacionCliente { get; set; }
    }

    public class RespuestaWsCCInformacionCliente : RespuestaWsCC
    {
        public string Nombre { get; set; }
        public string ApellidoPaterno { get; set; }
        public string ApellidoMaterno { get; set; }
        public string EstatusCliente { get; set; }

        public string GetFullName()
        {
            // Skips null and empty parts, so no double spaces appear: Nombre "Ana",
            // ApellidoPaterno null and ApellidoMaterno "Ruiz" give "Ana Ruiz", and all three empty
            // give "".
            return string.Join(" ", new[] { Nombre, ApellidoPaterno, ApellidoMaterno }.Where(n => !string.IsNullOrEmpty(n)));
        }
    }

    public class GeneralInfoResponse : JsonEntity
    {
        public RespuestaWsCCInformacionCliente RespuestaWsCCInformacionCliente { get; set; }
    }

    public class RespuestaWsCCConsultaSaldoCuentaEje : RespuestaWsCC
    {
        /// <summary>
        /// Decimal, so the balance keeps exact cents when read from the JSON number.
        /// </summary>
        public decimal SaldoDisponible { get; set; }
    }

    public class AccountBalanceResponse : JsonEntity
    {
        public RespuestaWsCCConsultaSaldoCuentaEje RespuestaWsCCConsultaSaldoCuentaEje { get; set; }
    }

    public class ProductosCollection : JsonEntity
    {
        /// <summary>
        /// JavaScriptSerializer builds the object through this public parameterless constructor, so
        /// it must stay; values it does not find in the JSON stay null.
        /// </summary>
        public ProductosCollection()
        {
        }

        /// <summary>A product with empty values to fill</summary>
        public ProductosCollection(bool empty)
        {
            // With empty true, the three ids start as "" rather than null; false leaves them null.
            if (empty)
                IdCliente = IdProducto = DescripcionProducto = "";
        }

        public string IdCliente { get; set; }
        public string IdProducto { get; set; }
        public string DescripcionProducto { get; set; }
    }

    public class Productos : JsonEntity
    {
        /// <summary>
        /// Named like its element type, as the JSON key requires; null when the answer has no such
        /// key.
        /// </summary>
        public List<ProductosCollection> ProductosCollection { get; set; }
    }

    public class RespuestaWsCCObtieneInformacionProductosCliente : RespuestaWsCC
    {
        public Productos Productos { get; set; }
    }

    public class CustomerInfoProductsResponse : JsonEntity
    {
        public RespuestaWsCCObtieneInformacionProductosCliente RespuestaWsCCObtieneInformacionProductosCliente { get; set; }
    }

    public class RespuestaWsCCConsultaInformacionCuentaEje : RespuestaWsCC
    {
        public string NumeroDeCuenta { get; set; }
        public string NumeroTarjeta { get; set; }
        public string EstatusTarjeta { get; set; }
        public decimal SaldoDisponible { get; set; }

        /// <summary>Masks the card number for display: only its last four digits are shown</summary>
        public void PrepareResponse()
        {
            // Null and strings of four characters or fewer are left as they are. A 16-digit number
            // becomes twelve '*' followed by its last four digits, and every character before
            // those four is masked, separators included. A second call gives the same string,
            // since the last four stay visible.
            if (NumeroTarjeta != null && NumeroTarjeta.Length > 4)
                NumeroTarjeta = new string('*', NumeroTarjeta.Length - 4) + NumeroTarjeta.Substring(NumeroTarjeta.Length - 4);
        }
    }

    public class AccountInfoResponse : JsonEntity
    {
        public RespuestaWsCCConsultaInformacionCuentaEje RespuestaWsCCConsultaInformacionCuentaEje { get; set; }
    }

    public class TransaccionesCollection : JsonEntity
    {
        public string Fecha { get; set; }
        public string Descripcion { get; set; }
        public decimal Importe { get; set; }
    }

    public class Transacciones : JsonEntity
    {
        public List<TransaccionesCollection> TransaccionesCollection { get; set; }

        /// <summary>Puts the newest transactions first; no transactions give an empty list</summary>
        public void PrepareResponse()
        {
            // A null list becomes an empty one. Fecha is ordered as text, so newest first holds
            // only when its text sorts like the date, as year-month-day does and day/month/year
            // does not; equal Fecha values keep the service's order.
            TransaccionesCollection = (TransaccionesCollection ?? new List<TransaccionesCollection>()).OrderByDescending(t => t.Fecha).ToList();
        }
    }

    public class RespuestaWsCCConsultaTransacciones : RespuestaWsCC
    {
        public Transacciones Transacciones { get; set; }
    }

    public class TransactionsResponse : JsonEntity
    {
        public RespuestaWsCCConsultaTransacciones RespuestaWsCCConsultaTransacciones { get; set; }
    }

    /// <summary>
    /// Carries only the result code and message; the wrapper below reads it under its own key.
    /// </summary>
    public class RespuestaWsCCActivacionTarjeta : RespuestaWsCC
    {
    }

    public class ActivationCardResponse : JsonEntity
    {
        public RespuestaWsCCActivacionTarjeta RespuestaWsCCActivacionTarjeta { get; set; }
    }

    /// <summary>A reason of the bank's list for blocking, unblocking or cancelling a card</summary>
    public class Motivo : JsonEntity
    {
        public string Id { get; set; }
        public string Descripcion { get; set; }
    }

    public class RespuestaWsCCMotivoBloqueoDesbloqueoTarjeta : RespuestaWsCC
    {
        /// <summary>
        /// Null when the answer has no Motivos key; the cancellation answer below reuses this list
        /// by inheritance.
        /// </summary>
        public List<Motivo> Motivos { get; set; }
    }

    public class ReasonBlockUnBlockResponse : JsonEntity
    {
        public RespuestaWsCCMotivoBloqueoDesbloqueoTarjeta RespuestaWsCCMotivoBloqueoDesbloqueoTarjeta { get; set; }
    }

    public class RespuestaWsCCBloqueoTarjeta : RespuestaWsCC
    {
    }

    public class BlockCardResponse : JsonEntity
    {
        public RespuestaWsCCBloqueoTarjeta RespuestaWsCCBloqueoTarjeta { get; set; }
    }

    public class RespuestaWsCCDesbloqueoTarjeta : RespuestaWsCC
    {
    }

    public class UnBlockCardResponse : JsonEntity
    {
        public RespuestaWsCCDesbloqueoTarjeta RespuestaWsCCDesbloqueoTarjeta { get; set; }
    }

    /// <summary>Where a shipment (a card or a PIN) is: its guide number and state</summary>
    public class RespuestaWsCCConsultaTrackingEnvioPIN : RespuestaWsCC
    {
        public string NumeroGuia { get; set; }
        public string EstatusEnvio { get; set; }
    }

    public class CheckPINShipmentResponse : JsonEntity
    {
        public RespuestaWsCCConsultaTrackingEnvioPIN RespuestaWsCCConsultaTrackingEnvioPIN { get; set; }
    }

    /// <summary>
    /// Same NumeroGuia and EstatusEnvio as the PIN answer, inherited; only the wrapper's key
    /// differs.
    /// </summary>
    public class RespuestaWsCCConsultaTrackingEnvioTarjeta : RespuestaWsCCConsultaTrackingEnvioPIN
    {
    }

    public class CheckCardShipmentResponse : JsonEntity
    {
        public RespuestaWsCCConsultaTrackingEnvioTarjeta RespuestaWsCCConsultaTrackingEnvioTarjeta { get; set; }
    }

    public class RespuestaWsCCMotivoCancelacionTarjeta : RespuestaWsCCMotivoBloqueoDesbloqueoTarjeta
    {
    }

    public class ReasonCancellationResponse : JsonEntity
    {
        public RespuestaWsCCMotivoCancelacionTarjeta RespuestaWsCCMotivoCancelacionTarjeta { get; set; }
    }

    public class RespuestaWsCCDeshabilitarNIP : RespuestaWsCC
    {
    }

    public class DisableNIPResponse : JsonEntity
    {
        public RespuestaWsCCDeshabilitarNIP RespuestaWsCCDeshabilitarNIP { get; set; }
    }

    public class RespuestaWsCCOrdenarNIP : RespuestaWsCC
    {
    }

    public class OrderNIPResponse : JsonEntity
    {
        public RespuestaWsCCOrdenarNIP RespuestaWsCCOrdenarNIP { get; set; }
    }

    public class RespuestaWsCCCancelacionTarjeta : RespuestaWsCC
    {
    }

    public class CancellationCardResponse : JsonEntity
    {
        public RespuestaWsCCCancelacionTarjeta RespuestaWsCCCancelacionTarjeta { get; set; }
    }

    public class RespuestaWsCCReposicionTarjeta : RespuestaWsCC
    {
    }

    public class RepositionCardResponse : JsonEntity
    {
        /// <summary>
        /// As with every wrapper here, the property name is the JSON key; a mismatch leaves it null
        /// rather than raising an error.
        /// </summary>
        public RespuestaWsCCReposicionTarjeta RespuestaWsCCReposicionTarjeta { get; set; }
    }
}
