/*
 * Runs the Routing service's operations end to end against an EB.Bank server that the constructor
 * fills from _data and starts on a free loopback port, and that Dispose stops after each test.
 * ServiceResource and SessionResources are static, so each test sets the bank's URL and the logon
 * again and clears the cached token before it builds Routing. Tests check the Resultado codes and
 * fields that Routing returns. Some also read _data directly to see what the bank recorded, or
 * count the bank's logons.
 */
using System;
using System.Data;
using System.Linq;
using CyneZo;
using MqCenCore;
using ProxyElbetix.Entities;
using ProxyElbetix.Entities.Helpers;
using RoutingServiceElbetix;
using Xunit;
using EB = ElbetixBank;

namespace BackEnd.Tests
{
    /// <summary>
    /// The Routing service's jobs through its operations, against the stand-in of the Elbetix bank on 127.0.0.1 holding
    /// Ana (A1, account 5001 with an active card) and Luis (L2, 5002 with a card to activate and 5003 with an active card).
    /// </summary>
    public class RoutingTests : IDisposable
    {
        /// <summary>
        /// Usuario and Password match the credentials the constructor puts in ServiceResource, so
        /// logon succeeds; ValorUDI 8 is the rate ConvertUDIs divides by (1000 / 8 = 125). Tests
        /// index Cuentas by position (0 is 5001, 2 is 5003), so the order of the accounts matters.
        /// </summary>
        private readonly EB.BankData _data = new EB.BankData
        {
            Usuario = "routing", Password = "elbetix", ValorUDI = 8,
            Clientes =
            {
                new EB.Cliente { IdCliente = "A1", Nombre = "Ana", ApellidoPaterno = "Torres", FechaNacimiento = "1985-03-14", PreguntaSecreta = "Mascota", RespuestaSecreta = "Firulais" },
                new EB.Cliente { IdCliente = "L2", Nombre = "Luis", ApellidoPaterno = "Garcia", FechaNacimiento = "1975-11-02", PreguntaSecreta = "Ciudad", RespuestaSecreta = "Puebla" }
            },
            Cuentas = { Account("5001", "A1", "Activa"), Account("5002", "L2", "Inactiva"), Account("5003", "L2", "Activa") },
            MotivosBloqueo = { new EB.Motivo { Id = "01" }, new EB.Motivo { Id = "02" } },
            MotivosCancelacion = { new EB.Motivo { Id = "01" }, new EB.Motivo { Id = "38" } }
        };
        private readonly EB.Bank _bank;
        private readonly Routing _routing;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own bank, data and
        /// session state.
        /// </summary>
        public RoutingTests()
        {
            // The fixed dates serve the January range query. The last one is set relative to today
            // so that it stays recent on any run date; the query without dates is expected to
            // return exactly one movement.
            _data.Cuentas[0].Movimientos.AddRange(new[] { Move("2025-01-05"), Move("2025-01-09"), Move("2025-02-01"), Move(DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd")) });
            // The same URL is given to the bank's Start and to ServiceResource, which is how
            // Routing reaches this bank.
            ServiceResource.BaseURL = TestData.FreeUrl();
            ServiceResource.User = "routing";
            ServiceResource.Password = "elbetix";
            // Without this, a token from the previous test's bank would be reused; the token test
            // shows that a set token is shared without a new logon.
            SessionResources.Token = null;
            _bank = new EB.Bank(_data);
            _bank.Start(ServiceResource.BaseURL);
            _routing = new Routing();
        }

        public void Dispose()
        {
            // Runs after every test, including those that have already stopped the bank
            // themselves.
            _bank.Stop();
        }

        /// <summary>
        /// Every card field comes from the account number, e.g. 5001 gives product P5001, card
        /// 4000500100005001, and guides GN5001 and GT5001. Tests rely on these values for the
        /// masked card and the shipment guides. The balance is always 100.
        /// </summary>
        private static EB.Cuenta Account(string number, string customer, string cardStatus)
        {
            return new EB.Cuenta { NumeroDeCuenta = number, IdCliente = customer, IdProducto = "P" + number, NumeroTarjeta = "4000" + number + "0000" + number, EstatusTarjeta = cardStatus, Saldo = 100, GuiaNIP = "GN" + number, GuiaTarjeta = "GT" + number };
        }

        private static EB.Movimiento Move(string date)
        {
            return new EB.Movimiento { Fecha = date, Importe = 10 };
        }

        /// <summary>
        /// Used to read the masked card number and the card status after an operation.
        /// </summary>
        private RespuestaWsCCConsultaInformacionCuentaEje Card(string account)
        {
            return _routing.GetAccountInfo(new AccountInfoRequest { numeroDeCuenta = account }).RespuestaWsCCConsultaInformacionCuentaEje;
        }

        [Fact]
        public void GetTokenLogsOnOnceAndGivesNoTokenForAWrongLogon()
        {
            // The token is expected to be 32 characters long.
            string token = _routing.GetToken();
            Assert.Equal(32, token.Length);
            // A second Routing instance gets the same token, and the bank counts a single logon,
            // so the token is shared through SessionResources.
            Assert.Equal(token, new Routing().GetToken());
            Assert.Equal(1, _bank.Logins);
            // The cached token must be cleared, otherwise GetToken would return it without trying
            // the wrong password.
            SessionResources.Token = null;
            ServiceResource.Password = "wrong";
            // A failed logon gives an empty string rather than an exception.
            Assert.Equal("", _routing.GetToken());
        }

        [Fact]
        public void ASessionTheBankEndedIsAnswered99AndTheCallIsRetriedAfterANewLogon()
        {
            _routing.GetToken();
            _bank.ExpireSessions();
            AccountBalanceResponse balance = _routing.GetBalanceShaftAccount(new BalanceShaftAccountRequest { numeroDeCuenta = "5002" });
            Assert.Equal("0000", balance.RespuestaWsCCConsultaSaldoCuentaEje.Resultado);
            Assert.Equal(100, balance.RespuestaWsCCConsultaSaldoCuentaEje.SaldoDisponible);
            Assert.Equal(2, _bank.Logins);
        }

        [Fact]
        public void ConvertUDIsDividesByTheRateOfTheBankAndKeepsTheValueWithoutOne()
        {
            Assert.Equal(125.0, _routing.ConvertUDIs("1000"));
            _bank.Stop();
            // With the bank stopped no rate is available, and the value passed in is returned
            // unchanged.
            Assert.Equal(1000.0, _routing.ConvertUDIs("1000"));
        }

        private RespuestaWsCCValidaRespuestaPreguntaSecreta Answer(string customer, string answer)
        {
            return _routing.ValidateCustomerAnswer(new ValidateAnswerRequest { idCliente = customer, respuesta = answer }).RespuestaWsCCValidaRespuestaPreguntaSecreta;
        }

        [Fact]
        public void TheCardHolderIsIdentifiedByAccountAndBirthDateThenBySecretAnswer()
        {
            Assert.Equal("L2", _routing.AuthPhaseOne(new AuthPhaseOneRequest { numeroDeCuenta = "5003", fechaNacimiento = "1975-11-02" }).RespuestaWsCCAutenticacionFaseUno.IdCliente);
            // Without fechaNacimiento the call is not made; the answer carries Resultado 1 and a
            // message that names the field.
            RespuestaWsCCAutenticacionFaseUno missing = _routing.AuthPhaseOne(new AuthPhaseOneRequest { numeroDeCuenta = "5003" }).RespuestaWsCCAutenticacionFaseUno;
            Assert.Equal(new[] { "1", "El campo fechaNacimiento es requerido. " }, new[] { missing.Resultado, missing.MensajeResultado });
            Assert.Equal("Ciudad", _routing.GetAuthQuestions(new AuthQuestionsRequest { idCliente = "L2" }).RespuestaWsCCObtenerPreguntasAutenticacion.PreguntaSecreta);
            // The comparison ignores case ("puebla" matches "Puebla"). A1 gets N because its own
            // answer is Firulais.
            Assert.Equal(new[] { "S", "N" }, new[] { Answer("L2", "puebla").Valida, Answer("A1", "Puebla").Valida });
            // An empty answer is neither right nor wrong: Resultado 1111 with Valida X.
            Assert.Equal(new[] { "1111", "X" }, new[] { Answer("L2", "").Resultado, Answer("L2", "").Valida });
        }

        private RespuestaWsCCObtieneInformacionCliente Info(string customer)
        {
            return _routing.GetCustomerInfo(new GetCustomerInfoRequest { idCliente = customer }).RespuestaWsCCObtieneInformacionCliente;
        }

        [Fact]
        public void CustomerInfoFindsOrAddsTheCustomersRecordInTheProduct()
        {
            ProductData product = new ProductData();
            // GetCustomerInfo writes into this project's Customers table, which the test then
            // queries directly.
            VNDataStore customers = product.AddProject(5, "Customers", VNProject.ProjTemplate.Customers, ProductData.Schema("MqCenCore", "Customers.sql"));

            // As under xsp4, whose worker threads may carry an ambient transaction that nothing commits
            using (new System.Transactions.TransactionScope())
                Assert.Equal("1", Info("A1").ID);
            Assert.Equal(new[] { "2", "1" }, new[] { Info("L2").ID, Info("A1").ID });
            DataRow luis = customers.ExecuteQuery("SELECT * FROM [Customers] WHERE [nID] = 2").Tables[0].Rows[0];
            // The customer's bank fields are copied into the record along with SourceType 32.
            Assert.Equal("L2 Luis Garcia 1975-11-02 32", string.Join(" ", luis["ExternalID"], luis["FirstName"], luis["LastName"], luis["Birthdate"], luis["SourceType"]));
            Assert.Equal(2, customers.ExecuteScalar("SELECT COUNT(*) FROM [Customers]"));
            // A request without idCliente returns a null Resultado.
            Assert.Null(_routing.GetCustomerInfo(new GetCustomerInfoRequest()).RespuestaWsCCObtieneInformacionCliente.Resultado);

            RespuestaWsCCInformacionCliente general = _routing.GetGeneralCustomerInfo(new GetGeneralCustomerInfoRequest { idCliente = "L2" }).RespuestaWsCCInformacionCliente;
            // Nombre joins the first and the paternal last name.
            Assert.Equal(new[] { "Luis Garcia", "Activo" }, new[] { general.Nombre, general.EstatusCliente });
            Productos products = _routing.GetInfoProducts(new CustomerInfoProductsRequest { idCliente = "L2" }).RespuestaWsCCObtieneInformacionProductosCliente.Productos;
            // Only L2's two accounts are listed, in the bank's order.
            Assert.Equal(new[] { "P5002", "P5003" }, products.ProductosCollection.Select(p => p.IdProducto));
        }

        [Fact]
        public void AccountInquiriesGiveTheBalanceTheMaskedCardAndTheTransactionsOfTheDates()
        {
            Assert.Equal(100, _routing.GetBalanceShaftAccount(new BalanceShaftAccountRequest { numeroDeCuenta = "5001" }).RespuestaWsCCConsultaSaldoCuentaEje.SaldoDisponible);
            // The account info shows only the last four digits of the card.
            Assert.Equal("************5001", Card("5001").NumeroTarjeta);
            // The string variant returns the raw JSON, with the full card number.
            Assert.Contains("\"4000500100005001\"", _routing.GetAccountInfoString(new AccountInfoRequest { numeroDeCuenta = "5001" }));

            TransacctionsRequest january = new TransacctionsRequest { numeroDeCuenta = "5001", fechaInicial = "2025-01-01", fechaFinal = "2025-01-31" };
            // The range keeps the two January movements and drops 2025-02-01; the newest comes
            // first.
            Assert.Equal(new[] { "2025-01-09", "2025-01-05" }, _routing.GetTransactions(january).RespuestaWsCCConsultaTransacciones.Transacciones.TransaccionesCollection.Select(t => t.Fecha));
            Assert.Single(_routing.GetTransactions(new TransacctionsRequest { numeroDeCuenta = "5001" }).RespuestaWsCCConsultaTransacciones.Transacciones.TransaccionesCollection);
            // With no account the Resultado is 1, and the collection is still there but empty.
            RespuestaWsCCConsultaTransacciones missing = _routing.GetTransactions(new TransacctionsRequest()).RespuestaWsCCConsultaTransacciones;
            Assert.Equal("1", missing.Resultado);
            Assert.Empty(missing.Transacciones.TransaccionesCollection);
        }

        [Fact]
        public void ActivationActivatesTheNewCard()
        {
            Assert.Equal("0000", _routing.ActivateCard(new ActivationCardRequest { numeroDeCuenta = "5002" }).RespuestaWsCCActivacionTarjeta.Resultado);
            // Only the requested account's card changes; 5003 was already active.
            Assert.Equal(new[] { "Activa", "Activa" }, new[] { Card("5002").EstatusTarjeta, Card("5003").EstatusTarjeta });
        }

        [Fact]
        public void ACardIsBlockedThenUnblockedForAReasonOfTheList()
        {
            Assert.Equal(new[] { "01", "02" }, _routing.GetReasonsBlockUnblockCard(new ReasonBlockUnBlockRequest()).RespuestaWsCCMotivoBloqueoDesbloqueoTarjeta.Motivos.Select(m => m.Id));
            Assert.Equal("0000", _routing.BlockCard(new BlockCardRequest { numeroDeCuenta = "5001", idMotivoBloqueoDesbloqueoTarjeta = "2" }).RespuestaWsCCBloqueoTarjeta.Resultado);
            Assert.Equal("02", _data.Cuentas[0].MotivoTarjeta);
            // Blocking a card that is already blocked gives 0121.
            Assert.Equal("0121", _routing.BlockCard(new BlockCardRequest { numeroDeCuenta = "5001", idMotivoBloqueoDesbloqueoTarjeta = "02" }).RespuestaWsCCBloqueoTarjeta.Resultado);
            Assert.Equal(new[] { "Bloqueada", "Activa" }, new[] { Card("5001").EstatusTarjeta, Card("5003").EstatusTarjeta });

            RespuestaWsCCDesbloqueoTarjeta missing = _routing.UnblockCard(new UnBlockCardRequest { numeroDeCuenta = "5001" }).RespuestaWsCCDesbloqueoTarjeta;
            // Unblocking without a reason is refused before the bank is called.
            Assert.Equal(new[] { "1", "Por favor, seleccione un Motivo de la lista." }, new[] { missing.Resultado, missing.MensajeResultado });
            Assert.Equal("0000", _routing.UnblockCard(new UnBlockCardRequest { numeroDeCuenta = "5001", idMotivoBloqueoDesbloqueoTarjeta = "1" }).RespuestaWsCCDesbloqueoTarjeta.Resultado);
            Assert.Equal("Activa", Card("5001").EstatusTarjeta);
        }

        [Fact]
        public void TheShipmentsOfPINAndCardAreTracked()
        {
            CheckPINShipmentRequest account = new CheckPINShipmentRequest { numeroDeCuenta = "5002" };
            // The same request object serves both lookups; the guides are the account's GuiaNIP
            // and GuiaTarjeta.
            Assert.Equal("GN5002", _routing.GetPINShipment(account).RespuestaWsCCConsultaTrackingEnvioPIN.NumeroGuia);
            Assert.Equal("GT5002", _routing.GetCardShipment(account).RespuestaWsCCConsultaTrackingEnvioTarjeta.NumeroGuia);
        }

        [Fact]
        public void OrderNIPDisablesThePINThenShipsANewOne()
        {
            Assert.Equal("0000", _routing.OrderNIP(new OrderNIPRequest { numeroDeCuenta = "5001" }).RespuestaWsCCOrdenarNIP.Resultado);
            RespuestaWsCCConsultaTrackingEnvioPIN shipment = _routing.GetPINShipment(new CheckPINShipmentRequest { numeroDeCuenta = "5001" }).RespuestaWsCCConsultaTrackingEnvioPIN;
            // After OrderNIP the PIN has a new guide and is in preparation.
            Assert.NotEqual("GN5001", shipment.NumeroGuia);
            Assert.Equal("En preparacion", shipment.EstatusEnvio);
            // An account the bank lacks gives 0101.
            Assert.Equal("0101", _routing.OrderNIP(new OrderNIPRequest { numeroDeCuenta = "9999" }).RespuestaWsCCOrdenarNIP.Resultado);
        }

        [Fact]
        public void ALostOrCancelledCardIsCancelledAndReplaced()
        {
            Assert.Equal(new[] { "01", "38" }, _routing.GetReasonsCancellationCard(new ReasonCancellationRequest()).RespuestaWsCCMotivoCancelacionTarjeta.Motivos.Select(m => m.Id));
            Assert.Equal("0000", _routing.ReportLostCard(new ReportLostCardRequest { numeroDeCuenta = "5001", idMotivoCancelacionTarjeta = "02" }).RespuestaWsCCReposicionTarjeta.Resultado);
            // The old card is replaced by one with a different number, which is inactive.
            Assert.Equal(new[] { "01", "************5002", "Inactiva" }, new[] { _data.Cuentas[0].MotivoTarjeta, Card("5001").NumeroTarjeta, Card("5001").EstatusTarjeta });
            Assert.Equal("0101", _routing.ReportLostCard(new ReportLostCardRequest { numeroDeCuenta = "9999" }).RespuestaWsCCReposicionTarjeta.Resultado);

            Assert.Equal("0000", _routing.RepositioningCard(new CancellRepositionCardRequest { numeroDeCuenta = "5003", idMotivoCancelacionTarjeta = "38" }).RespuestaWsCCReposicionTarjeta.Resultado);
            // The stored reason is 01 here as well, although 38 was sent.
            Assert.Equal(new[] { "01", "************5004" }, new[] { _data.Cuentas[2].MotivoTarjeta, Card("5003").NumeroTarjeta });
            // Without a reason the replacement is refused with Resultado 1.
            Assert.Equal("1", _routing.RepositioningCard(new CancellRepositionCardRequest { numeroDeCuenta = "5003" }).RespuestaWsCCReposicionTarjeta.Resultado);

            // OnlyRepositioningCard needs no reason and leaves the new card inactive.
            Assert.Equal("0000", _routing.OnlyRepositioningCard(new ReportLostCardRequest { numeroDeCuenta = "5002" }).RespuestaWsCCReposicionTarjeta.Resultado);
            Assert.Equal(new[] { "Inactiva", "************5003" }, new[] { Card("5002").EstatusTarjeta, Card("5002").NumeroTarjeta });
        }

        [Fact]
        public void AReplacementTheBankCannotBeReachedForFails()
        {
            // A logon happens before the bank stops, so the failure comes from the replacement
            // call itself.
            _routing.GetToken();
            _bank.Stop();
            // Unlike ConvertUDIs, which falls back to its input, an unreachable bank makes this
            // operation throw.
            Assert.ThrowsAny<Exception>(() => _routing.RepositioningCard(new CancellRepositionCardRequest { numeroDeCuenta = "5003", idMotivoCancelacionTarjeta = "38" }));
        }
    }
}
