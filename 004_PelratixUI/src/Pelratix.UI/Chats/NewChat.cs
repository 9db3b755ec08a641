using Pelratix.Client.Sessions;
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;
using Pelratix.Core.Messaging;
using Pelratix.UI.Glass;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Pelratix.UI.Chats;

/// <summary>
/// Creates a one-to-one chat from an address: the contact's address is typed
/// in, or scanned, then the chat is started.
/// </summary>
[Route("/new")]
public partial class NewChat : ComponentBase, IDisposable
{
    const string ErrorId = "new-chat-error";

    [Inject] Session Session { get; set; } = default!;
    [Inject] PeerSearch Search { get; set; } = default!;
    [Inject] NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// The address a scan brought this way: the field starts with it filled
    /// and it is looked up at once.
    /// </summary>
    [SupplyParameterFromQuery(Name = "address")]
    public string? Scanned { get; set; }

    string _typed = "";
    string? _error;
    bool _isSearching, _isSharing;
    int _asked;

    /// <summary>
    /// The contact the address resolves to, or <see langword="null"/> when it
    /// is not one this app reaches.
    /// </summary>
    Contact? _found;

    public void Dispose() => Search.Cancel();

    protected override async Task OnParametersSetAsync()
    {
        if (Session.Stage is not Stage.Open)
        {
            Navigation.NavigateTo("/", replace: true);
            return;
        }

        if (string.IsNullOrWhiteSpace(Scanned)) return;
        if (!Address.TryParse(Scanned, out var address)) return;

        await TypeAsync(address.Display);
    }

    async Task TypeAsync(string typed)
    {
        _typed = typed;
        _found = null;
        _error = null;
        _isSearching = false;
        Search.Cancel();

        // Each edit takes a new number, and a result that returns after a later edit is dropped at
        // the check below. This keeps a slow lookup from overwriting a newer one.
        var asked = ++_asked;
        // An unreadable address, or the user's own, leaves the page idle: nothing is searching,
        // nothing is found and there is no error.
        if (!Address.TryParse(typed, out var address) || address == Session.Address) return;

        _isSearching = true;
        StateHasChanged();

        ContactSearch result;
        try { result = await Search.FindAsync(address, CancellationToken.None); }
        catch (Exception e) when (e is not OperationCanceledException) { result = new(ContactSearchOutcome.Unreachable, null); }
        if (asked != _asked) return;

        _isSearching = false;
        if (result is null) return;

        _found = result.Contact;
        _error = result.Outcome switch
        {
            ContactSearchOutcome.Unknown => Messages.Chats.Unknown,
            ContactSearchOutcome.Counterfeit => Messages.Chats.Counterfeit,
            ContactSearchOutcome.Unreachable => Messages.Chats.Unreachable,
            _ => null
        };
    }

    // The session's default lifetime is applied in the background while the
    // conversation opens at once.
    async Task StartAsync()
    {
        if (_found is not { } found) return;

        // The apply starts before navigating, so the conversation opens without waiting for it. It
        // is awaited afterwards so its failure still surfaces.
        var apply = Session.ApplyDefaultLifetimeAsync(found.Address, CancellationToken.None);
        Navigation.NavigateTo("/chat/" + found.Address.Symbols);
        await apply;
    }

    void Scan() => Navigation.NavigateTo("/scan");

    void Close() => Navigation.NavigateTo("/chats");

    void NewGroup() => Navigation.NavigateTo("/new-group");

}
