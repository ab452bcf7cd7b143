/*
 * Returns the token that Token.Get derives from the current request as the plain response body.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Http;
using CyneZo;
using ServiceCensusCore;

namespace ServiceCensusCore.Controllers
{
    public class TokenCreatorController : Controller
    {
        public string Index()
        {
            return Token.Get(Request);
        }

    }
}
