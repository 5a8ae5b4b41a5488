// Stand-in for the Ocelot package (not served by the registry here): the types of Ocelot's JSON
// configuration (Ocelot.Configuration.File) that the back end builds, with Ocelot's property names.
using System.Collections.Generic;

namespace Ocelot.Configuration.File
{
    public class FileConfiguration
    {
        public List<FileRoute> Routes { get; set; } = new List<FileRoute>();
        public List<FileAggregateRoute> Aggregates { get; set; } = new List<FileAggregateRoute>();
        public FileGlobalConfiguration GlobalConfiguration { get; set; } = new FileGlobalConfiguration();
    }

    /// <summary>
    /// Properties left unset stay null in this stub, while Ocelot's FileRoute constructor fills its
    /// lists, dictionaries and option objects with empty instances.
    /// </summary>
    public class FileRoute
    {
        public string Key { get; set; }
        public string UpstreamPathTemplate { get; set; }
        public List<string> UpstreamHttpMethod { get; set; }
        public string DownstreamPathTemplate { get; set; }
        public string DownstreamHttpMethod { get; set; }
        public string DownstreamScheme { get; set; }
        public List<FileHostAndPort> DownstreamHostAndPorts { get; set; }
        public int Priority { get; set; }
        public FileAuthenticationOptions AuthenticationOptions { get; set; }
        public Dictionary<string, string> RouteClaimsRequirement { get; set; }
        public FileRateLimitRule RateLimitOptions { get; set; }
        public FileQoSOptions QoSOptions { get; set; }
        public FileSecurityOptions SecurityOptions { get; set; }
        public FileCacheOptions FileCacheOptions { get; set; }
        public Dictionary<string, string> UpstreamHeaderTransform { get; set; }
        public Dictionary<string, string> DownstreamHeaderTransform { get; set; }
    }

    public class FileAggregateRoute
    {
        public List<string> RouteKeys { get; set; }
        public string UpstreamPathTemplate { get; set; }
        public string Aggregator { get; set; }
    }

    public class FileHostAndPort
    {
        public string Host { get; set; }
        public int Port { get; set; }
    }

    public class FileAuthenticationOptions
    {
        public string AuthenticationProviderKey { get; set; }
        public List<string> AllowedScopes { get; set; }
    }

    public class FileRateLimitRule
    {
        public List<string> ClientWhitelist { get; set; }
        public bool EnableRateLimiting { get; set; }
        public string Period { get; set; }
        public double PeriodTimespan { get; set; }
        public long Limit { get; set; }
    }

    public class FileQoSOptions
    {
        public int ExceptionsAllowedBeforeBreaking { get; set; }
        public int DurationOfBreak { get; set; }
        public int TimeoutValue { get; set; }
    }

    public class FileSecurityOptions
    {
        public List<string> IPAllowedList { get; set; }
        public List<string> IPBlockedList { get; set; }
    }

    public class FileCacheOptions
    {
        public int TtlSeconds { get; set; }
        public string Region { get; set; }
    }

    public class FileGlobalConfiguration
    {
        public string BaseUrl { get; set; }
        public string RequestIdKey { get; set; }
    }
}
