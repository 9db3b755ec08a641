using Pelratix.Core.Identities;

namespace Pelratix.UI.Words;

/// <summary>An address broken over lines, for where its one line is too wide.</summary>
public static class AddressLines
{
    /// <summary>The address's five groups as two lines: three groups, then two, like "#07rs-mz8k-q2ab\nx9cd-mg3t".</summary>
    public static string Of(Address address)
    {
        var groups = address.Display.Split('-');
        return string.Join('-', groups.Take(3)) + "\n" + string.Join('-', groups.Skip(3));
    }
}
