// Stands in for the Elbetix bank REST service that the Routing service (001) forwards card-holder requests to.
// Each wsCC resource (POST <prefix><resource>, JSON body) is answered from the customers, accounts and cards the bank
// holds (Bank.json), under the key Respuesta<Resource>. Card state is kept between calls. A call must carry the token
// of a logon (wsCCLogin) in the header Token: a token the bank no longer knows (after a restart or ExpireSessions)
// is answered "99" (session expired).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ElbetixBank
{
    public class Cliente
    {
        public string IdCliente, Nombre, ApellidoPaterno, ApellidoMaterno, FechaNacimiento, Calle, NumeroExterior, Municipio, Estado, CodigoPostal;
        public string PreguntaSecreta, RespuestaSecreta;
    }

    /// <summary>An account with its card (EstatusTarjeta Inactiva, Activa, Bloqueada or Cancelada) and the shipments of card and PIN</summary>
    public class Cuenta
    {
        public string NumeroDeCuenta, IdCliente, IdProducto, DescripcionProducto, NumeroTarjeta, EstatusTarjeta, MotivoTarjeta;
        public string GuiaTarjeta, EnvioTarjeta, GuiaNIP, EnvioNIP;
        public bool NIPDeshabilitado;
        public decimal Saldo;
        public List<Movimiento> Movimientos = new List<Movimiento>();
    }

    public class Movimiento
    {
        public string Fecha, Descripcion;
        public decimal Importe;
    }

    public class Motivo
    {
        public string Id, Descripcion;
    }

    public class BankData
    {
        public string Usuario, Password;
        public decimal ValorUDI;
        public List<Cliente> Clientes = new List<Cliente>();
        public List<Cuenta> Cuentas = new List<Cuenta>();
        public List<Motivo> MotivosBloqueo = new List<Motivo>(), MotivosCancelacion = new List<Motivo>();
    }

    public class Bank
    {
        private readonly BankData _data;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private int _guides;

        public Bank(BankData data)
        {
            _data = data;
        }

        public int Logins { get; private set; }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bank.json");
            new Bank(new JavaScriptSerializer().Deserialize<BankData>(File.ReadAllText(file))).Start(prefix);
            Console.WriteLine("Elbetix bank stand-in on " + prefix + " with " + file);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        /// <summary>Ends every session: the next call with an old token is answered "99"</summary>
        public void ExpireSessions()
        {
            lock (_data)
                _tokens.Clear();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string resource = context.Request.Url.AbsolutePath.Trim('/'), answer;
                try
                {
                    Dictionary<string, object> request = _json.Deserialize<Dictionary<string, object>>(new StreamReader(context.Request.InputStream).ReadToEnd()) ?? new Dictionary<string, object>();
                    lock (_data)
                        answer = _json.Serialize(Answer(resource, request, context.Request.Headers["Token"] ?? ""));
                    Console.WriteLine(resource + " " + _json.Serialize(request) + " -> " + answer);
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    answer = _json.Serialize(ex.Message);
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private object Answer(string resource, Dictionary<string, object> request, string token)
        {
            Dictionary<string, object> r = new Dictionary<string, object> { { "Resultado", "0000" }, { "MensajeResultado", "" } };
            Func<string, string> value = name => request.ContainsKey(name) ? Convert.ToString(request[name]) : null;
            Cliente cliente = _data.Clientes.FirstOrDefault(c => c.IdCliente == value("idCliente"));
            Cuenta cuenta = _data.Cuentas.FirstOrDefault(c => c.NumeroDeCuenta == value("numeroDeCuenta"));
            if (resource == "wsCCLogin")
            {
                if (value("usuario") == _data.Usuario && value("password") == _data.Password)
                {
                    _tokens.Add((string)(r["Token"] = Guid.NewGuid().ToString("N")));
                    Logins++;
                }
                else
                    Error(r, "0001", "Usuario o password incorrectos.");
            }
            else if (resource != "wsCCValorUDIs" && !_tokens.Contains(token))
                Error(r, "99", "La sesion expiro.");
            else
            {
                switch (resource)
                {
                    case "wsCCValorUDIs":
                        r["ValorUDI"] = _data.ValorUDI;
                        break;
                    case "wsCCAutenticacionFaseUno":
                        if (cuenta == null || _data.Clientes.Single(c => c.IdCliente == cuenta.IdCliente).FechaNacimiento != value("fechaNacimiento"))
                            Error(r, "0102", "Los datos no corresponden a la cuenta.");
                        else
                            r["IdCliente"] = r["IdProspecto"] = cuenta.IdCliente;
                        break;
                    case "wsCCObtenerPreguntasAutenticacion":
                        if (Found(r, cliente))
                            r["PreguntaSecreta"] = cliente.PreguntaSecreta;
                        break;
                    case "wsCCValidaRespuestaPreguntaSecreta":
                        if (Found(r, cliente))
                            r["Valida"] = string.Equals(cliente.RespuestaSecreta, value("respuesta"), StringComparison.OrdinalIgnoreCase) ? "S" : "N";
                        break;
                    case "wsCCObtieneInformacionCliente":
                    case "wsCCInformacionCliente":
                        if (Found(r, cliente))
                            foreach (var field in typeof(Cliente).GetFields().Where(f => !f.Name.EndsWith("Secreta")))
                                r[field.Name] = field.GetValue(cliente);
                        break;
                    case "WsCCObtieneInformacionProductosCliente":
                        if (Found(r, cliente))
                            r["Productos"] = new { ProductosCollection = _data.Cuentas.Where(c => c.IdCliente == cliente.IdCliente).Select(c => new { c.IdCliente, c.IdProducto, c.DescripcionProducto }) };
                        break;
                    case "wsCCConsultaSaldoCuentaEje":
                        if (Found(r, cuenta))
                            r["SaldoDisponible"] = cuenta.Saldo;
                        break;
                    case "wsCCConsultaInformacionCuentaEje":
                        if (Found(r, cuenta))
                        {
                            r["NumeroDeCuenta"] = cuenta.NumeroDeCuenta;
                            r["NumeroTarjeta"] = cuenta.NumeroTarjeta;
                            r["EstatusTarjeta"] = cuenta.EstatusTarjeta;
                            r["SaldoDisponible"] = cuenta.Saldo;
                        }
                        break;
                    case "wsCCConsultaTransacciones":
                        if (Found(r, cuenta))
                            r["Transacciones"] = new { TransaccionesCollection = cuenta.Movimientos.Where(m => string.CompareOrdinal(m.Fecha, value("fechaInicial")) >= 0 && string.CompareOrdinal(m.Fecha, value("fechaFinal")) <= 0) };
                        break;
                    case "wsCCActivacionTarjeta":
                        if (Card(r, cuenta, "Inactiva"))
                            cuenta.EstatusTarjeta = "Activa";
                        break;
                    case "wsCCMotivoBloqueoDesbloqueoTarjeta":
                        r["Motivos"] = _data.MotivosBloqueo;
                        break;
                    case "wsCCMotivoCancelacionTarjeta":
                        r["Motivos"] = _data.MotivosCancelacion;
                        break;
                    case "wsCCBloqueoTarjeta":
                        if (Card(r, cuenta, "Activa"))
                        {
                            cuenta.EstatusTarjeta = "Bloqueada";
                            cuenta.MotivoTarjeta = value("idMotivoBloqueoDesbloqueoTarjeta");
                        }
                        break;
                    case "wsCCDesbloqueoTarjeta":
                        if (Card(r, cuenta, "Bloqueada"))
                        {
                            cuenta.EstatusTarjeta = "Activa";
                            cuenta.MotivoTarjeta = value("idMotivoBloqueoDesbloqueoTarjeta");
                        }
                        break;
                    case "wsCCConsultaTrackingEnvioPIN":
                        if (Found(r, cuenta))
                        {
                            r["NumeroGuia"] = cuenta.GuiaNIP;
                            r["EstatusEnvio"] = cuenta.EnvioNIP;
                        }
                        break;
                    case "wsCCConsultaTrackingEnvioTarjeta":
                        if (Found(r, cuenta))
                        {
                            r["NumeroGuia"] = cuenta.GuiaTarjeta;
                            r["EstatusEnvio"] = cuenta.EnvioTarjeta;
                        }
                        break;
                    case "wsCCDeshabilitarNIP":
                        if (Found(r, cuenta))
                            cuenta.NIPDeshabilitado = true;
                        break;
                    case "wsCCOrdenarNIP":
                        if (Found(r, cuenta) && !cuenta.NIPDeshabilitado)
                            Error(r, "0125", "El NIP vigente no esta deshabilitado.");
                        else if (cuenta != null)
                        {
                            cuenta.NIPDeshabilitado = false;
                            cuenta.GuiaNIP = Guide();
                            cuenta.EnvioNIP = "En preparacion";
                        }
                        break;
                    case "wsCCCancelacionTarjeta":
                        if (Card(r, cuenta, "Activa", "Bloqueada", "Inactiva"))
                        {
                            cuenta.EstatusTarjeta = "Cancelada";
                            cuenta.MotivoTarjeta = value("idMotivoCancelacionTarjeta");
                        }
                        break;
                    case "wsCCReposicionTarjeta":
                        if (Found(r, cuenta))
                        {
                            cuenta.NumeroTarjeta = (long.Parse(cuenta.NumeroTarjeta) + 1).ToString();
                            cuenta.EstatusTarjeta = "Inactiva";
                            cuenta.GuiaTarjeta = Guide();
                            cuenta.EnvioTarjeta = "En preparacion";
                        }
                        break;
                    default:
                        Error(r, "1", "Recurso desconocido: " + resource);
                        break;
                }
            }
            return new Dictionary<string, object> { { "Respuesta" + char.ToUpper(resource[0]) + resource.Substring(1), r } };
        }

        private static void Error(Dictionary<string, object> r, string code, string message)
        {
            r["Resultado"] = code;
            r["MensajeResultado"] = message;
        }

        private static bool Found(Dictionary<string, object> r, object item)
        {
            if (item == null)
                Error(r, "0101", "El cliente o la cuenta no existe.");
            return item != null;
        }

        /// <summary>True when the card of the account is in one of the states; else the answer says the state it is in</summary>
        private static bool Card(Dictionary<string, object> r, Cuenta cuenta, params string[] states)
        {
            if (!Found(r, cuenta))
                return false;
            if (states.Contains(cuenta.EstatusTarjeta))
                return true;
            Error(r, cuenta.EstatusTarjeta == "Bloqueada" ? "0121" : "0124", "La tarjeta esta " + cuenta.EstatusTarjeta.ToLower() + ".");
            return false;
        }

        private string Guide()
        {
            return "EB" + DateTime.Today.ToString("yyMMdd") + (++_guides).ToString("D4");
        }
    }
}
