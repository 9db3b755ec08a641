using Pelratix.App;
using Pelratix.App.Components;

// The host of the interface: one person's program, as on a phone, with its data in one folder.
WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
// Run from its build, the program serves the interface's files from where they were built.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddPelratixHost(builder.Configuration["Data"] ?? "data", builder.Configuration.GetValue<bool>("Checks"));

WebApplication app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Pelratix.UI.Routes).Assembly);
app.Run();
