namespace Pelratix.Core.Conversations;

/// <summary>
/// Tells a conversation that the sender's set of devices has changed, carried on a wire message
/// like any other letter.
/// </summary>
public sealed record DeviceNotice : Letter
{
	/// <summary>
	/// Parameter names match the properties, so named arguments and deconstruction use the same
	/// names; Deconstruct returns them in constructor order.
	/// </summary>
	public DeviceNotice(DeviceChange Change, string Name)
	{
		this.Change = Change;
		this.Name = Name;
	}

	/// <summary>
	/// One device's change in standing.
	/// </summary>
	public DeviceChange Change { init; get; }

	/// <summary>What the device is called.</summary>
	public string Name { init; get; }

	public void Deconstruct(out DeviceChange Change, out string Name)
	{
		Change = this.Change;
		Name = this.Name;
	}
}
