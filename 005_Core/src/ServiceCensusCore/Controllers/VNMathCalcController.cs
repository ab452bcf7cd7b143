/*
 * Two anonymous endpoints do currency arithmetic on query-string values. Each reads the numbers
 * and the culture name L, parses with that culture's currency rules, and returns the result
 * formatted in the same culture. Any error is logged and the string "0" is returned.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Globalization;
using System.Web;
using System.Web.Mvc;
using System.Web.Http;
using CyneZo;
using ServiceCensusCore;

namespace ServiceCensusCore.Controllers
{
    public class VNMathCalcController : Controller
    {

        [System.Web.Mvc.AllowAnonymous]
        public string APlusB_Curr()
        {
            try
            {
                decimal v1 = 0;
                decimal v2 = 0;
                string val1 = MqCenUtils.IfNull( Request.QueryString.Get("V1"));
                string val2 = MqCenUtils.IfNull(Request.QueryString.Get("V2"));
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));        // Example "es-ES" or "en-US"

                MqEventLog.LogInformation("APlusB_Curr: val1=" + val1 + "; val2=" + val2 + "; locale=" + locale, MqEventLog.EventLogLevel.Verbose);

                // An empty L gives the invariant culture; an unknown culture name throws, which
                // returns "0".
                CultureInfo cultureLoc = new CultureInfo(locale);
                MqEventLog.LogInformation("APlusB_Curr: cultureLoc=" + cultureLoc.DisplayName, MqEventLog.EventLogLevel.Verbose);

                if (val1 != "")
                {
                    // NumberStyles.Currency accepts the culture's currency symbol, group
                    // separators and decimal separator. For example, with es-ES "1.234,50 €"
                    // parses to 1234.50. A missing value counts as 0.
                    v1 = decimal.Parse(val1, NumberStyles.Currency, cultureLoc);
                }
                if (val2 != "")
                {
                    v2 = decimal.Parse(val2, NumberStyles.Currency, cultureLoc);
                }
                // Decimal addition; an overflow throws and the method returns "0".
                decimal retVal = v1 + v2;

                MqEventLog.LogInformation("APlusB_Curr returning " + retVal.ToString(cultureLoc), MqEventLog.EventLogLevel.Verbose);
                // Formatted without a currency symbol or group separators, keeping the parsed
                // scale. With es-ES, 1234.50 is returned as "1234,50".
                return retVal.ToString(cultureLoc);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
                return "0";
            }
        }

        [System.Web.Mvc.AllowAnonymous]
        public string ATimesB_Curr()
        {
            try
            {
                decimal v = 0;
                // Q is an integer quantity; a fractional quantity cannot be passed.
                int qty = MqCenUtils.IfNullL( Request.QueryString.Get("Q"));
                string val = MqCenUtils.IfNull(Request.QueryString.Get("V"));
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));        // Example "es-ES" or "en-US"

                MqEventLog.LogInformation("ATimesB_Curr: qty=" + qty + "; val=" + val + "; locale=" + locale, MqEventLog.EventLogLevel.Verbose);

                CultureInfo cultureLoc = new CultureInfo(locale);
                MqEventLog.LogInformation("ATimesB_Curr: cultureLoc=" + cultureLoc.DisplayName, MqEventLog.EventLogLevel.Verbose);

                if (val != "")
                {
                    v = decimal.Parse(val, NumberStyles.Currency, cultureLoc);
                }

                // The int is promoted to decimal. For example, Q=3 and V="2,50" with es-ES give
                // 7.50, returned as "7,50".
                decimal retVal = qty * v;
                MqEventLog.LogInformation("ATimesB_Curr returning " + retVal.ToString(cultureLoc), MqEventLog.EventLogLevel.Verbose);
                return retVal.ToString(cultureLoc);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
                return "0";
            }
        }
    }
}
