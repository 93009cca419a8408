// Stand-in for the maker's dependency injection and microservice chassis: registrations go to
// Microsoft's dependency injection, and the chassis runs them in a generic host.
using System;
using System.Reflection;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.Libs.DependencyInjection
{
    public interface IDependencyResolver
    {
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    /// <summary>
    /// Holds the registrations that the derived factory makes in OnInitialize.
    /// </summary>
    public abstract class DependencyFactoryBase<T> where T : DependencyFactoryBase<T>
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() =>
        {
            var factory = (T)Activator.CreateInstance(typeof(T), true);
            factory.OnInitialize();
            return factory;
        });

        public static T Instance => instance.Value;

        public IServiceCollection Services { get; } = new ServiceCollection();

        protected abstract void OnInitialize();

        protected void RegisterType<TService, TImplementation>() where TService : class where TImplementation : class, TService
        {
            Services.AddTransient<TService, TImplementation>();
        }

        protected void RegisterTypeAsSingleton<TService, TImplementation>() where TService : class where TImplementation : class, TService
        {
            Services.AddSingleton<TService, TImplementation>();
        }

        protected void RegisterTypeAsSingleton<TService>() where TService : class
        {
            Services.AddSingleton<TService>();
        }

        protected void RegisterService<TService>() where TService : class, IHostedService
        {
            Services.AddHostedService<TService>();
        }

        /// <summary>
        /// Binds the section named by the implementation's ConfigSection attribute.
        /// </summary>
        protected void RegisterConfig<TService, TImplementation>() where TService : class where TImplementation : class, TService, new()
        {
            var section = typeof(TImplementation).GetCustomAttribute<ConfigSectionAttribute>().Name;
            Services.AddSingleton<TService>(provider => provider.GetRequiredService<IConfiguration>().GetSection(section).Get<TImplementation>() ?? new TImplementation());
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        public static Task Main<T>(DependencyFactoryBase<T> factory) where T : DependencyFactoryBase<T>
        {
            return CreateHostBuilder(factory).Build().RunAsync();
        }

        /// <summary>
        /// Configuration comes from appsettings.json in the application folder, overridden by
        /// environment variables (e.g. TaskMeasurement__Enabled=false).
        /// </summary>
        public static IHostBuilder CreateHostBuilder<T>(DependencyFactoryBase<T> factory) where T : DependencyFactoryBase<T>
        {
            return new HostBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureAppConfiguration(config => config.SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").AddEnvironmentVariables())
                .ConfigureServices(services =>
                {
                    services.AddTransient<IMessageBroker, HttpMessageBroker>();
                    services.AddSingleton<IStatusMap, AssetStatusMap>();
                    services.AddSingleton<ITimerFactory, TimerFactory>();
                    services.AddSingleton<IDependencyResolver, DependencyResolver>();
                    foreach (var registration in factory.Services)
                        services.Add(registration);
                })
                .UseConsoleLifetime();
        }

        private class DependencyResolver : IDependencyResolver
        {
        }
    }
}
