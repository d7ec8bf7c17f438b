/*
 * Registers the identity server client library in dependency injection, taking settings either as
 * explicit arguments or from the IdentityServerClient configuration section. Both overloads make
 * the same registrations: the config options, the default HTTP client factory, a singleton token
 * provider, the IS4Admin named client and a scoped IIdentityServerClient. Requests on the IS4Admin
 * client pass the delegating handler before the custom primary handler. Each overload ends by
 * calling InitServices, which must come after AddHttpClient because it resolves IHttpClientFactory
 * at that point.
 */
using IdentityServer.Client;
using IdentityServer.Client.Configs;
using IdentityServer.Client.Infrastructures;
using IdentityServer.Client.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace IdentityServer.Client
{
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddIdentityServerClient(this IServiceCollection services, string authority, string clientId, string clientSecret, string apiEndpoint)
        {
            services.AddOptions();
            services.Configure<IdentityServerClientConfig>(opt =>
            {
                opt.ApiEndpoint = apiEndpoint;
                opt.Authority = authority;
                opt.ClientId = clientId;
                opt.ClientSecret = clientSecret;
            });

            // Add the required dependency injection services
            services.AddHttpClient();
            // TryAdd keeps any registration the application already made for these services.
            services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            services.TryAddSingleton<IAccessTokenProvider, AccessTokenProvider>();

            // Handlers are registered as transient because the HTTP client factory creates fresh
            // instances whenever it builds a handler chain.
            services.TryAddTransient<IS4AdminHttpClientDelegatingHandler>();
            services.TryAddTransient<IS4AdminHttpClientHandler>();
            services.AddHttpClient("IS4Admin")
                .AddHttpMessageHandler<IS4AdminHttpClientDelegatingHandler>()
                .ConfigurePrimaryHttpMessageHandler<IS4AdminHttpClientHandler>();

            // This is a plain AddScoped, so calling the extension twice adds a second
            // registration, and the last one is what gets resolved.
            services.AddScoped<IIdentityServerClient, IdentityServerClient>();
            InitServices(services);
            return services;
        }

        public static IServiceCollection AddIdentityServerClient(this IServiceCollection services, IConfiguration configuration)
        {
            // Keys missing from the section yield null settings rather than an error.
            var config = configuration.GetSection("IdentityServerClient");
            services.AddOptions();
            services.Configure<IdentityServerClientConfig>(opt =>
            {
                opt.Authority = config["Authority"];
                opt.ClientId = config["ClientId"];
                opt.ClientSecret = config["ClientSecret"];
                opt.ApiEndpoint = config["ApiEndpoint"];
            });


            // Add the required dependency injection services
            services.AddHttpClient();
            services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            services.TryAddSingleton<IAccessTokenProvider, AccessTokenProvider>();

            services.TryAddTransient<IS4AdminHttpClientDelegatingHandler>();
            services.TryAddTransient<IS4AdminHttpClientHandler>();
            services.AddHttpClient("IS4Admin")
                .AddHttpMessageHandler<IS4AdminHttpClientDelegatingHandler>()
                .ConfigurePrimaryHttpMessageHandler<IS4AdminHttpClientHandler>();

            services.AddScoped<IIdentityServerClient, IdentityServerClient>();
            InitServices(services);
            return services;
        }

        /// <summary>
        /// Hands the HTTP client factory to the static Account, Identity, Role and User calls.
        /// </summary>
        private static void InitServices(IServiceCollection services)
        {
            // Builds a separate provider at registration time, so services registered after this
            // call are not visible to it.
            var clientFactory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
            Account.InitServiceProvider(clientFactory);
            Identity.InitServiceProvider(clientFactory);
            Role.InitServiceProvider(clientFactory);
            User.InitServiceProvider(clientFactory);
        }
    }
}
