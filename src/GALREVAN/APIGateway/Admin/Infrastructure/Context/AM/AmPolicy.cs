/*
 * Policy row in auth, rate-limit, QoS, IP-security and cache groups, each with its own Enabled
 * flag. Without their prefix, the rate-limit, QoS and cache fields match FileRateLimitRule,
 * FileQoSOptions and FileCacheOptions in name and type; the scopes, claims, whitelist and IP lists
 * are single strings here, where those types hold lists or a dictionary.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.APIGateway.Admin.Infrastructure.Context.AM
{
    public class AmPolicy : BaseEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool AuthEnabled { get; set; }
        public string AuthScheme { get; set; }
        public string AuthAllowedScopes { get; set; }
        public string AuthClaimsRequirement { get; set; }
        public bool RatelimitEnabled { get; set; }
        public string RatelimitClientWhitelist { get; set; }
        public string RatelimitPeriod { get; set; }
        public double RatelimitPeriodTimespan { get; set; }
        public long RatelimitLimit { get; set; }
        public bool QOSEnabled { get; set; }
        public int QOSExceptionsAllowedBeforeBreaking { get; set; }
        public int QOSDurationOfBreak { get; set; }
        public int QOSTimeoutValue { get; set; }
        public bool SecurityEnabled { get; set; }
        public string SecurityIPAllowedList { get; set; }
        public string SecurityIPBlockedList { get; set; }
        public bool CacheEnabled { get; set; }
        public int CacheTtlSeconds { get; set; }
        public string CacheRegion { get; set; }
    }
}
