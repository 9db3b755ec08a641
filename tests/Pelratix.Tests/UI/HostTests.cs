/*
 * Checks the host's registration in two ways. Rendering Routes in a bUnit context set up by
 * AddPelratixHost on an empty folder must show the welcome screen. A web host built with build and
 * scope validation must then resolve every injected property of every routed component, and of
 * Routes and Shell, from a scope. Each test instance gets its own temporary folder, which Dispose
 * deletes.
 */
using System.Reflection;
using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pelratix.App;
using Pelratix.UI;
using Pelratix.UI.Layout;

namespace Pelratix.Tests.UI;

/// <summary>The host's own service registration: the interface starts on it, and every screen finds what it injects.</summary>
public sealed class HostTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelratix-host-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task A_fresh_start_opens_the_welcome_screen_whose_terms_unlock_create()
    {
        await using var context = new BunitContext();
        // Loose mode lets the interface's script calls return defaults in the test.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddPelratixHost(_folder);

        var app = context.Render<Routes>();

        bool IsCreate(AngleSharp.Dom.IElement button) => button.TextContent.Trim() == Messages.Welcome.Create;
        app.WaitForAssertion(() => Assert.Contains(app.FindAll("button"), IsCreate));
        // Create stays disabled until the terms are accepted.
        Assert.True(app.FindAll("button").Single(IsCreate).HasAttribute("disabled"));

        // Ticking the terms checkbox in the handheld layout is what enables Create.
        app.Find(".handheld input[type=checkbox]").Change(true);
        Assert.False(app.FindAll("button").Single(IsCreate).HasAttribute("disabled"));
    }

    [Fact]
    public async Task Every_screen_finds_the_services_it_injects()
    {
        // Blazor's own services need a web host's, so the registration goes on a web host's services, as Program.cs does.
        var builder = WebApplication.CreateBuilder();
        // ValidateOnBuild makes Build fail on registrations that can't be constructed, and
        // ValidateScopes rejects scoped services taken from the root, so resolving below goes
        // through a scope.
        builder.Host.UseDefaultServiceProvider(options => options.ValidateOnBuild = options.ValidateScopes = true);
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddPelratixHost(_folder);
        await using var app = builder.Build();
        // Left undisposed: its call media would close themselves through a page that never opened.
        var scope = app.Services.CreateScope();

        // Every component with its own route in the UI assembly, plus Routes and Shell, which are
        // added by hand.
        var screens = typeof(Routes).Assembly.GetTypes().Where(type => type.IsDefined(typeof(RouteAttribute), false)).Append(typeof(Routes)).Append(typeof(Shell));
        var missing = new List<string>();
        // Walks each base type with DeclaredOnly, so injected properties declared on base classes
        // are checked too, each once.
        foreach (var screen in screens)
            for (var type = screen; type is not null; type = type.BaseType)
                foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                             .Where(property => property.IsDefined(typeof(InjectAttribute))))
                {
                    try
                    {
                        // A null result records the missing service type; a failed construction is
                        // caught below and records its message.
                        if (scope.ServiceProvider.GetService(property.PropertyType) is null) missing.Add($"{screen.Name}.{property.Name}: {property.PropertyType.Name}");
                    }
                    catch (InvalidOperationException error)
                    {
                        missing.Add($"{screen.Name}.{property.Name}: {error.Message}");
                    }
                }

        // An empty list passes; otherwise each entry names screen.property and what went wrong.
        Assert.Empty(missing);
    }
}
