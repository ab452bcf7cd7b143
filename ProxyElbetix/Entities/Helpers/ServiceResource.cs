/*
 * Holds how to reach the Elbetix service: the base URL and logon, read from appSettings when the
 * class is first used, and the resource names that callers append to BaseURL to form each
 * request's URL.
 */
using System.Web.Configuration;

namespace ProxyElbetix.Entities.Helpers
{
    /// <summary>
    /// ServiceResource: where the Elbetix service is (appSettings ElbetixBaseURL, ending in /, and the service's logon
    /// ElbetixUser, ElbetixPassword) and the names of its resources under BaseURL.
    /// </summary>
    public static class ServiceResource
    {
        /// <summary>
        /// Read once per process, and a missing key gives null. Resources are appended with no
        /// separator, so the value must end in "/": ".../api/" + wsCCLogin gives
        /// ".../api/wsCCLogin".
        /// </summary>
        public static string BaseURL = WebConfigurationManager.AppSettings["ElbetixBaseURL"];
        /// <summary>
        /// Sent only by ValidateSession to wsCCLogin; calls in the session carry the token instead.
        /// </summary>
        public static string User = WebConfigurationManager.AppSettings["ElbetixUser"];
        public static string Password = WebConfigurationManager.AppSettings["ElbetixPassword"];

        /// <summary>
        /// Each answer comes back under Respuesta plus this name, matching the class names in
        /// Responses such as RespuestaWsCCLogin.
        /// </summary>
        public const string wsCCLogin = "wsCCLogin";
        public const string wsCCValorUDIs = "wsCCValorUDIs";
        public const string wsCCAutenticacionFaseUno = "wsCCAutenticacionFaseUno";
        public const string wsCCObtenerPreguntasAutenticacion = "wsCCObtenerPreguntasAutenticacion";
        public const string wsCCValidaRespuestaPreguntaSecreta = "wsCCValidaRespuestaPreguntaSecreta";
        public const string wsCCObtieneInformacionCliente = "wsCCObtieneInformacionCliente";
        public const string wsCCInformacionCliente = "wsCCInformacionCliente";
        /// <summary>
        /// Unlike the rest, this name begins with a capital W; it is appended as written, so its
        /// case is part of the URL.
        /// </summary>
        public const string WsCCObtieneInformacionProductosCliente = "WsCCObtieneInformacionProductosCliente";
        public const string wsCCConsultaSaldoCuentaEje = "wsCCConsultaSaldoCuentaEje";
        public const string wsCCConsultaInformacionCuentaEje = "wsCCConsultaInformacionCuentaEje";
        public const string wsCCConsultaTransacciones = "wsCCConsultaTransacciones";
        public const string wsCCActivacionTarjeta = "wsCCActivacionTarjeta";
        public const string wsCCMotivoBloqueoDesbloqueoTarjeta = "wsCCMotivoBloqueoDesbloqueoTarjeta";
        public const string wsCCBloqueoTarjeta = "wsCCBloqueoTarjeta";
        public const string wsCCDesbloqueoTarjeta = "wsCCDesbloqueoTarjeta";
        public const string wsCCConsultaTrackingEnvioPIN = "wsCCConsultaTrackingEnvioPIN";
        public const string wsCCConsultaTrackingEnvioTarjeta = "wsCCConsultaTrackingEnvioTarjeta";
        public const string wsCCMotivoCancelacionTarjeta = "wsCCMotivoCancelacionTarjeta";
        public const string wsCCDeshabilitarNIP = "wsCCDeshabilitarNIP";
        public const string wsCCOrdenarNIP = "wsCCOrdenarNIP";
        public const string wsCCCancelacionTarjeta = "wsCCCancelacionTarjeta";
        public const string wsCCReposicionTarjeta = "wsCCReposicionTarjeta";
    }
}
