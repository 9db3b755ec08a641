/*
 * Every notice call is accepted and ignored, so nothing is announced.
 */
using Pelratix.Client.Relay;

namespace Pelratix.Client.Media;

public sealed class NoSystemNotices : ISystemNotices
{
	public void Letter(WakeNotice words)
	{
	}

	public void Ring(WakeNotice words)
	{
	}

	public void Hush()
	{
	}
}
