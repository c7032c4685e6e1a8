/*
 * Registers every class of the program that implements IDependency as its interfaces, one
 * instance per request, and resolves services for static code: from the current request when
 * there is one, else from the root container that the start hands in.
 */
using Autofac;
using TorveLix.Core.Utilities;

namespace TorveLix.Core.Extensions.AutofacManager
{
    public class AutofacContainerModule : Autofac.Module
    {
        private static IServiceProvider? _rootServices;

        public static void ConfigServiceProvider(IServiceProvider rootServices)
        {
            _rootServices = rootServices;
        }

        public static TService GetService<TService>() where TService : notnull
        {
            var services = HttpContext.Current?.RequestServices ?? _rootServices
                ?? throw new InvalidOperationException("容器未初始化");
            return services.GetRequiredService<TService>();
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyTypes(typeof(AutofacContainerModule).Assembly)
                .Where(type => typeof(IDependency).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();
        }
    }
}
