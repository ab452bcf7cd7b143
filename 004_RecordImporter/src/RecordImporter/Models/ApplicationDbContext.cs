/*
 * Holds token cache entries in a static in-memory list shared across the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RecordImporter.Models
{
    public static class ApplicationDbContext
    {
        /// <summary>
        /// Null until assigned; ADALTokenCache creates it when missing.
        /// </summary>
        public static List<UserTokenCache> UserTokenCacheList { get; set; }
    }

    // This class represent the persister for the token cache. 
    public class UserTokenCache
    {
        [Key]
        public int UserTokenCacheId { get; set; }
        public string webUserUniqueId { get; set; }
        /// <summary>
        /// Serialized token cache contents.
        /// </summary>
        public byte[] cacheBits { get; set; }
        /// <summary>
        /// Compared against the in-memory copy to detect staleness.
        /// </summary>
        public DateTime LastWrite { get; set; }
    }
}
