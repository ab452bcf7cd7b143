/*
 * Exposes a WCF REST endpoint that takes JSON requests and forwards each one as a JSON POST to an
 * external web service through a RESTServiceCaller. Most operations follow the same steps: log the
 * request, make sure a session exists, post to the endpoint named in ServiceResource, and, if the
 * reply's Resultado is the retry code, renew the session and post once more. A SimulationMode read
 * from AppSettings makes some operations return canned data instead of calling out. A few
 * operations chain calls: ordering a PIN first disables the current one, and card reissue first
 * cancels the current card. GetCustomerInfo also maps the external customer id to an internal
 * account id.
 */
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using ProxyElbetix.Entities;
using ProxyElbetix.Entities.Helpers;
using System.Web.Configuration;
using MqCenCore;
using CyneZo;

namespace RoutingServiceElbetix
{
    /// <summary>
    /// WCF creates a new instance for every call (PerCall), so the constructor, the simulation
    /// setting and the RESTServiceCaller field all start fresh on each request. Instances share no
    /// state.
    /// </summary>
    [ServiceContract]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class Routing
    {
        /// <summary>
        /// Operating mode read from the SimulationMode app setting. Only AuthPhaseOne,
        /// GetCustomerInfo, ValidateCustomerAnswer, GetInfoProducts and BlockCard check it. Every
        /// other operation always calls the external service.
        /// </summary>
        private enum SimulationMode
        {
            /// <summary>
            /// Default value of the field, and the value kept when the setting is missing or not
            /// positive: requests go to the real external service.
            /// </summary>
            No_Simulation = 0,
            /// <summary>
            /// Makes the mode-aware operations build canned responses from SampleCustomer data.
            /// Their switches put this case together with default, so any other positive setting
            /// (for example 2) also behaves as simulation.
            /// </summary>
            External_REST_Services_Simulated = 1
        }

        /// <summary>
        /// Source-type code passed to CustomerManager.Create when ResolveVIZORCustomerAccount
        /// creates an account for an external id it cannot find.
        /// </summary>
        const int SOURCE_TYPE_SUGAR_CRM_CUSTOMERS_ALRORIX = 32;

        /// <summary>
        /// Resultado value from the external service that triggers RetryCall. A retry happens once:
        /// a second "99" is returned to the client as is.
        /// </summary>
        const string WS_RESULT_RETRY = "99";
        /// <summary>
        /// Success code. Checks that use Convert.ToInt32 also accept zero-padded forms: "0000"
        /// converts to 0, the same as this "0".
        /// </summary>
        const string WS_RESULT_NO_ERR = "0";
        /// <summary>
        /// Resultado used in locally built responses when a request fails validation or a required
        /// field is missing.
        /// </summary>
        const string WS_RESULT_GENERAL_ERR = "1";
        /// <summary>
        /// Valida value in the simulated ValidateCustomerAnswer reply.
        /// </summary>
        const string WS_RESULT_YES = "S";
        /// <summary>
        /// Resultado that BlockCard returns in simulation mode on odd minutes.
        /// </summary>
        const string WS_RESULT_SIMULATED_ERR = "0121";


        /// <summary>
        /// AppSettings key read by the constructor to choose the SimulationMode.
        /// </summary>
        private const string SETTING_SIMULATION_MODE = "SimulationMode";

        //Agents
        RESTServiceCaller _callerJson = new RESTServiceCaller();
        /// <summary>
        /// Left at No_Simulation (0) unless the constructor reads a positive setting.
        /// </summary>
        SimulationMode Simulation;

        /// <summary>
        /// Reads the simulation setting from web.config. The instance is per call, so a changed
        /// setting applies from the next request on.
        /// </summary>
        public Routing()
        {
            try
            {
                // IfNullL turns the raw setting into a number, and the code then treats that
                // number as the enum value.
                int iSimMode = MqCenUtils.IfNullL(WebConfigurationManager.AppSettings[SETTING_SIMULATION_MODE]);
                // Zero and negative values leave Simulation at its default, No_Simulation.
                if (iSimMode > 0)
                {
                    MqEventLog.LogInformation("Routing.Routing Simulation Mode: " + iSimMode);
                    // The cast is not range-checked. An undefined value such as 5 is stored and
                    // later falls into the default branch of each switch, which is the simulated
                    // branch.
                    Simulation = (SimulationMode)iSimMode;
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // A configuration error is logged and rethrown, so WCF cannot build the instance
                // and the request fails.
                throw;
            }
        }

        /// <summary>
        /// GET operation that makes the caller set up a session and returns its token. It returns
        /// an empty string if no session could be set up.
        /// </summary>
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json,UriTemplate = "GetToken")]
        public string GetToken()
        {
            string token = "";

            try
            {
                // The token is not the return value of ValidateSession. It is read afterwards from
                // SessionResources, where session validation is expected to have placed it.
                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    // Stays "" when ValidateSession returns false, and the log line below then
                    // reports "not obtained".
                    token = SessionResources.Token;
                }

                MqEventLog.LogInformation("Routing.GetToken Token " + (string.IsNullOrEmpty(token) ? "not obtained" : "obtained"));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            // A null token from SessionResources would also be returned as null. Only the log
            // message treats null and empty alike.
            return token;
        }

        /// <summary>
        /// POST operation (WebInvoke without Method defaults to POST). It divides the given amount
        /// by the UDIs rate fetched from the external service and returns the result as a double.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ConvertUDIs")]
        public double ConvertUDIs(string valueToConvert)
        {
            MqEventLog.LogInformation("Value Recived: " + valueToConvert);

            decimal convertedValue = 0;
            // Parsed with the invariant culture, so "1234.50" is read with a dot as the decimal
            // separator whatever the server locale. This parse sits outside the try, so a bad
            // value throws before the catch can log it.
            decimal conversionValue =
                    decimal.Parse(valueToConvert, CultureInfo.InvariantCulture);
            // The converter is built on the same BaseURL that every other operation posts to.
            UDIsConverter udisConverter = new UDIsConverter(ServiceResource.BaseURL);
            try
            {
                MqEventLog.LogInformation("Value to Convert: " + conversionValue, MqEventLog.EventLogLevel.verbose);
                // A rate of 0 is the converter's failure signal, handled below.
                double convertRate = udisConverter.GetUDIsConvRate();

                // The zero check also keeps the decimal division from throwing
                // DivideByZeroException.
                if (convertRate != 0)
                {
                    // Decimal division, for example 1000 / 6.5 = 153.846153..., which is converted
                    // to double on return.
                    convertedValue =
                        conversionValue / Convert.ToDecimal(convertRate);
                    MqEventLog.LogInformation("Convert Rate: " + convertRate.ToString(), MqEventLog.EventLogLevel.verbose);
                }
                else
                {
                    // If the rate could not be fetched, the input amount is returned unchanged and
                    // only a log line records the failure.
                    convertedValue = conversionValue;
                    MqEventLog.LogInformation("Error: Could not convert UDIs. The Web Service failed.", MqEventLog.EventLogLevel.normal);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }
            // The decimal-to-double conversion can lose digits beyond double precision.
            return Convert.ToDouble(convertedValue);
        }


        /// <summary>
        /// First authentication step. The request is validated locally. After that it is either
        /// forwarded to the external service or, in simulation, answered with SampleCustomer's
        /// external id as both client and prospect id.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "AuthPhaseOne")]
        public AuthPhaseOne AuthPhaseOne(AuthPhaseOneRequest data)
        {
            AuthPhaseOne response = null;

            try
            {
                MqEventLog.LogInformation("Routing.AuthPhaseOne Starting Request:\n" + data.ToString(), MqEventLog.EventLogLevel.verbose);

                // Validation comes first, so an invalid request never opens a session or reaches
                // the external service.
                ValidationResult validation = data.ValidateRequest();
                
                if (validation.IsOk)
                {
                        // Chooses between the real call and a canned reply; any undefined
                        // Simulation value takes the simulated branch.
                        switch (Simulation)
                    {
                        case SimulationMode.No_Simulation:
                            // If no session can be set up, response stays null and this branch
                            // builds no reply.
                            if (_callerJson.ValidateSession(SessionStatus.New))
                            {
                                response = _callerJson.GetPostResponse<AuthPhaseOneRequest, AuthPhaseOne>(
                                    ServiceResource.BaseURL,
                                    ServiceResource.wsCCAutenticacionFaseUno,
                                    data,
                                    true);
                                // One retry: RetryCall forces a session renewal and repeats the
                                // same POST with the same data.
                                if (response.RespuestaWsCCAutenticacionFaseUno.Resultado == WS_RESULT_RETRY)
                                {
                                    response = this.RetryCall<AuthPhaseOneRequest, AuthPhaseOne>(data, ServiceResource.wsCCAutenticacionFaseUno);
                                }
                            }
                            break;

                        case SimulationMode.External_REST_Services_Simulated:
                        // Simulated success: Resultado "0" and an empty message, with no external
                        // call.
                        default:
                            response = new AuthPhaseOne()
                            {
                                RespuestaWsCCAutenticacionFaseUno = new RespuestaWsCCAutenticacionFaseUno()
                                {
                                    IdCliente = SampleCustomer.ExternalID,
                                    IdProspecto = SampleCustomer.ExternalID,
                                    Resultado = WS_RESULT_NO_ERR,
                                    MensajeResultado = ""
                                }
                            };
                            break;

                    }

                }
                else
                {
                    // Validation failure is reported in the response body with code "1" and the
                    // validation messages. It is not thrown.
                    response = new AuthPhaseOne()
                    {
                        RespuestaWsCCAutenticacionFaseUno = new RespuestaWsCCAutenticacionFaseUno()
                        {
                            Resultado = WS_RESULT_GENERAL_ERR,
                            MensajeResultado = validation.Messages
                        }
                    };
                }

                MqEventLog.LogInformation("Routing.AuthPhaseOne Response:\n" + response.ToString(), MqEventLog.EventLogLevel.verbose);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Fetches the authentication questions from the external service. There is no local
        /// validation and no simulation branch.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "GetAuthQuestions")]
        public AuthQuestionsResponse GetAuthQuestions(AuthQuestionsRequest data)
        {
            AuthQuestionsResponse response = null;

            try
            {
                MqEventLog.LogInformation("Routing.GetAuthQuestions Starting Request:\n" + data.ToString(), MqEventLog.EventLogLevel.verbose);

                // Uses the same session-then-post-then-retry-once steps as the other forwarding
                // operations.
                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<AuthQuestionsRequest, AuthQuestionsResponse>(
                            ServiceResource.BaseURL,
                            ServiceResource.wsCCObtenerPreguntasAutenticacion,
                            data,
                            true);
                    // The response is replaced completely by the retry's result, including any new
                    // retry code.
                    if (response.RespuestaWsCCObtenerPreguntasAutenticacion.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<AuthQuestionsRequest, AuthQuestionsResponse>(data, ServiceResource.wsCCObtenerPreguntasAutenticacion);
                    }

                }
                MqEventLog.LogInformation("Routing.GetAuthQuestions Response:\n" + response.ToString(), MqEventLog.EventLogLevel.verbose);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Returns customer details for an external client id and attaches the internal account id
        /// through ResolveVIZORCustomerAccount. An empty id gets back an empty detail object
        /// instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "GetCustomerInfo")]
        public CustomerInfoResponse GetCustomerInfo(GetCustomerInfoRequest data)
        {
            CustomerInfoResponse response = null;

            try
            {
                MqEventLog.LogInformation("Routing.GetCustomerInfo Starting Request:\n" + data.ToString(), MqEventLog.EventLogLevel.verbose);

                // Without idCliente there is nothing to look up or resolve, so the else branch
                // returns an empty detail object.
                if (!string.IsNullOrEmpty(data.idCliente))
                {

                    // Both branches must leave response.RespuestaWsCCObtieneInformacionCliente
                    // filled, because the resolution call below writes its ID into that object.
                    switch (Simulation)
                    {
                        case SimulationMode.No_Simulation:

                            if (_callerJson.ValidateSession(SessionStatus.New))
                            {
                                response = _callerJson.GetPostResponse<GetCustomerInfoRequest, CustomerInfoResponse>(
                                    ServiceResource.BaseURL,
                                    ServiceResource.wsCCObtieneInformacionCliente,
                                    data,
                                    true);

                                if (response.RespuestaWsCCObtieneInformacionCliente.Resultado == WS_RESULT_RETRY)
                                {
                                    response = this.RetryCall<GetCustomerInfoRequest, CustomerInfoResponse>(data, ServiceResource.wsCCObtieneInformacionCliente);
                                }

                            }
                            break;

                        case SimulationMode.External_REST_Services_Simulated:
                        // Canned details copied field by field from SampleCustomer's static
                        // values. The resolution step below still runs for them.
                        default:

                            response = new CustomerInfoResponse();

                            RespuestaWsCCObtieneInformacionCliente respuestaWsCCObtieneInformacionCliente = new RespuestaWsCCObtieneInformacionCliente();

                            respuestaWsCCObtieneInformacionCliente.FechaNacimiento = SampleCustomer.Birthdate;
                            respuestaWsCCObtieneInformacionCliente.Estado = SampleCustomer.StateOrProvince;
                            respuestaWsCCObtieneInformacionCliente.CodigoPostal = SampleCustomer.PostalCode;
                            respuestaWsCCObtieneInformacionCliente.Calle = SampleCustomer.AddressStreet;
                            respuestaWsCCObtieneInformacionCliente.NumeroExterior = SampleCustomer.AddressNumber;
                            respuestaWsCCObtieneInformacionCliente.Municipio = SampleCustomer.City;
                            respuestaWsCCObtieneInformacionCliente.Nombre = SampleCustomer.FirstName;
                            respuestaWsCCObtieneInformacionCliente.ApellidoPaterno = SampleCustomer.LastName;
                            respuestaWsCCObtieneInformacionCliente.ApellidoMaterno = SampleCustomer.SecondLastName;
                            response.RespuestaWsCCObtieneInformacionCliente = respuestaWsCCObtieneInformacionCliente;
                            break;

                    }

                    // Runs after either branch. It sets ID on the returned detail object, creating
                    // an internal account from these details when the external id is unknown.
                    ResolveVIZORCustomerAccount(data.idCliente, response.RespuestaWsCCObtieneInformacionCliente);
                }
                else
                {
                    // An empty idCliente gets a response with an empty detail object, so the log
                    // line below can still call ToString on it.
                    response = new CustomerInfoResponse();
                    RespuestaWsCCObtieneInformacionCliente respuestaWsCCObtieneInformacionCliente = new RespuestaWsCCObtieneInformacionCliente();
                    response.RespuestaWsCCObtieneInformacionCliente = respuestaWsCCObtieneInformacionCliente;
                }

                MqEventLog.LogInformation("Routing.GetCustomerInfo, Response:\n" + response.RespuestaWsCCObtieneInformacionCliente.ToString(), MqEventLog.EventLogLevel.verbose);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Finds the internal customer id for an external id, creates a customer from customerInfo
        /// when none exists, and writes the id into customerInfo.ID. Errors are logged and not
        /// rethrown, so GetCustomerInfo still answers, with ID left as it was.
        /// </summary>
        private void ResolveVIZORCustomerAccount(string externalCustomerID, RespuestaWsCCObtieneInformacionCliente customerInfo)
        {
            /* 
             * Tries to map an external client id to a VIZORID
             * An account is created if none is found.
             */

            try
            {
                MqEventLog.LogInformation("Routing.ResolveVIZORCustomerAccount Resolving customer:" + externalCustomerID ,MqEventLog.EventLogLevel.verbose);
                // Opens a separate census session for each resolution, using the logon details
                // from the service's logon info file.
                MqCensusSessionCore mqSession = new MqCensusSessionCore();

                VNLogonInfoFile vnLogonInfo = new VNLogonInfoFile(
                    VNLogonInfoFile.GetServiceLogonInfoFile());

                // If the session cannot be opened, the method skips the lookup and leaves
                // customerInfo.ID unchanged, without an error.
                if (mqSession.OpenTrustedSession(
                    vnLogonInfo.User,
                    vnLogonInfo.CenSessionFile,
                    "<TRUSTED_SESSION_KEY>"))
                {
                    CustomerManager customerManager = new CustomerManager(mqSession);
                    // Lookup by external id. ChoiceTable.ID_NotFound is the sentinel for "no such
                    // customer".
                    int internalID = customerManager.GetIDFromExternalID(externalCustomerID);

                    // Only an unknown id leads to creation, so repeated calls for the same
                    // external id reuse the existing internal account.
                    if (internalID == ChoiceTable.ID_NotFound)
                    {
                        //Create customer with external External ID from customerInfo
                        internalID = customerManager.Create(
                            externalCustomerID,//Set External
                            customerInfo,
                            SOURCE_TYPE_SUGAR_CRM_CUSTOMERS_ALRORIX); 
                    }

                    // The internal id is an int but is returned to the client as a string.
                    customerInfo.ID = internalID.ToString();
                }

         }
                
            catch (Exception ex)
            {
                // Swallowed on purpose within this flow: the caller gets customer details without
                // an internal ID instead of a failed request.
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Checks a customer's answer to a secret question. An empty answer is rejected locally. In
        /// simulation every non-empty answer is accepted.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ValidateCustomerAnswer")]
        public ValidateAnswerResponse ValidateCustomerAnswer(ValidateAnswerRequest data)
        {
            ValidateAnswerResponse response = null;

            try
            {
                // An empty respuesta never reaches the external service; the else branch answers
                // with code "1111" and Valida "X".
                if (!string.IsNullOrEmpty(data.respuesta))
                {
                    MqEventLog.LogInformation("ValidateCustomerAnswer");
                    MqEventLog.LogInformation(data.ToString());
                    switch (Simulation)
                    {
                        case SimulationMode.No_Simulation:
                            if (_callerJson.ValidateSession(SessionStatus.New))
                            {
                                response = _callerJson.GetPostResponse<ValidateAnswerRequest, ValidateAnswerResponse>(
                                    ServiceResource.BaseURL,
                                    ServiceResource.wsCCValidaRespuestaPreguntaSecreta,
                                    data,
                                    true);
                                if (response.RespuestaWsCCValidaRespuestaPreguntaSecreta.Resultado == WS_RESULT_RETRY)
                                {
                                    response = this.RetryCall<ValidateAnswerRequest, ValidateAnswerResponse>(data, ServiceResource.wsCCValidaRespuestaPreguntaSecreta);
                                }
                            }
                            break;

                        case SimulationMode.External_REST_Services_Simulated:
                        default:

                            // Simulated approval: Resultado "0" and Valida "S" (WS_RESULT_YES),
                            // whatever the answer.
                            response = new ValidateAnswerResponse()
                            {
                                RespuestaWsCCValidaRespuestaPreguntaSecreta = new RespuestaWsCCValidaRespuestaPreguntaSecreta()
                                {
                                    Resultado = WS_RESULT_NO_ERR,
                                    Valida = WS_RESULT_YES,
                                }
                            };
                            break;
                    }

                }
                else
                {
                    // Rejection built locally. Its Resultado "1111" differs from the general error
                    // code "1" used by the other operations.
                    response = new ValidateAnswerResponse()
                    {
                        RespuestaWsCCValidaRespuestaPreguntaSecreta = new RespuestaWsCCValidaRespuestaPreguntaSecreta()
                        {
                            Resultado = "1111",
                            MensajeResultado = "El campo respuesta es requerido.",
                            Valida = "X"
                        }
                    };
                }

                MqEventLog.LogInformation(response.ToString());



            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Fetches general customer information and adjusts two fields of the reply before
        /// returning it.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "GetGeneralCustomerInfo")]
        public GeneralInfoResponse GetGeneralCustomerInfo(GetGeneralCustomerInfoRequest data)
        {
            GeneralInfoResponse response = null;

            try
            {
                MqEventLog.LogInformation("GetCustomerGeneralInfo");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<GetGeneralCustomerInfoRequest, GeneralInfoResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCInformacionCliente,
                        data,
                        true);

                    if (response.RespuestaWsCCInformacionCliente.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<GetGeneralCustomerInfoRequest, GeneralInfoResponse>(data, ServiceResource.wsCCInformacionCliente);
                    }

                    // Nombre is replaced by the full name computed by GetFullName on the reply
                    // itself.
                    response.RespuestaWsCCInformacionCliente.Nombre = response.RespuestaWsCCInformacionCliente.GetFullName();
                    // EstatusCliente is set to "Activo" on every reply that took this path,
                    // whatever the service sent back.
                    response.RespuestaWsCCInformacionCliente.EstatusCliente = "Activo";
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Account balance query, forwarded with the standard session, post and single retry.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ConsultaSaldoCuentaEje")]
        public AccountBalanceResponse GetBalanceShaftAccount(BalanceShaftAccountRequest data)
        {
            AccountBalanceResponse response = null;

            try
            {
                MqEventLog.LogInformation("ConsultaSaldoCuentaEje");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<BalanceShaftAccountRequest, AccountBalanceResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCConsultaSaldoCuentaEje,
                        data,
                        true);

                    // Same single retry as elsewhere; a second "99" is passed back to the client.
                    if (response.RespuestaWsCCConsultaSaldoCuentaEje.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<BalanceShaftAccountRequest, AccountBalanceResponse>(data, ServiceResource.wsCCConsultaSaldoCuentaEje);
                    }

                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Lists the customer's products. In simulation it returns two fixed products tied to
        /// SampleCustomer's external id.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ObtieneInformacionProductosCliente")]
        public CustomerInfoProductsResponse GetInfoProducts(CustomerInfoProductsRequest data)
        {
            CustomerInfoProductsResponse response = null;

            try
            {
                MqEventLog.LogInformation("Routing.GetInfoProducts Request:\n" + data.ToString(), MqEventLog.EventLogLevel.verbose);

                {
                    // The extra braces around this switch only form a block; they add no
                    // condition.
                    switch (Simulation)
                    {
                        case SimulationMode.No_Simulation:

                            if (_callerJson.ValidateSession(SessionStatus.New))
                            {

                                response = _callerJson.GetPostResponse<CustomerInfoProductsRequest, CustomerInfoProductsResponse>(
                                    ServiceResource.BaseURL,
                                    ServiceResource.WsCCObtieneInformacionProductosCliente,
                                    data,
                                    true);

                                if (response.RespuestaWsCCObtieneInformacionProductosCliente.Resultado == WS_RESULT_RETRY)
                                {
                                    MqEventLog.LogInformation("Routing.GetInfoProducts Retrying:\n" + response.ToString(), MqEventLog.EventLogLevel.verbose);
                                    response = this.RetryCall<CustomerInfoProductsRequest, CustomerInfoProductsResponse>(data, ServiceResource.WsCCObtieneInformacionProductosCliente);
                                }
                            }
                            break;

                        case SimulationMode.External_REST_Services_Simulated:
                        default:

                            // This instance is not used; the code below reads SampleCustomer's
                            // static members instead.
                            SampleCustomer sampleCustomer = new SampleCustomer();
                            response = new CustomerInfoProductsResponse();

                            RespuestaWsCCObtieneInformacionProductosCliente respuestaWsCCObtieneInformacionProductosCliente = new RespuestaWsCCObtieneInformacionProductosCliente();

                            respuestaWsCCObtieneInformacionProductosCliente.Productos = new Productos();
                            respuestaWsCCObtieneInformacionProductosCliente.Productos.ProductosCollection = new List<ProductosCollection>();

                            // First simulated product: built with the boolean constructor and only
                            // IdCliente set.
                            ProductosCollection producto = new ProductosCollection(true);

                            producto.IdCliente = SampleCustomer.ExternalID;

                            respuestaWsCCObtieneInformacionProductosCliente.Productos.ProductosCollection.Add(producto);

                            // Second simulated product, with fixed id "135" and a description in
                            // addition to the client id.
                            producto = new ProductosCollection(true);
                            producto.IdCliente = SampleCustomer.ExternalID;
                            producto.IdProducto = "135";
                            producto.DescripcionProducto = "Tarjeta Basica Alrorix";

                            respuestaWsCCObtieneInformacionProductosCliente.Productos.ProductosCollection.Add(producto);

                            response.RespuestaWsCCObtieneInformacionProductosCliente = respuestaWsCCObtieneInformacionProductosCliente;
                            break;

                    }


                }

                MqEventLog.LogInformation("Routing.GetInfoProducts Response:\n" + response.ToString(), MqEventLog.EventLogLevel.verbose);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Account information query. On a successful Resultado the reply is post-processed with
        /// PrepareResponse before it is returned.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ConsultaInformacionCuentaEje")]
        public AccountInfoResponse GetAccountInfo(AccountInfoRequest data)
        {
            AccountInfoResponse response = null;

            try
            {
                MqEventLog.LogInformation("ConsultaInformacionCuentaEje");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<AccountInfoRequest, AccountInfoResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCConsultaInformacionCuentaEje,
                        data,
                        true);

                    if (response.RespuestaWsCCConsultaInformacionCuentaEje.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<AccountInfoRequest, AccountInfoResponse>(data, ServiceResource.wsCCConsultaInformacionCuentaEje);
                    }

                }

                // Null when no session could be set up. In that case null is returned and nothing
                // is logged.
                if (response != null)
                {
                    // A numeric comparison, so "0", "00" or "0000" all count as success, for
                    // example Convert.ToInt32("0000") == 0. A non-numeric Resultado throws
                    // FormatException, which is logged and rethrown below.
                    if (Convert.ToInt32(response.RespuestaWsCCConsultaInformacionCuentaEje.Resultado) ==
                    Convert.ToInt32(WS_RESULT_NO_ERR))
                    {
                        response.RespuestaWsCCConsultaInformacionCuentaEje.PrepareResponse();
                    }

                    MqEventLog.LogInformation(response.ToString());
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Same endpoint as GetAccountInfo, but it returns the raw response string from the
        /// single-type-parameter GetPostResponse, with no retry check and no PrepareResponse.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ConsultaInformacionCuentaEjeString")]
        public string GetAccountInfoString(AccountInfoRequest data)
        {
            string response = string.Empty;

            try
            {
                MqEventLog.LogInformation("ConsultaInformacionCuentaEje");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    // Returns string.Empty (the initial value) when no session is available.
                    response = _callerJson.GetPostResponse<AccountInfoRequest>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCConsultaInformacionCuentaEje,
                        data,
                        true);
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Transaction query. The request is validated and normalised with PrepareRequest,
        /// forwarded, and on success the transaction list is post-processed.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ConsultaTransacciones")]
        public TransactionsResponse GetTransactions(TransacctionsRequest data)
        {
            TransactionsResponse response = null;

            try
            {

                MqEventLog.LogInformation("Before Validate: " + data.ToString());

                // Validation must run before PrepareRequest, since only a valid request is
                // normalised and sent.
                if (data.ValidateRequest().IsOk)
                {
                    // Changes data in place, so the logs and the POST below use the prepared
                    // values.
                    data.PrepareRequest();
                    MqEventLog.LogInformation("after PrepareRequest: " + data.ToString());
                    MqEventLog.LogInformation("ConsultaTransacciones");
                    MqEventLog.LogInformation(data.ToString());


                    if (_callerJson.ValidateSession(SessionStatus.New))
                    {
                        response = _callerJson.GetPostResponse<TransacctionsRequest, TransactionsResponse>(
                            ServiceResource.BaseURL,
                            ServiceResource.wsCCConsultaTransacciones,
                            data,
                            true);

                        if (response.RespuestaWsCCConsultaTransacciones.Resultado == WS_RESULT_RETRY)
                        {
                            response = this.RetryCall<TransacctionsRequest, TransactionsResponse>(data, ServiceResource.wsCCConsultaTransacciones);
                        }

                        // A reply without Transacciones gets an empty container with a null
                        // collection, so the PrepareResponse call below has an object to run on.
                        if (response.RespuestaWsCCConsultaTransacciones.Transacciones == null)
                        {
                            response.RespuestaWsCCConsultaTransacciones.Transacciones = new Transacciones()
                                {
                                    TransaccionesCollection = null
                                };
                        }

                    }

                    if (response != null)
                    {
                        // Numeric success check: "0" and "0000" both pass; any other code skips
                        // PrepareResponse and returns the reply as received.
                        if (Convert.ToInt32(response.RespuestaWsCCConsultaTransacciones.Resultado) ==
                            Convert.ToInt32(WS_RESULT_NO_ERR))
                        {
                            response.RespuestaWsCCConsultaTransacciones.Transacciones.PrepareResponse();
                        }

                        MqEventLog.LogInformation(response.ToString());
                    }
                }
                else
                {
                    // Validation failure returns code "1" with an empty, non-null transaction
                    // list. The messages come from calling ValidateRequest a second time.
                    response = new TransactionsResponse()
                    {
                        RespuestaWsCCConsultaTransacciones = new RespuestaWsCCConsultaTransacciones()
                        {
                            Resultado = WS_RESULT_GENERAL_ERR,
                            MensajeResultado = data.ValidateRequest().Messages,
                            Transacciones = new Transacciones()
                            {
                                TransaccionesCollection = new List<TransaccionesCollection>()
                            }
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Card activation, forwarded with the standard session, post and single retry. Its log
        /// label reads ConsultaTransacciones.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ActivacionTarjeta")]
        public ActivationCardResponse ActivateCard(ActivationCardRequest data)
        {
            ActivationCardResponse response = null;

            try
            {
                MqEventLog.LogInformation("ConsultaTransacciones");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<ActivationCardRequest, ActivationCardResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCActivacionTarjeta,
                        data,
                        true);
                    if (response.RespuestaWsCCActivacionTarjeta.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<ActivationCardRequest, ActivationCardResponse>(data, ServiceResource.wsCCActivacionTarjeta);
                    }
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Fetches the list of block/unblock reasons from the external service.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "MotivoBloqueoDesbloqueoTarjeta")]
        public ReasonBlockUnBlockResponse GetReasonsBlockUnblockCard(ReasonBlockUnBlockRequest data)
        {
            ReasonBlockUnBlockResponse response = null;

            try
            {
                MqEventLog.LogInformation("MotivoBloqueoDesbloqueoTarjeta");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<ReasonBlockUnBlockRequest, ReasonBlockUnBlockResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCMotivoBloqueoDesbloqueoTarjeta,
                        data,
                        true);
                    if (response.RespuestaWsCCMotivoBloqueoDesbloqueoTarjeta.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<ReasonBlockUnBlockRequest, ReasonBlockUnBlockResponse>(data, ServiceResource.wsCCMotivoBloqueoDesbloqueoTarjeta);
                    }
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Blocks a card. The reason id must be present and is padded to two digits. In simulation,
        /// success or a simulated "already blocked" error depends on the current minute.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "BloqueoTarjeta")]
        public BlockCardResponse BlockCard(BlockCardRequest data)
        {

            BlockCardResponse response = null;


            try
            {

                // A missing reason id is rejected locally with a prompt to choose one from the
                // list.
                if (!string.IsNullOrEmpty(data.idMotivoBloqueoDesbloqueoTarjeta))
                {
                    // Only a one-character id is padded: "5" becomes "05", while "12" and longer
                    // ids are sent unchanged.
                    if (data.idMotivoBloqueoDesbloqueoTarjeta.Length == 1)
                    {
                        data.idMotivoBloqueoDesbloqueoTarjeta = data.idMotivoBloqueoDesbloqueoTarjeta.PadLeft(2, '0');
                    }

                    MqEventLog.LogInformation("Routing.BloqueoTarjeta: " + data.ToString());


                    switch (Simulation)
                    {
                        case SimulationMode.No_Simulation:
                            if (_callerJson.ValidateSession(SessionStatus.New))
                            {
                                response = _callerJson.GetPostResponse<BlockCardRequest, BlockCardResponse>(
                                    ServiceResource.BaseURL,
                                    ServiceResource.wsCCBloqueoTarjeta,
                                    data,
                                    true);

                                if (response.RespuestaWsCCBloqueoTarjeta.Resultado == WS_RESULT_RETRY)
                                {
                                    response = this.RetryCall<BlockCardRequest, BlockCardResponse>(data, ServiceResource.wsCCBloqueoTarjeta);
                                }
                            }
                            break;

                        case SimulationMode.External_REST_Services_Simulated:
                        default:
                            // Odd minutes simulate an error and even minutes succeed: at 10:37 the
                            // reply is "0121", at 10:38 it is "0". DateTime.Now is the server's
                            // local time.
                            bool doSimErr = (DateTime.Now.Minute %2) == 1;
                            response = new BlockCardResponse() {
                                RespuestaWsCCBloqueoTarjeta = new RespuestaWsCCBloqueoTarjeta()

                            };

                            // Resultado and MensajeResultado are set only here, after the object
                            // is created, so each branch sets both.
                            if (doSimErr)
                            {
                                response.RespuestaWsCCBloqueoTarjeta.Resultado = WS_RESULT_SIMULATED_ERR;
                                response.RespuestaWsCCBloqueoTarjeta.MensajeResultado = "Card is already blocked.";
                            }
                            else
                            {
                                response.RespuestaWsCCBloqueoTarjeta.Resultado = WS_RESULT_NO_ERR;
                                response.RespuestaWsCCBloqueoTarjeta.MensajeResultado = "Card is now blocked.";
                            }

                            break;
                    }

                }
                else
                {
                    // Same local rejection as UnblockCard when no reason is given: code "1" plus
                    // the prompt.
                    response = new BlockCardResponse()
                    {
                        RespuestaWsCCBloqueoTarjeta = new RespuestaWsCCBloqueoTarjeta()
                        {
                            Resultado = WS_RESULT_GENERAL_ERR,
                            MensajeResultado = "Por favor, seleccione un Motivo de la lista."
                        }
                    };
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Unblocks a card, with the same reason-id check and two-digit padding as BlockCard but
        /// without a simulation branch.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "DesBloqueoTarjeta")]
        public UnBlockCardResponse UnblockCard(UnBlockCardRequest data)
        {
            UnBlockCardResponse response = null;

            try
            {
                // Pads a one-character reason, for example "3" to "03", before logging and
                // sending.
                if (!string.IsNullOrEmpty(data.idMotivoBloqueoDesbloqueoTarjeta))
                {
                    if (data.idMotivoBloqueoDesbloqueoTarjeta.Length == 1)
                    {
                        data.idMotivoBloqueoDesbloqueoTarjeta = data.idMotivoBloqueoDesbloqueoTarjeta.PadLeft(2, '0');
                    }

                    MqEventLog.LogInformation("Routing.UnblockCard, " + data.ToString());

                    // If no session can be set up, response stays null on this path.
                    if (_callerJson.ValidateSession(SessionStatus.New))
                    {
                        response = _callerJson.GetPostResponse<UnBlockCardRequest, UnBlockCardResponse>(
                            ServiceResource.BaseURL,
                            ServiceResource.wsCCDesbloqueoTarjeta,
                            data,
                            true);
                        if (response.RespuestaWsCCDesbloqueoTarjeta.Resultado == WS_RESULT_RETRY)
                        {
                            response = this.RetryCall<UnBlockCardRequest, UnBlockCardResponse>(data, ServiceResource.wsCCDesbloqueoTarjeta);
                        }
                    }
                }
                else
                {
                    response = new UnBlockCardResponse()
                    {
                        RespuestaWsCCDesbloqueoTarjeta = new RespuestaWsCCDesbloqueoTarjeta()
                        {
                            Resultado = WS_RESULT_GENERAL_ERR,
                            MensajeResultado = "Por favor, seleccione un Motivo de la lista."
                        }
                    };
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }


        /// <summary>
        /// PIN-shipment tracking query, forwarded with the standard session, post and single retry.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ConsultaEnvioNIP")]
        public CheckPINShipmentResponse GetPINShipment(CheckPINShipmentRequest data)
        {
            CheckPINShipmentResponse response = null;

            try
            {
                MqEventLog.LogInformation("ConsultaEnvioNIP");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<CheckPINShipmentRequest, CheckPINShipmentResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCConsultaTrackingEnvioPIN,
                        data,
                        true);
                    if (response.RespuestaWsCCConsultaTrackingEnvioPIN.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<CheckPINShipmentRequest, CheckPINShipmentResponse>(data, ServiceResource.wsCCConsultaTrackingEnvioPIN);
                    }
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Card-shipment tracking query. It reuses the PIN-shipment request type and posts it to
        /// the card-tracking endpoint.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ConsultaEnvioTarjeta")]
        public CheckCardShipmentResponse GetCardShipment(CheckPINShipmentRequest data)
        {
            CheckCardShipmentResponse response = null;

            try
            {
                MqEventLog.LogInformation("ConsultaEnvioNIP");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    // Only the endpoint and the response type differ from GetPINShipment; the
                    // request payload type is the same.
                    response = _callerJson.GetPostResponse<CheckPINShipmentRequest, CheckCardShipmentResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCConsultaTrackingEnvioTarjeta,
                        data,
                        true);
                    if (response.RespuestaWsCCConsultaTrackingEnvioTarjeta.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<CheckPINShipmentRequest, CheckCardShipmentResponse>(data, ServiceResource.wsCCConsultaTrackingEnvioTarjeta);
                    }
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Fetches the list of card cancellation reasons.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "MotivoCancelacionTarjeta")]
        public ReasonCancellationResponse GetReasonsCancellationCard(ReasonCancellationRequest data)
        {
            ReasonCancellationResponse response = null;

            try
            {
                MqEventLog.LogInformation("MotivoCancelacionTarjeta");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<ReasonCancellationRequest, ReasonCancellationResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCMotivoCancelacionTarjeta,
                        data,
                        true);
                    if (response.RespuestaWsCCMotivoCancelacionTarjeta.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<ReasonCancellationRequest, ReasonCancellationResponse>(data, ServiceResource.wsCCMotivoCancelacionTarjeta);
                    }
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Orders a new PIN in two steps: DisableNIP must succeed before the order is sent. On
        /// failure, DisableNIP's code and message are returned as the order result.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "OrdenarNIP")]
        public OrderNIPResponse OrderNIP(OrderNIPRequest data)
        {
            OrderNIPResponse response = null;
            DisableNIPResponse responseDisableNIP = null;

            try
            {
                MqEventLog.LogInformation("OrdenarNIP");
                MqEventLog.LogInformation(data.ToString());

                // Disabling always runs first and uses the same request object as the order.
                responseDisableNIP = DisableNIP(data);

                // An exact string comparison: only "0000" lets the order go ahead, unlike the
                // numeric checks elsewhere, where "0" would also count as success.
                if (responseDisableNIP.RespuestaWsCCDeshabilitarNIP.Resultado == "0000")
                {
                    if (_callerJson.ValidateSession(SessionStatus.New))
                    {
                        response = _callerJson.GetPostResponse<OrderNIPRequest, OrderNIPResponse>(
                            ServiceResource.BaseURL,
                            ServiceResource.wsCCOrdenarNIP,
                            data,
                            true);
                        if (response.RespuestaWsCCOrdenarNIP.Resultado == WS_RESULT_RETRY)
                        {
                            response = this.RetryCall<OrderNIPRequest, OrderNIPResponse>(data, ServiceResource.wsCCOrdenarNIP);
                        }
                    }
                }
                else
                {
                    // Passes DisableNIP's failure through unchanged, so the client sees the
                    // disable step's code and message.
                    response = new OrderNIPResponse()
                    {
                        RespuestaWsCCOrdenarNIP = new RespuestaWsCCOrdenarNIP()
                        {
                            Resultado = responseDisableNIP.RespuestaWsCCDeshabilitarNIP.Resultado,
                            MensajeResultado = responseDisableNIP.RespuestaWsCCDeshabilitarNIP.MensajeResultado
                        }
                    };

                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Lost or stolen card report. It validates the request, cancels the current card with
        /// reason "01", and on success asks for a replacement card through the private
        /// RepositioningCard overload.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ReporteRoboExtravio")]
        public RepositionCardResponse ReportLostCard(ReportLostCardRequest data)
        {
            RepositionCardResponse response = null;
            CancellationCardResponse responseCancelCard = null;
            ValidationResult validation = null;

            try
            {

                MqEventLog.LogInformation("Routing.ReportLostCard, " + data.ToString(), MqEventLog.EventLogLevel.verbose);

                // The validation result is kept so that its messages can be returned if it fails.
                validation = data.ValidateRequest();

                if (validation.IsOk)
                {
                    // The cancellation reason is always overwritten with "01", whatever the client
                    // sent.
                    data.idMotivoCancelacionTarjeta = "01";

                    MqEventLog.LogInformation(data.ToString());

                    //Cancel Current Card
                    responseCancelCard = CancelCard(
                        new CancellationCardRequest(data));

                    // Numeric check on the cancellation result; "0" and "0000" both let the
                    // replacement go ahead.
                    if (Convert.ToInt32(responseCancelCard.RespuestaWsCCCancelacionTarjeta.Resultado) ==
                        Convert.ToInt32(WS_RESULT_NO_ERR))
                    {
                        MqEventLog.LogInformation("Routing.ReportLostCard, Card Cancelled OK.", MqEventLog.EventLogLevel.verbose);
                        // This session check only decides whether the replacement is attempted;
                        // RepositioningCard then checks the session again itself.
                        if (_callerJson.ValidateSession(SessionStatus.New))
                        {
                            // Only the account number is carried into the replacement request;
                            // nothing else from the report is passed on.
                            response = RepositioningCard(
                                new RepositioningCardRequest()
                                {
                                    numeroDeCuenta = data.numeroDeCuenta
                                });
                        }
                    }
                    else
                    {
                        // A failed cancellation stops the flow, and its code and message are
                        // returned in the replacement's response shape.
                        response = new RepositionCardResponse()
                        {
                            RespuestaWsCCReposicionTarjeta = new RespuestaWsCCReposicionTarjeta()
                            {
                                Resultado = responseCancelCard.RespuestaWsCCCancelacionTarjeta.Resultado,
                                MensajeResultado = responseCancelCard.RespuestaWsCCCancelacionTarjeta.MensajeResultado
                            }
                        };
                    }
                }
                else
                {
                    // An invalid report returns code "1" with the validation messages and does not
                    // touch the card.
                    response = new RepositionCardResponse()
                    {
                        RespuestaWsCCReposicionTarjeta = new RespuestaWsCCReposicionTarjeta()
                        {
                            Resultado = WS_RESULT_GENERAL_ERR,
                            MensajeResultado = validation.Messages
                        }

                    };
                }

                // Response is null only when the replacement step's session check failed.
                if (response != null)
                {
                    MqEventLog.LogInformation(response.ToString());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Cancel-and-replace with a reason chosen by the client. The reason is padded to two
        /// digits and 38 is mapped to "01"; then the card is cancelled and, on success, a
        /// replacement is requested.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "ReposicionTarjeta")]
        public RepositionCardResponse RepositioningCard(CancellRepositionCardRequest data)
        {
            RepositionCardResponse response = null;
            CancellationCardResponse responseCancelCard = null;
            ValidationResult validation = null;

            try
            {
                // Validation runs before logging but is acted on only after it, so invalid
                // requests are also logged.
                validation = data.ValidateRequest();

                MqEventLog.LogInformation("CancelAndRepositionCard");
                MqEventLog.LogInformation(data.ToString());

                if (validation.IsOk)
                {
                    // Always padded to two digits, for example "7" becomes "07". A null reason
                    // would throw here if validation let it through.
                    data.idMotivoCancelacionTarjeta = data.idMotivoCancelacionTarjeta.PadLeft(2, '0');

                    // Numeric comparison, so both "38" and "038" match and become "01". A
                    // non-numeric reason throws FormatException, which is logged and rethrown.
                    if (Convert.ToInt32(data.idMotivoCancelacionTarjeta) == 38)
                    {
                        data.idMotivoCancelacionTarjeta = "01";
                    }

                    MqEventLog.LogInformation("After ValidateRequest" + data.ToString());

                    //Cancel Current Card
                    responseCancelCard = CancelCard(
                        new CancellationCardRequest(data));


                    // The replacement is requested only when the cancellation reports a zero
                    // Resultado.
                    if (Convert.ToInt32(responseCancelCard.RespuestaWsCCCancelacionTarjeta.Resultado) ==
                        Convert.ToInt32(WS_RESULT_NO_ERR))
                    {
                            // The argument type selects the private
                            // RepositioningCard(RepositioningCardRequest) helper, not this public
                            // method, so the call does not recurse.
                            response = RepositioningCard(new RepositioningCardRequest()
                            {
                                numeroDeCuenta = data.numeroDeCuenta
                            });
                    }
                    else
                    {
                        // Passes the cancellation failure back to the client in the replacement
                        // response shape.
                        response = new RepositionCardResponse()
                        {
                            RespuestaWsCCReposicionTarjeta = new RespuestaWsCCReposicionTarjeta()
                            {
                                Resultado = responseCancelCard.RespuestaWsCCCancelacionTarjeta.Resultado,
                                MensajeResultado = responseCancelCard.RespuestaWsCCCancelacionTarjeta.MensajeResultado
                            }
                        };
                    }
                }
                else
                {
                    // Validation failure: code "1" with the messages, which are also written to
                    // the log.
                    response = new RepositionCardResponse()
                    {
                        RespuestaWsCCReposicionTarjeta = new RespuestaWsCCReposicionTarjeta()
                        {
                            Resultado = WS_RESULT_GENERAL_ERR,
                            MensajeResultado = validation.Messages
                        }

                    };

                    MqEventLog.LogInformation(validation.Messages);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }


        /// <summary>
        /// Requests a replacement card directly, posting the report request to the replacement
        /// endpoint without cancelling the current card.
        /// </summary>
        [OperationContract]
        [WebInvoke(ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json, UriTemplate = "SoloReposicionTarjeta")]
        public RepositionCardResponse OnlyRepositioningCard(ReportLostCardRequest data)
        {
            RepositionCardResponse response = null;

            try
            {
                MqEventLog.LogInformation("SoloReposicionTarjeta");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    // Posts the whole ReportLostCardRequest, whereas the private helper sends a
                    // RepositioningCardRequest that carries only the account number.
                    response = _callerJson.GetPostResponse<ReportLostCardRequest, RepositionCardResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCReposicionTarjeta,
                        data,
                        true);
                    if (response.RespuestaWsCCReposicionTarjeta.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<ReportLostCardRequest, RepositionCardResponse>(data, ServiceResource.wsCCReposicionTarjeta);
                    }
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        #region helpers
        /// <summary>
        /// Second attempt used after a retry code. It forces a new session, then repeats the same
        /// POST once. Whatever that returns, including another "99", goes back to the caller.
        /// </summary>
        private R RetryCall<T,R>(T data,string serviceResource)
        {
            // Passing Expired makes the caller renew the session instead of reusing it. The
            // boolean result is not checked, so the POST runs even if renewal fails.
            _callerJson.ValidateSession(SessionStatus.Expired);
            // Same BaseURL and endpoint as the first attempt, so the retry is an identical
            // request.
            return _callerJson.GetPostResponse<T, R>(
                        ServiceResource.BaseURL,
                        serviceResource,
                        data,
                        true);
        }

        /// <summary>
        /// First step of OrderNIP: disables the current PIN through the external service, with the
        /// standard session, post and single retry.
        /// </summary>
        private DisableNIPResponse DisableNIP(OrderNIPRequest data)
        {
            // Starts as an empty response instead of null, so an object is returned even when no
            // session could be set up.
            DisableNIPResponse response = new DisableNIPResponse();

            try
            {
                MqEventLog.LogInformation("DisableNIP");
                MqEventLog.LogInformation(data.ToString());

                // If this fails, the empty DisableNIPResponse built above is returned as it is.
                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    response = _callerJson.GetPostResponse<OrderNIPRequest, DisableNIPResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCDeshabilitarNIP,
                        data,
                        true);
                    if (response.RespuestaWsCCDeshabilitarNIP.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<OrderNIPRequest, DisableNIPResponse>(data, ServiceResource.wsCCDeshabilitarNIP);
                    }
                }

                MqEventLog.LogInformation(response.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Cancels the current card for ReportLostCard and RepositioningCard. It validates the
        /// request locally and returns code "1" with the messages when validation fails.
        /// </summary>
        private CancellationCardResponse CancelCard(CancellationCardRequest data)
        {
            ValidationResult validation = null;
            CancellationCardResponse response = null;

            try
            {
                // Validation of the CancellationCardRequest built by the caller from the original
                // request, including the reason the caller normalised.
                validation = data.ValidateRequest();

                MqEventLog.LogInformation("CancelacionTarjeta");
                MqEventLog.LogInformation(data.ToString());

                // Only a valid request is forwarded. A failed session check leaves response null,
                // and the callers then read its Resultado.
                if (validation.IsOk)
                {
                    if (_callerJson.ValidateSession(SessionStatus.New))
                    {
                        response = _callerJson.GetPostResponse<CancellationCardRequest, CancellationCardResponse>(
                            ServiceResource.BaseURL,
                            ServiceResource.wsCCCancelacionTarjeta,
                            data,
                            true);
                        if (response.RespuestaWsCCCancelacionTarjeta.Resultado == WS_RESULT_RETRY)
                        {
                            response = this.RetryCall<CancellationCardRequest, CancellationCardResponse>(data, ServiceResource.wsCCCancelacionTarjeta);
                        }
                    }
                }
                else
                {
                    // Local rejection in the cancellation reply shape. Callers turn its non-zero
                    // code into their own failure response.
                    response = new CancellationCardResponse()
                    {
                        RespuestaWsCCCancelacionTarjeta = new RespuestaWsCCCancelacionTarjeta()
                        {
                            Resultado = WS_RESULT_GENERAL_ERR,
                            MensajeResultado = validation.Messages
                        }

                    };


                }

                // Logs only when there is a reply, since a failed session check leaves it null.
                if (response != null)
                {
                    MqEventLog.LogInformation("CancelacionTarjeta: " + response.ToString());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Shared replacement step: posts a request carrying only the account number to the
        /// replacement endpoint. Used by ReportLostCard and by the public RepositioningCard after a
        /// successful cancellation.
        /// </summary>
        private RepositionCardResponse RepositioningCard(RepositioningCardRequest data)
        {

            RepositionCardResponse response = null;

            try
            {
                MqEventLog.LogInformation("ReposicionTarjeta");
                MqEventLog.LogInformation(data.ToString());

                if (_callerJson.ValidateSession(SessionStatus.New))
                {
                    // Same endpoint as OnlyRepositioningCard, but with this smaller request type.
                    response = _callerJson.GetPostResponse<RepositioningCardRequest, RepositionCardResponse>(
                        ServiceResource.BaseURL,
                        ServiceResource.wsCCReposicionTarjeta,
                        data,
                        true);
                    // Single retry after a session renewal, as in the other forwarding calls.
                    if (response.RespuestaWsCCReposicionTarjeta.Resultado == WS_RESULT_RETRY)
                    {
                        response = this.RetryCall<RepositioningCardRequest, RepositionCardResponse>(data, ServiceResource.wsCCReposicionTarjeta);
                    }
                }

                // Null when no session could be set up; callers then return null.
                if (response != null)
                {
                    MqEventLog.LogInformation("ReposicionTarjeta: " + response.ToString());
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            return response;
        }
        #endregion helpers
    }
}
