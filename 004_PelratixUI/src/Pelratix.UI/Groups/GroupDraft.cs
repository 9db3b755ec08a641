/*
 * Tracks which contacts are picked for adding to a new or existing group, within its remaining
 * capacity. Candidates and Room are fixed at construction; Toggle then adds or drops addresses,
 * and Matching filters candidates by typed text.
 */
using Pelratix.Core.Conversations;
using Pelratix.Core.Identities;

namespace Pelratix.UI.Groups;

/// <summary>
/// What somebody is choosing while forming (or growing) a group: whom they add on top of
/// whom already belongs, and how many more the group can still take.
/// </summary>
public sealed class GroupDraft
{
    private const int MaxGroupMembers = 32;

    private readonly List<Address> _chosen = [];

    public GroupDraft(IEnumerable<Contact> contacts, Group? group = null)
    {
        List<Contact> addable = [];

        // With a group, its current members are left out of the candidates.
        addable.AddRange(contacts.Where(contact => group?.Has(contact.Address) != true));

        Candidates = addable.AsReadOnly();
        // With no group, one slot is held back, so Room is 31; a 5-member group leaves 27.
        Room = MaxGroupMembers - (group?.Members.Count ?? 1);
    }

    public IReadOnlyList<Contact> Candidates { get; }

    /// <summary>How many more may be added.</summary>
    public int Room { get; }

    public IReadOnlyList<Address> Chosen => _chosen;

    public bool IsCrowded { get; private set; }

    public IEnumerable<Contact> ChosenContacts
    {
        get { return _chosen.Select(address => Candidates.First(contact => contact.Address == address)); }
    }

    public bool IsChosen(Address address)
    {
        return _chosen.Contains(address);
    }

    public void Toggle(Address address)
    {
        // Cleared on each call so the flag reflects only the latest toggle.
        IsCrowded = false;

        if (_chosen.Remove(address))
            return;

        // Adding stops once the chosen count reaches Room.
        if (_chosen.Count >= Room)
        {
            IsCrowded = true;
            return;
        }

        _chosen.Add(address);
    }

    public IEnumerable<Contact> Matching(string? typed)
    {
        string wanted = (typed ?? string.Empty).Trim();

        if (wanted.Length == 0)
            return Candidates;

        // A leading '#' and all hyphens are dropped for address matching, so "#12-34" searches
        // symbols for "1234".
        string symbols = wanted.TrimStart('#').Replace("-", string.Empty, StringComparison.Ordinal);

        return Candidates.Where(contact =>
            contact.Title.Contains(wanted, StringComparison.CurrentCultureIgnoreCase) ||
            symbols.Length > 0 && contact.Address.Symbols.Contains(symbols, StringComparison.OrdinalIgnoreCase));
    }
}
