/*
 * Lists the browser's microphones and speakers through JavaScript interop and passes a chosen
 * device id back to it. ListAsync reads the script's reply into the private Listed record, turns
 * each Device array into AudioDevice values through Read, and keeps the two selected ids as they
 * came. An interop error, a dropped circuit or cancellation all yield CallDevices.None. The two
 * Use methods forward the id unchanged and let their errors through.
 */
using System.Linq;
using Pelratix.Client.Media;
using Microsoft.JSInterop;

namespace Pelratix.UI.Platform.Media;

/// <summary>
/// Asks the browser which microphones and speakers it can see.
/// </summary>
public sealed class BrowserCallDevices : ICallDevices
{
    private readonly IJSRuntime _script;

    public BrowserCallDevices(IJSRuntime script) => _script = script;

    public async Task<CallDevices> ListAsync(CancellationToken cancellationToken)
    {
        try
        {
            var listed = await _script.InvokeAsync<Listed>(
                "pelratix.rtc.devices", cancellationToken);

            return new CallDevices(
                Read(listed.Microphones), Read(listed.Speakers),
                listed.Microphone, listed.Speaker);
        }
        catch (Exception exception) when (
            exception is JSException ||
            exception is JSDisconnectedException ||
            exception is TaskCanceledException)
        {
            // Without the device bridge the call still takes the system default.
            return CallDevices.None;
        }
    }

    public Task UseMicrophoneAsync(string id, CancellationToken cancellationToken)
        => _script.InvokeVoidAsync(
            "pelratix.rtc.useMicrophone", cancellationToken, id).AsTask();

    public Task UseSpeakerAsync(string id, CancellationToken cancellationToken)
        => _script.InvokeVoidAsync(
            "pelratix.rtc.useSpeaker", cancellationToken, id).AsTask();

    /// <summary>
    /// A missing array in the reply becomes an empty one, so callers get an empty list rather than
    /// null.
    /// </summary>
    private static AudioDevice[] Read(Device[]? devices)
        => devices?.Select(device => new AudioDevice(device.Id, device.Label)).ToArray()
           ?? [];

    private sealed record Device(string Id, string Label);

    private sealed record Listed(
        Device[]? Microphones, Device[]? Speakers,
        string Microphone, string Speaker);
}
