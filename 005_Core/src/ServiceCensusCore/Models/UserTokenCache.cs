/*
 * Stored record of one user's serialized token cache bytes, its owner's unique id and last write
 * time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace ServiceCensusCore.Models
{
    public class UserTokenCache
    {
        [Key]
        public int UserTokenCacheId { get; set; }
        public string webUserUniqueId { get; set; }
        public byte[] cacheBits { get; set; }
        public DateTime LastWrite { get; set; }
    }

}
