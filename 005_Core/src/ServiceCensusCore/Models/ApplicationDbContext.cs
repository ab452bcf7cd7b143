using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace ServiceCensusCore.Models
{
    // ApplicationDbContext is used to keep the cache instead of the database (SQL Server)
    public static class ApplicationDbContext
    {
        /// <summary>
        /// Starts out null and must be assigned before use; one list is shared by every caller in
        /// the process.
        /// </summary>
        public static List<UserTokenCache> UserTokenCacheList { get; set; }
    }
}
