/*
 * Entry point that hands a RalmeVikService instance to the Windows service control manager through
 * ServiceBase.Run.
 */
using System.Security.Policy;
using MqCenCore;
using MqUtilsNET;

using CyneZo;

namespace RalmeVik
{
    static class Program
    {
        /// <summary>
        /// Main entry point
        /// </summary>
        static void Main()
        {
            System.ServiceProcess.ServiceBase.Run(new RalmeVikService());
        }      
    }
}
