namespace Pelratix.Client.Media;

/// <summary>
/// Silent by default. Paired with <c>NoSystemNotices</c>, the phone never learns a call arrived:
/// the wake is transport machinery again, exactly as it was before calls.
/// </summary>
public sealed class NoSystemCalls : ISystemCalls
{
    public event Action<SystemCallChoice> Chosen
    {
        add
        {
        }

        remove
        {
        }
    }

    public void Reached()
    {
    }

    public void End()
    {
    }
}
