using Pelratix.App;
using Pelratix.App.Components;

// The host of the interface: one person's program, as on a phone, with its data in one folder.
WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddPelratixHost(builder.Configuration["Data"] ?? "data");

WebApplication app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Pelratix.UI.Routes).Assembly);
app.Run();
