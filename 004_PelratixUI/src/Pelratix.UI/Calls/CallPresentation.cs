/*
 * Decides how each one-to-one or group call is shown (full, banner, minimised or hidden) from
 * three pieces of view state shared by both call kinds and keyed by call id. Ended calls stay full
 * until dismissed, and a one-to-one call also needs CallText.IsKept. Ringing calls show as a
 * banner until expanded. Other calls show full unless they hold the single minimised slot. Every
 * mutator raises Changed only when the state actually changes, so subscribers are not re-rendered
 * needlessly.
 */
namespace Pelratix.UI.Calls;

public sealed class CallPresentation
{
    /// <summary>
    /// Ids are added but never removed here, so a dismissal lasts for the lifetime of this
    /// instance.
    /// </summary>
    private readonly HashSet<Guid> _dismissed = [];
    private readonly HashSet<Guid> _expanded = [];
    /// <summary>
    /// Only one call can be minimised at a time. Minimising another call replaces this id, and
    /// Restore clears it.
    /// </summary>
    private Guid? _minimised;

    public event Action? Changed;

    public CallShown ViewOf(Pelratix.Core.Calls.Call call)
    {
        if (call.IsOver)
        {
            return CallText.IsKept(call) && !_dismissed.Contains(call.Id) ? CallShown.Full : CallShown.None;
        }

        if (call.State == Pelratix.Core.Calls.CallState.Ringing)
        {
            return _expanded.Contains(call.Id) ? CallShown.Full : CallShown.Banner;
        }

        return _minimised == call.Id ? CallShown.Minimised : CallShown.Full;
    }

    public CallShown ViewOf(Pelratix.Core.Telephony.GroupCall call)
    {
        if (call.IsOver)
        {
            return _dismissed.Contains(call.Id) ? CallShown.None : CallShown.Full;
        }

        if (call.State == Pelratix.Core.Telephony.GroupCallState.Ringing)
        {
            return _expanded.Contains(call.Id) ? CallShown.Full : CallShown.Banner;
        }

        // A group call shows minimised only while Joined. In any other non-ringing state it shows
        // full, even if its id is still stored.
        return _minimised == call.Id && call.State == Pelratix.Core.Telephony.GroupCallState.Joined ? CallShown.Minimised : CallShown.Full;
    }

    public void Expand(Pelratix.Core.Calls.Call call)
    {
        if (_expanded.Add(call.Id))
        {
            Changed?.Invoke();
        }
    }

    public void Expand(Pelratix.Core.Telephony.GroupCall call)
    {
        if (_expanded.Add(call.Id))
        {
            Changed?.Invoke();
        }
    }

    public void Minimise(Pelratix.Core.Calls.Call call)
    {
        // Ended or ringing one-to-one calls cannot be minimised, and the request is ignored
        // without raising Changed.
        if (call.IsOver || call.State == Pelratix.Core.Calls.CallState.Ringing)
        {
            return;
        }

        Minimise(call.Id);
    }

    public void Minimise(Pelratix.Core.Telephony.GroupCall call)
    {
        if (call.State == Pelratix.Core.Telephony.GroupCallState.Joined)
        {
            Minimise(call.Id);
        }
    }

    public void Restore()
    {
        if (_minimised is null)
        {
            return;
        }

        _minimised = null;
        Changed?.Invoke();
    }

    public void Dismiss(Guid call)
    {
        if (_dismissed.Add(call))
        {
            Changed?.Invoke();
        }
    }

    private void Minimise(Guid call)
    {
        if (_minimised == call)
        {
            return;
        }

        _minimised = call;
        Changed?.Invoke();
    }
}
