using System;
using System.Globalization;
using MqUtilsNET;

namespace ProxyElbetix.Entities.Helpers
{
    /// <summary>
    /// ValidationResult: the check of a request; Messages names each field that is missing or wrong.
    /// </summary>
    public class ValidationResult
    {
        public bool IsOk
        {
            // Messages stays null until the first failed check, so IsOk is true only while nothing
            // failed.
            get { return string.IsNullOrEmpty(Messages); }
        }

        public string Messages { get; private set; }

        public ValidationResult Require(string value, string field)
        {
            // Whitespace-only counts as missing.
            if (string.IsNullOrWhiteSpace(value))
                Messages += "El campo " + field + " es requerido. ";
            return this;
        }

        public ValidationResult RequireNumber(string value, string field)
        {
            int number;
            // Null or empty fails too, so this check also makes the field required. "01" passes.
            if (!int.TryParse(value, out number))
                Messages += "El campo " + field + " debe ser un numero. ";
            return this;
        }

        public ValidationResult RequireDate(string value, string field)
        {
            DateTime date;
            // Empty or null passes, since the date is optional. Only the exact form passes, so a
            // single-digit month or day fails.
            if (!string.IsNullOrEmpty(value) && !DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                Messages += "El campo " + field + " debe ser una fecha (yyyy-MM-dd). ";
            return this;
        }
    }

    /// <summary>
    /// SampleCustomer: the customer the service answers with when it simulates the Elbetix service.
    /// </summary>
    public class SampleCustomer
    {
        public const string ExternalID = "9000001";
        public const string FirstName = "Juan";
        public const string LastName = "Perez";
        public const string SecondLastName = "Lopez";
        public const string Birthdate = "1980-05-17";
        public const string AddressStreet = "Av. Reforma";
        public const string AddressNumber = "222";
        public const string City = "Cuauhtemoc";
        public const string StateOrProvince = "Ciudad de Mexico";
        public const string PostalCode = "06600";
    }

    /// <summary>
    /// UDIsConverter: the value of one UDI in pesos, as the Elbetix service publishes it (wsCCValorUDIs, no session).
    /// </summary>
    public class UDIsConverter
    {
        private readonly string _baseURL;

        public UDIsConverter(string baseURL)
        {
            _baseURL = baseURL;
        }

        /// <summary>Pesos per UDI; 0 when the service could not give it</summary>
        public double GetUDIsConvRate()
        {
            try
            {
                // Any failure, including an answer without RespuestaWsCCValorUDIs, is logged and
                // gives 0. Callers must treat 0 as no rate.
                return new RESTServiceCaller().GetPostResponse<JsonEntity, UDIsResponse>(_baseURL, ServiceResource.wsCCValorUDIs, new JsonEntity(), false).RespuestaWsCCValorUDIs.ValorUDI;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
        }
    }
}
