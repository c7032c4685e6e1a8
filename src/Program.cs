/*
 * The web host: Autofac with every IDependency class, the HTTP context accessor, SysDbContext on
 * the engine that the setting SysDbContext:DbType names (MySql, PgSql or MsSql) with that engine's
 * connection string SysDbContext:<engine>, and the controllers.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using TorveLix.Core.EFDbContext;
using TorveLix.Core.Extensions.AutofacManager;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container => container.RegisterModule<AutofacContainerModule>());
builder.Services.AddHttpContextAccessor();
builder.Services.AddControllers();
builder.Services.AddDbContext<SysDbContext>((services, options) =>
{
    var settings = services.GetRequiredService<IConfiguration>().GetSection(nameof(SysDbContext));
    var dbType = settings["DbType"] ?? string.Empty;
    var connectionString = settings[dbType];
    _ = dbType switch
    {
        "MySql" => options.UseMySql(connectionString, ServerVersion.AutoDetect(connectionString)),
        "PgSql" => options.UseNpgsql(connectionString),
        "MsSql" => options.UseSqlServer(connectionString),
        _ => throw new Exception("数据库未支持")
    };
}, ServiceLifetime.Scoped, ServiceLifetime.Singleton);

var app = builder.Build();
AutofacContainerModule.ConfigServiceProvider(app.Services);
TorveLix.Core.Utilities.HttpContext.Configure(app.Services.GetRequiredService<IHttpContextAccessor>());
app.MapControllers();
app.Run();
