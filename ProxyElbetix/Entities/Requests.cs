using System;
using System.Globalization;
using MqUtilsNET;
using ProxyElbetix.Entities.Helpers;

namespace ProxyElbetix.Entities
{
    /// <summary>
    /// JsonEntity: a request to or an answer of the Elbetix service, which writes itself as JSON for the log.
    /// </summary>
    public class JsonEntity
    {
        public override string ToString()
        {
            // Each request and answer writes itself as JSON when concatenated into a log message.
            return VNString.JSON_Serialize(this);
        }
    }

    /// <summary>A request about a customer of the bank</summary>
    public class CustomerRequest : JsonEntity
    {
        public string idCliente { get; set; }
    }

    /// <summary>A request about an account of the bank and its card</summary>
    public class AccountRequest : JsonEntity
    {
        public string numeroDeCuenta { get; set; }
    }

    /// <summary>The first phase of the identification of a card holder: the account and the holder's birth date</summary>
    public class AuthPhaseOneRequest : AccountRequest
    {
        public string fechaNacimiento { get; set; }

        public ValidationResult ValidateRequest()
        {
            // Only presence is checked, not the date's format.
            return new ValidationResult().Require(numeroDeCuenta, "numeroDeCuenta").Require(fechaNacimiento, "fechaNacimiento");
        }
    }

    public class AuthQuestionsRequest : CustomerRequest
    {
    }

    public class ValidateAnswerRequest : CustomerRequest
    {
        public string respuesta { get; set; }
    }

    public class GetCustomerInfoRequest : CustomerRequest
    {
    }

    public class GetGeneralCustomerInfoRequest : CustomerRequest
    {
    }

    public class CustomerInfoProductsRequest : CustomerRequest
    {
    }

    public class BalanceShaftAccountRequest : AccountRequest
    {
    }

    public class AccountInfoRequest : AccountRequest
    {
    }

    /// <summary>The transactions of an account between two dates (yyyy-MM-dd)</summary>
    public class TransacctionsRequest : AccountRequest
    {
        public string fechaInicial { get; set; }
        public string fechaFinal { get; set; }

        /// <summary>
        /// fechaFinal is checked only when PrepareRequest will parse it. fechaInicial is never
        /// checked, and an empty fechaFinal passes because it becomes today.
        /// </summary>
        public ValidationResult ValidateRequest()
        {
            // Without a first date, PrepareRequest counts it back from the last one
            return new ValidationResult().Require(numeroDeCuenta, "numeroDeCuenta").RequireDate(string.IsNullOrEmpty(fechaInicial) ? fechaFinal : null, "fechaFinal");
        }

        /// <summary>Fills the dates left out: up to today, from 30 days before the last date</summary>
        public void PrepareRequest()
        {
            // fechaFinal is filled first because fechaInicial is counted back from it.
            if (string.IsNullOrEmpty(fechaFinal))
                fechaFinal = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Throws FormatException when fechaFinal isn't yyyy-MM-dd. ValidateRequest checks
            // exactly this case. With both dates left out, the range is today and the 30 days
            // before it.
            if (string.IsNullOrEmpty(fechaInicial))
                fechaInicial = DateTime.ParseExact(fechaFinal, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(-30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    public class ActivationCardRequest : AccountRequest
    {
    }

    public class ReasonBlockUnBlockRequest : JsonEntity
    {
    }

    /// <summary>Blocks the card of an account, for a reason of the bank's list (two digits)</summary>
    public class BlockCardRequest : AccountRequest
    {
        public string idMotivoBloqueoDesbloqueoTarjeta { get; set; }
    }

    /// <summary>
    /// Unblocking takes its reason in the same field as blocking.
    /// </summary>
    public class UnBlockCardRequest : BlockCardRequest
    {
    }

    public class CheckPINShipmentRequest : AccountRequest
    {
    }

    public class ReasonCancellationRequest : JsonEntity
    {
    }

    public class OrderNIPRequest : AccountRequest
    {
    }

    /// <summary>Cancels the card of an account, for a reason of the bank's list (two digits)</summary>
    public class CancellationRequest : AccountRequest
    {
        public string idMotivoCancelacionTarjeta { get; set; }

        public virtual ValidationResult ValidateRequest()
        {
            // A missing reason fails as not a number. "01" passes.
            return new ValidationResult().Require(numeroDeCuenta, "numeroDeCuenta").RequireNumber(idMotivoCancelacionTarjeta, "idMotivoCancelacionTarjeta");
        }
    }

    /// <summary>A stolen or lost card: the reason is always the bank's "01"</summary>
    public class ReportLostCardRequest : CancellationRequest
    {
        /// <summary>
        /// The reason isn't checked, so idMotivoCancelacionTarjeta may be empty here.
        /// </summary>
        public override ValidationResult ValidateRequest()
        {
            return new ValidationResult().Require(numeroDeCuenta, "numeroDeCuenta");
        }
    }

    public class CancellRepositionCardRequest : CancellationRequest
    {
    }

    public class CancellationCardRequest : CancellationRequest
    {
        /// <summary>
        /// Takes any CancellationRequest, including the lost-card and replacement kinds, and copies
        /// its two fields.
        /// </summary>
        public CancellationCardRequest(CancellationRequest request)
        {
            numeroDeCuenta = request.numeroDeCuenta;
            idMotivoCancelacionTarjeta = request.idMotivoCancelacionTarjeta;
        }
    }

    public class RepositioningCardRequest : AccountRequest
    {
    }

    /// <summary>The logon of the service on the Elbetix service (wsCCLogin)</summary>
    public class LoginRequest : JsonEntity
    {
        public string usuario { get; set; }
        public string password { get; set; }
    }
}
