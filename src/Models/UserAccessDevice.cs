/*
 * A user's access device as returned by the device management calls. It holds client and network
 * details, state flags and audit stamps for creation and last change.
 */
using System;

namespace IdentityServer.Client.Models
{
    public class UserAccessDevice
    {
        public string UserId { get; set; }
        public string DeviceId { get; set; }
        public string UserAgent { get; set; }
        public string DevicePlatform { get; set; }

        public string DeviceCode { get; set; }

        public string DeviceName { get; set; }
        public string? OSVersion { get; set; }
        public string? ApplicationVersion { get; set; }

        public string CarrierName { get; set; }
        public string IP { get; set; }

        public bool IsActive { get; set; }

        public bool IsLogoutByAdmin { get; set; }

        /// <summary>
        /// Each audit pair records which user acted and when.
        /// </summary>
        public string CreatedByUserId { get; set; }
        public DateTime DateCreated { get; set; }

        public string ModifiedByUserId { get; set; }
        public DateTime DateModified { get; set; }
    }
}
