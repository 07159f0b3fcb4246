// The stand-in server. It stands in for the maker's servers behind the launcher's one API origin
// (LauncherOptions.NormalisedApiBase), none of which can be had here: the sign-in service
// (connect/*, SignIn.cs), the launcher API (launcher/v1/licenses, activations and releases,
// Licenses.cs and Releases.cs), the launcher's own update API (launcher/v1/launcher/*) and the
// object downloads (objects/*, Releases.cs). Accounts and licences come from accounts.json, releases
// from the folder given with --releases. It grants no activation and holds no signing key.
//
//   dotnet run --project stubs/Cymevo.StandInServer -- --urls http://127.0.0.1:5080 --releases <folder>
using Cymevo.StandInServer;

StandIn.Create(args).Run();

namespace Cymevo.StandInServer
{
    /// <summary>The server, built from the command line's arguments; the tests start it in-process.</summary>
    public static class StandIn
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Loopback only, on the port given with --urls.
            if (builder.Configuration["urls"] is null)
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            }

            var data = AccountData.Load(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json"));
            var releases = ReleaseFolder.Load(builder.Configuration["releases"]);
            var app = builder.Build();
            app.Logger.LogInformation("{Accounts} accounts, {Releases} releases", data.Accounts.Count, releases.Count);

            var time = TimeProvider.System;
            var signIn = new SignIn(data, time);
            signIn.Map(app);

            // Every launcher API call carries the access token the sign-in issued; the launcher's own update
            // API (mapped on app, not on this group) needs none.
            var api = app.MapGroup("launcher/v1").AddEndpointFilter(async (context, next) =>
            {
                var account = signIn.Bearer(context.HttpContext.Request);
                if (account is null)
                {
                    context.HttpContext.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
                    return Wire.Problem(401, "invalid_token");
                }

                context.HttpContext.Items[typeof(Account)] = account;
                return await next(context);
            });
            Licenses.Map(api, data, time);
            new Releases(releases, new ObjectUrls(time)).Map(app, api);

            return app;
        }
    }
}
