/*
 * Reads IdentityServerFeUrl from the Identity section of appsettings.{environment}.json in the
 * current working directory once, at construction, and exposes it read-only. The file is required,
 * so construction throws if it is absent. A missing key leaves the value null.
 */
using Microsoft.Extensions.Configuration;

namespace RennoVik.SSO.Identity.Client
{
    /// <summary>
    /// configs identity Server
    /// </summary>
    public class IdentityConfigs
    {

        private string _IdentityServerFeUrl;
        public IdentityConfigs()
        {
            var builder = new ConfigurationBuilder();
            var path = Path.Combine(Directory.GetCurrentDirectory(), $"appsettings.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")}.json");
            builder.AddJsonFile(path, optional: false);
            IConfigurationRoot root = builder.Build();
            _IdentityServerFeUrl = root.GetSection("Identity").GetSection("IdentityServerFeUrl").Value;
        }
        public string IdentityServerFeUrl => _IdentityServerFeUrl;
    }
}
