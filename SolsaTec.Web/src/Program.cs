using SolsaTec.Infrastructure;
using SolsaTec.Infrastructure.Services;
using SolsaTec.Web.Auth;
using MudBlazor.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Serilog;
using SolsaTec.Web.Components;
using SolsaTec.Web.Licensing;
using SolsaTec.Web.Services;

public class Program
{
    static async Task<int> Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Falls back to "SolsaTecDev" when App:Database is unset; the same name is passed to
        // ControlRuleService, UpgradeService and TriggerChecker, so all three always target one
        // database.
        var appDatabase = builder.Configuration["App:Database"] ?? "SolsaTecDev";

        builder.Host.UseWindowsService(o => o.ServiceName = "SolsaTec");
        // Serves the framework's and MudBlazor's files when run from the build output; published output has them in wwwroot.
        builder.WebHost.UseStaticWebAssets();

        builder.Host.UseSerilog((context, config) => config
            .ReadFrom.Configuration(context.Configuration)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File("logs/solsatec-.log",
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1_073_741_824L,
                retainedFileCountLimit: 30));

        builder.Services.AddRazorComponents()
            .AddInteractiveServerComponents();

        builder.Services.AddMudServices(opt =>
        {
            opt.SnackbarConfiguration.VisibleStateDuration = 1000;
            opt.SnackbarConfiguration.ShowTransitionDuration = 120;
            opt.SnackbarConfiguration.HideTransitionDuration = 200;
            opt.SnackbarConfiguration.PreventDuplicates = true;
            opt.SnackbarConfiguration.NewestOnTop = true;
            opt.SnackbarConfiguration.MaxDisplayedSnackbars = 3;
        });

        builder.Services.AddDbContextFactory<AppDbContext>(o =>
            o.UseSqlServer(builder.Configuration.GetConnectionString("DefaultConnection")));
        builder.Services.Configure<MikroOptions>(builder.Configuration.GetSection(MikroOptions.SectionName));
        builder.Services.Configure<LdapOptions>(builder.Configuration.GetSection(LdapOptions.SectionName));
        builder.Services.AddSingleton<MikroConnectionProvider>();
        builder.Services.AddSingleton<IMikroConnectionProvider>(sp => sp.GetRequiredService<MikroConnectionProvider>());
        builder.Services.AddScoped<MikroCompanyService>();
        builder.Services.AddScoped<MikroUserService>();
        builder.Services.AddSingleton<TablePauseService>();
        builder.Services.AddSingleton<ViolationService>();
        builder.Services.AddSingleton<DashboardService>();
        // Built by hand because it takes the database name and the RequireMikroSession flag as
        // plain values; the flag is read once here, so later option changes are not seen by this
        // singleton.
        builder.Services.AddSingleton<ControlRuleService>(sp => new ControlRuleService(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>(),
            sp.GetRequiredService<IMikroConnectionProvider>(),
            appDatabase,
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<MikroOptions>>().Value.RequireMikroSession));
        builder.Services.AddScoped<UserAdminService>();
        // Resolves the time zone once at first use; an unknown or blank App:TimeZone silently
        // keeps the machine's local zone instead of failing startup.
        builder.Services.AddSingleton<ClientClock>(sp =>
        {
            // İsteğe bağlı: bilgisayarın kendi saatine güvenilmiyorsa yapılandırmada "App:TimeZone": "Turkey Standard Time"
            // ile sabit zaman dilimi verilebilir (IANA tz'i, ör. Europe/Istanbul). Boş/tanınmazsa sistemin kendi saat
            // dilimi kullanılır — çalıştırıldığı bilgisayarın yerel saatini gösterir.
            var tzId = builder.Configuration["App:TimeZone"];
            var tz = TimeZoneInfo.Local;
            if (!string.IsNullOrWhiteSpace(tzId) && TimeZoneInfo.TryFindSystemTimeZoneById(tzId, out var found))
                tz = found;
            return new ClientClock(tz, !ReferenceEquals(tz, TimeZoneInfo.Local));
        });

        builder.Services.AddIdentityCore<AppUser>(o =>
        {
            // Password rules come from the Identity:Password section; keys missing there keep the
            // Identity defaults.
            builder.Configuration.GetSection("Identity:Password").Bind(o.Password);
            // Emails may repeat across users, so sign-in must go by user name.
            o.User.RequireUniqueEmail = false;
            o.Lockout.MaxFailedAccessAttempts = 5;
        })
        .AddRoles<AppRole>()
        .AddEntityFrameworkStores<AppDbContext>()
        .AddSignInManager()
        .AddDefaultTokenProviders();

        builder.Services.AddAuthentication(IdentityConstants.ApplicationScheme)
            .AddIdentityCookies();
        builder.Services.ConfigureApplicationCookie(opts =>
        {
            opts.LoginPath = "/login";
            opts.LogoutPath = "/logout";
            // Denied requests go back to the login page rather than a separate access-denied page.
            opts.AccessDeniedPath = "/login";
            opts.ReturnUrlParameter = "returnUrl";
        });

        builder.Services.AddAuthenticationCore();
        builder.Services.AddControllersWithViews();
        builder.Services.AddAuthorization();
        builder.Services.AddCascadingAuthenticationState();

        // The User-Agent carries the app version, e.g. "SolsaTec/" followed by
        // UpgradeService.AppVersion, on every call made through the "quanolor-auth" client.
        builder.Services.AddHttpClient("quanolor-auth", c => c.DefaultRequestHeaders.UserAgent.ParseAdd("SolsaTec/" + UpgradeService.AppVersion));
        builder.Services.Configure<LicenseOptions>(builder.Configuration.GetSection(LicenseOptions.SectionName));
        builder.Services.AddSingleton<LicenseClient>();
        builder.Services.AddSingleton<InstallationIdentity>();
        builder.Services.AddSingleton<LicenseManager>();
        // Migrations and seed before serving, then the licence check and expiry on a timer.
        builder.Services.AddHostedService<AppStartup>();
        builder.Services.AddSingleton<LocalAuthenticator>();
        builder.Services.AddSingleton<LdapAuthenticator>();
        // Registered through the concrete singletons so IAuthenticator and the one that Auth:Mode
        // names resolve to the same instance.
        builder.Services.AddSingleton<IAuthenticator>(sp =>
            sp.GetRequiredService<IConfiguration>().GetValue("Auth:Mode", AuthMode.Local) == AuthMode.Ldap
                ? sp.GetRequiredService<LdapAuthenticator>()
                : sp.GetRequiredService<LocalAuthenticator>());
        // UpgradeService is a singleton, so it gets its own MikroCompanyService over the singleton
        // connection provider instead of the scoped one, which the root provider must not hand out.
        builder.Services.AddSingleton<UpgradeService>(sp => new UpgradeService(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>(),
            sp.GetRequiredService<MikroConnectionProvider>(),
            new MikroCompanyService(sp.GetRequiredService<MikroConnectionProvider>()),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<MikroOptions>>(),
            appDatabase,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UpgradeService>>()));
        // Like the services above, it gets the same database name as every other consumer.
        builder.Services.AddSingleton<TriggerChecker>(sp => new TriggerChecker(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>(),
            sp.GetRequiredService<MikroConnectionProvider>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<MikroOptions>>(),
            appDatabase,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TriggerChecker>>()));

        var host = builder.Build();

        // Registered first so request logging sees every request that follows.
        host.UseSerilogRequestLogging();
        host.MapControllers();

        host.UseAuthentication();
        host.UseAuthorization();
        host.UseAntiforgery();
        host.MapLoginEndpoints();
        host.MapStaticAssets();
        host.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode();

        // Start and wait are split so Main can return an exit code once the host, or the Windows
        // service, shuts down.
        await host.StartAsync();
        await host.WaitForShutdownAsync();
        return 0;
    }
}
