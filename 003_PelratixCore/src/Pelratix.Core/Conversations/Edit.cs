using System.Text;
using System.Text.Json.Serialization;

namespace Pelratix.Core.Conversations;

/// <summary>
/// Replaces the content of a message its sender already sent.
/// </summary>
public sealed record Edit : Letter
{
	/// <summary>
	/// How long after it was written an edit may still be applied; see <see cref="IsOpen"/>.
	/// </summary>
	public static readonly TimeSpan Window = TimeSpan.FromHours(24);

	/// <summary>
	/// How far in the future an edit may be dated, covering two device clocks that disagree.
	/// </summary>
	internal static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(5);

	public Edit(Guid Message, string Body)
	{
		this.Message = Message;
		this.Body = Body;
	}

	/// <inheritdoc/>
	/// <remarks>
	/// An edit with a blank body is not sound.
	/// </remarks>
	internal override bool IsSound => !string.IsNullOrWhiteSpace(Body);

	/// <summary>
	/// The message being edited.
	/// </summary>
	public Guid Message { init; get; }

	/// <summary>
	/// The replacement text, in place of the one sent.
	/// </summary>
	public string Body { init; get; }

	/// <inheritdoc/>
	[JsonIgnore] public override bool IsQuiet => true;

	/// <inheritdoc/>
	public override bool IsKept => false;

	/// <summary>
	/// Whether an edit written at <paramref name="written"/> is still open at
	/// <paramref name="now"/>.
	/// </summary>
	/// <remarks>
	/// Open when written no more than <see cref="Window"/> ago.
	/// </remarks>
	public static bool IsOpen(DateTimeOffset written, DateTimeOffset now) =>
		now - written <= Window;

	/// <inheritdoc/>
	public override string ToString()
	{
		// With no base members this gives "Edit { Message = <guid>, Body = text }"; Body appears
		// unquoted.
		StringBuilder builder = new();
		builder.Append(nameof(Edit));
		builder.Append(" { ");
		if (PrintMembers(builder))
		{
			builder.Append(' ');
		}

		builder.Append('}');
		return builder.ToString();
	}

	/// <inheritdoc/>
	protected override bool PrintMembers(StringBuilder builder)
	{
		// Base members come first, and the comma is added only when the base wrote something, so
		// no leading separator appears.
		if (base.PrintMembers(builder))
		{
			builder.Append(", ");
		}

		builder.Append("Message = ");
		builder.Append(Message.ToString());
		builder.Append(", Body = ");
		builder.Append(Body);
		// Always true because Message and Body are always written, so ToString always adds the
		// space before the closing brace.
		return true;
	}

	public void Deconstruct(out Guid Message, out string Body)
	{
		Message = this.Message;
		Body = this.Body;
	}
}
