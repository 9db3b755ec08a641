namespace Pelratix.Client.Relay;

/// <summary>
/// What an incoming letter or an incoming call gets shown as on the lock screen.
/// </summary>
public sealed record WakeNotice {

   /// <summary>
   /// What a letter is titled.
   /// </summary>
   public required string Title { get; init; }

   /// <summary>
   /// What a letter says; the <c>{0}</c> is where the channel goes.
   /// </summary>
   public required string Body { get; init; }

   /// <summary>
   /// What an incoming call is titled: <c>{0}</c> is the caller's name.
   /// </summary>
   public required string Call { get; init; }

   /// <summary>
   /// The names of the notification channels a letter arrives in and a call rings on.
   /// </summary>
   public required string LettersChannel { get; init; }
   public required string CallsChannel { get; init; }

   public required string OpenToTalk { get; init; }
   public required string Answer { get; init; }
   public required string Decline { get; init; }
}
