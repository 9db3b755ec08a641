/*
 * Supplies the app's user-visible strings from one embedded resource table, grouped into nested
 * static classes by screen or feature. Each property getter calls Text with a fixed key made of
 * its class name, a dot and its own name. Text asks the shared ResourceManager for that key in the
 * current UI culture and returns the key itself when no translation is found. Nothing is cached
 * here, so every read does a fresh lookup and a change of CurrentUICulture shows up on the next
 * read. Format is the only helper that fills placeholders, and it uses the formatting culture
 * rather than the UI culture.
 */
namespace Pelratix.UI;

/// <summary>
/// Static and internal, so it is never instantiated and only code in this assembly reaches the
/// strings. The runtime runs static field initialisers before the first access to that field, so
/// Texts is always ready when Text reads it. Its position below Text therefore does not matter.
/// </summary>
internal static class Messages {
    /// <summary>
    /// Thin wrapper over string.Format that fixes the formatting culture to CurrentCulture, while
    /// the pattern itself usually comes from Text under CurrentUICulture. The two cultures can
    /// differ: with an English UI and German regional settings, the number 1234.5 in "{0}" renders
    /// as "1234,5". A pattern "{0} of {1}" with values 3 and 10 gives "3 of 10". A pattern naming
    /// {2} when only two values are passed throws FormatException, and so does a lone brace in a
    /// translation unless it is doubled as {{ or }}. A null value prints as an empty string.
    /// </summary>
    internal static string Format(string pattern, params object?[] values) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, pattern, values);

    /// <summary>
    /// Central lookup behind every getter in the nested classes; nested types may call this private
    /// method of their containing class. Because Text is private, code outside Messages cannot ask
    /// for an arbitrary key, so each new string needs a getter here. A misspelled key in a getter
    /// raises no exception; it only shows on screen as raw key text.
    /// </summary>
    private static string Text(string key) {
        // ResourceManager.GetString walks the culture fallback chain, for example from de-AT to de
        // to the neutral resources, and returns null only when none of them holds the key. If no
        // usable resource set can be found at all, it throws MissingManifestResourceException
        // instead of returning null. That exception passes straight out of whichever getter was
        // read.
        string? value = Texts.GetString(key, System.Globalization.CultureInfo.CurrentUICulture);
        // Returning the key keeps callers free of null checks and means Format never receives a
        // null pattern from here. For example, if "Tray.Quit" exists in no resource set,
        // Messages.Tray.Quit returns "Tray.Quit". A fallback key contains no braces, so passing it
        // to Format returns it unchanged and ignores any values.
        return value is null ? key : value;
    }

    /// <summary>
    /// One ResourceManager shared by all lookups for the life of the process. Its base name must
    /// match the manifest name of the embedded resources in the assembly that holds Messages. In
    /// SDK-style projects that name is derived from the root namespace plus the folder path of the
    /// .resx file, so moving or renaming either one makes lookups throw. ResourceManager keeps each
    /// culture's resource set after first loading it, so repeated getter calls do not reread the
    /// assembly or its satellite assemblies.
    /// </summary>
    private static readonly System.Resources.ResourceManager Texts = new("Pelratix.UI.Resources.Messages", typeof(Messages).Assembly);

    /// <summary>
    /// Strings shared across screens. Several names here recur in other groups, such as Retry in
    /// Server, Delete in Groups and Contact, and TurnOff in Protection. Each uses its own key, so
    /// the translations are independent and editing one never changes another. Inside this class
    /// the names Search and Share mean these properties, so code here that needs the nested classes
    /// must write Messages.Search or Messages.Share.
    /// </summary>
    internal static class Common {
        /// <summary>
        /// Each getter is an expression-bodied property that performs a new lookup on every read. A
        /// caller that stores the result in a field keeps the text of the culture active at that
        /// moment and will not see a later language switch.
        /// </summary>
        public static string Continue => Text("Common.Continue");
        public static string Cancel => Text("Common.Cancel");
        public static string Copy => Text("Common.Copy");
        public static string Copied => Text("Common.Copied");
        public static string Share => Text("Common.Share");
        public static string QrCode => Text("Common.QrCode");
        public static string You => Text("Common.You");
        public static string Loading => Text("Common.Loading");
        public static string Failed => Text("Common.Failed");
        public static string TryAgain => Text("Common.TryAgain");
        public static string Today => Text("Common.Today");
        public static string Yesterday => Text("Common.Yesterday");
        public static string Verified => Text("Common.Verified");
        public static string Unverified => Text("Common.Unverified");
        public static string Understood => Text("Common.Understood");
        public static string Ok => Text("Common.Ok");
        public static string Details => Text("Common.Details");
        public static string Back => Text("Common.Back");
        public static string Save => Text("Common.Save");
        public static string Delete => Text("Common.Delete");
        /// <summary>
        /// YesterdayCapital has its own key, distinct from Common.Yesterday. The two texts are
        /// translated separately and no code here derives one from the other by changing letter
        /// case.
        /// </summary>
        public static string YesterdayCapital => Text("Common.YesterdayCapital");
        public static string BurnerYou => Text("Common.BurnerYou");
        public static string AddressRevealsNothing => Text("Common.AddressRevealsNothing");
        public static string Clear => Text("Common.Clear");
        public static string Close => Text("Common.Close");
        public static string Search => Text("Common.Search");
        public static string OpenSettings => Text("Common.OpenSettings");
        public static string Undo => Text("Common.Undo");
        public static string NotNow => Text("Common.NotNow");
        public static string TurnOff => Text("Common.TurnOff");
        public static string Done => Text("Common.Done");
        public static string Change => Text("Common.Change");
        public static string Retry => Text("Common.Retry");
    }

    /// <summary>
    /// Welcome screen texts. FactKey, FactSealed and FactNothingKept each have a matching Title
    /// entry (FactKeyTitle and so on) declared further down. Declaration order has no effect on
    /// lookup, since each getter names its key directly. Welcome.Burner, BurnerCreate and
    /// BurnerNote are keys under this prefix and are unrelated to the Burner class.
    /// </summary>
    internal static class Welcome {
        public static string Tagline => Text("Welcome.Tagline");
        public static string FactKey => Text("Welcome.FactKey");
        public static string FactSealed => Text("Welcome.FactSealed");
        public static string FactNothingKept => Text("Welcome.FactNothingKept");
        public static string Create => Text("Welcome.Create");
        public static string Burner => Text("Welcome.Burner");
        public static string LinkToPhone => Text("Welcome.LinkToPhone");
        public static string ComputerTitle => Text("Welcome.ComputerTitle");
        public static string ComputerLead => Text("Welcome.ComputerLead");
        public static string CreateSeparate => Text("Welcome.CreateSeparate");
        public static string ComputerNote => Text("Welcome.ComputerNote");
        public static string WebTitle => Text("Welcome.WebTitle");
        public static string WebLead => Text("Welcome.WebLead");
        public static string WebNote => Text("Welcome.WebNote");
        /// <summary>
        /// TermsAccept, TermsLink and TermsNote are three separate entries. Any joining of accept
        /// text and link text into one sentence happens in the caller, so translators work on them
        /// apart.
        /// </summary>
        public static string TermsAccept => Text("Welcome.TermsAccept");
        public static string TermsLink => Text("Welcome.TermsLink");
        public static string TermsNote => Text("Welcome.TermsNote");
        public static string FactKeyTitle => Text("Welcome.FactKeyTitle");
        public static string FactSealedTitle => Text("Welcome.FactSealedTitle");
        public static string FactNothingKeptTitle => Text("Welcome.FactNothingKeptTitle");
        public static string BurnerCreate => Text("Welcome.BurnerCreate");
        public static string BurnerNote => Text("Welcome.BurnerNote");
    }

    /// <summary>
    /// Texts for linking and unlinking devices. Pairs such as UnlinkedTitle and
    /// UnlinkedTitleBrowser, or ThisComputerSuffix and ThisBrowserSuffix, are independent keys.
    /// Nothing here chooses between them, so the caller decides which variant a platform shows.
    /// Row, RowAlone and RowWithLinked are likewise three whole entries rather than one text with
    /// optional parts.
    /// </summary>
    internal static class Devices {
        public static string Title => Text("Devices.Title");
        public static string Section => Text("Devices.Section");
        public static string ThisPhone => Text("Devices.ThisPhone");
        public static string ThisPhoneNote => Text("Devices.ThisPhoneNote");
        public static string Phone => Text("Devices.Phone");
        public static string PhoneNote => Text("Devices.PhoneNote");
        /// <summary>
        /// If a translation of LinkedOn, ActiveOn or a similar entry carries a placeholder, it has
        /// to be filled through Format so dates and numbers follow CurrentCulture. Read directly,
        /// the braces appear verbatim on screen.
        /// </summary>
        public static string LinkedOn => Text("Devices.LinkedOn");
        /// <summary>
        /// None and One are distinct keys. Choosing between them by count is left to the caller, as
        /// this class holds no counting logic.
        /// </summary>
        public static string None => Text("Devices.None");
        public static string One => Text("Devices.One");
        public static string OnComputer => Text("Devices.OnComputer");
        public static string Link => Text("Devices.Link");
        public static string ScanLead => Text("Devices.ScanLead");
        public static string NotAnInvitation => Text("Devices.NotAnInvitation");
        public static string ConfirmTitle => Text("Devices.ConfirmTitle");
        public static string ConfirmLead => Text("Devices.ConfirmLead");
        public static string CompareCode => Text("Devices.CompareCode");
        public static string Confirm => Text("Devices.Confirm");
        public static string Failed => Text("Devices.Failed");
        public static string UnlinkQuestion => Text("Devices.UnlinkQuestion");
        public static string UnlinkLead => Text("Devices.UnlinkLead");
        public static string UnlinkConfirm => Text("Devices.UnlinkConfirm");
        public static string LinkTitle => Text("Devices.LinkTitle");
        /// <summary>
        /// Step1 to Step3, and InviteStep1 to InviteStep3 further down, are numbered only by key
        /// name, so reordering the properties renumbers nothing. A fourth step needs a new getter
        /// and at least a neutral-culture entry; without the entry it displays as "Devices.Step4".
        /// </summary>
        public static string Step1 => Text("Devices.Step1");
        public static string Step2 => Text("Devices.Step2");
        public static string Step3 => Text("Devices.Step3");
        public static string CodeLabel => Text("Devices.CodeLabel");
        public static string CodeNote => Text("Devices.CodeNote");
        public static string Waiting => Text("Devices.Waiting");
        public static string CodePending => Text("Devices.CodePending");
        public static string Exchanging => Text("Devices.Exchanging");
        public static string CodeFailed => Text("Devices.CodeFailed");
        public static string Expired => Text("Devices.Expired");
        public static string Renew => Text("Devices.Renew");
        public static string LinkedBanner => Text("Devices.LinkedBanner");
        public static string UnlinkedTitle => Text("Devices.UnlinkedTitle");
        public static string UnlinkedLead => Text("Devices.UnlinkedLead");
        public static string UnlinkedTitleBrowser => Text("Devices.UnlinkedTitleBrowser");
        public static string UnlinkedLeadBrowser => Text("Devices.UnlinkedLeadBrowser");
        public static string LinkAgain => Text("Devices.LinkAgain");
        public static string NoticeLinked => Text("Devices.NoticeLinked");
        public static string NoticeUnlinked => Text("Devices.NoticeUnlinked");
        public static string Row => Text("Devices.Row");
        public static string RowAlone => Text("Devices.RowAlone");
        public static string RowWithLinked => Text("Devices.RowWithLinked");
        public static string LinkedNote => Text("Devices.LinkedNote");
        public static string OneComputer => Text("Devices.OneComputer");
        public static string Limit => Text("Devices.Limit");
        public static string UnlinkFailed => Text("Devices.UnlinkFailed");
        public static string CodeDiffers => Text("Devices.CodeDiffers");
        public static string ConfirmWith => Text("Devices.ConfirmWith");
        public static string ConfirmWithBiometrics => Text("Devices.ConfirmWithBiometrics");
        public static string PrimarySuffix => Text("Devices.PrimarySuffix");
        public static string ThisComputerSuffix => Text("Devices.ThisComputerSuffix");
        public static string ThisBrowserSuffix => Text("Devices.ThisBrowserSuffix");
        public static string ActiveToday => Text("Devices.ActiveToday");
        public static string ActiveYesterday => Text("Devices.ActiveYesterday");
        public static string ActiveOn => Text("Devices.ActiveOn");
        public static string CopyInvitation => Text("Devices.CopyInvitation");
        public static string OpenInApp => Text("Devices.OpenInApp");
        public static string InviteStep1 => Text("Devices.InviteStep1");
        public static string InviteStep2 => Text("Devices.InviteStep2");
        public static string InviteStep3 => Text("Devices.InviteStep3");
    }

    /// <summary>
    /// Texts for the server check. Short state words such as Refused, WrongName and OtherProtocol
    /// have matching Detail entries, and the Status entries form a third set. These are all
    /// separate keys even where they describe the same outcome, so a short label and a longer
    /// explanation are translated independently.
    /// </summary>
    internal static class Server {
        public static string Title => Text("Server.Title");
        public static string Lead => Text("Server.Lead");
        public static string Label => Text("Server.Label");
        public static string Placeholder => Text("Server.Placeholder");
        public static string Answers => Text("Server.Answers");
        public static string Protocol => Text("Server.Protocol");
        public static string Secured => Text("Server.Secured");
        public static string Unsecured => Text("Server.Unsecured");
        public static string Checking => Text("Server.Checking");
        public static string Retry => Text("Server.Retry");
        public static string WhatItSees => Text("Server.WhatItSees");
        public static string Sees => Text("Server.Sees");
        public static string Unreachable => Text("Server.Unreachable");
        public static string NotARelay => Text("Server.NotARelay");
        public static string OtherProtocol => Text("Server.OtherProtocol");
        public static string WrongName => Text("Server.WrongName");
        public static string Refused => Text("Server.Refused");
        public static string RefusedDetail => Text("Server.RefusedDetail");
        public static string WrongNameDetail => Text("Server.WrongNameDetail");
        public static string OtherProtocolDetail => Text("Server.OtherProtocolDetail");
        public static string Malformed => Text("Server.Malformed");
        public static string CheckingNote => Text("Server.CheckingNote");
        public static string NoInternet => Text("Server.NoInternet");
        public static string WhatItSeesTitle => Text("Server.WhatItSeesTitle");
        public static string SeesLabel => Text("Server.SeesLabel");
        public static string NotSeesLabel => Text("Server.NotSeesLabel");
        public static string NotSees => Text("Server.NotSees");
        public static string KeepsLabel => Text("Server.KeepsLabel");
        public static string Keeps => Text("Server.Keeps");
        public static string MoreLink => Text("Server.MoreLink");
        public static string Heading => Text("Server.Heading");
        public static string Status => Text("Server.Status");
        public static string StatusChecking => Text("Server.StatusChecking");
        public static string StatusAnswers => Text("Server.StatusAnswers");
        public static string StatusFailed => Text("Server.StatusFailed");
        public static string StatusOffline => Text("Server.StatusOffline");
    }

    /// <summary>
    /// Three texts for the address screen. Chats.YourAddress and Settings.YourAddress share this
    /// class's name but use the keys "Chats.YourAddress" and "Settings.YourAddress". They are
    /// unrelated to this class and to each other, and inside those two classes the simple name
    /// YourAddress binds to the property.
    /// </summary>
    internal static class YourAddress {
        public static string Title => Text("YourAddress.Title");
        public static string Lead => Text("YourAddress.Lead");
        public static string NoRecovery => Text("YourAddress.NoRecovery");
    }

    /// <summary>
    /// Passcode-entry texts. This class holds no length, match or strength check. If the rules
    /// behind entries such as Minimum, Weak and Mismatch change, the wording must be updated in the
    /// resource files; nothing here adapts.
    /// </summary>
    internal static class Passcode {
        public static string Lead => Text("Passcode.Lead");
        public static string Label => Text("Passcode.Label");
        public static string Repeat => Text("Passcode.Repeat");
        public static string RepeatPlaceholder => Text("Passcode.RepeatPlaceholder");
        public static string Minimum => Text("Passcode.Minimum");
        public static string Entered => Text("Passcode.Entered");
        public static string Mismatch => Text("Passcode.Mismatch");
        public static string Weak => Text("Passcode.Weak");
        public static string EraseAfterFailures => Text("Passcode.EraseAfterFailures");
        public static string EraseAfterFailuresNoteOn => Text("Passcode.EraseAfterFailuresNoteOn");
        public static string Set => Text("Passcode.Set");
        public static string Enough => Text("Passcode.Enough");
        public static string Heading => Text("Passcode.Heading");
    }

    /// <summary>
    /// Lock-screen texts. Text performs no substitution, so if AttemptsLeft or Waiting carries a
    /// count or a time, the caller must fill it through Format.
    /// </summary>
    internal static class Unlock {
        public static string Locked => Text("Unlock.Locked");
        public static string Open => Text("Unlock.Open");
        public static string Wrong => Text("Unlock.Wrong");
        public static string Erased => Text("Unlock.Erased");
        public static string AttemptsLeft => Text("Unlock.AttemptsLeft");
        public static string Waiting => Text("Unlock.Waiting");
        /// <summary>
        /// Unlock.BiometricReason is singular while Protection.BiometricsReason is plural. They are
        /// separate keys, and a lookup with one spelling never finds the other's translation.
        /// </summary>
        public static string BiometricReason => Text("Unlock.BiometricReason");
        public static string UsePasscode => Text("Unlock.UsePasscode");
        public static string WithBiometrics => Text("Unlock.WithBiometrics");
        public static string BiometricsDropped => Text("Unlock.BiometricsDropped");
    }

    /// <summary>
    /// Four names for platform biometric methods, each under its own key. Nothing here detects
    /// which method the device offers; the caller picks the property. A method without an entry
    /// here would need a new getter and a resource entry.
    /// </summary>
    internal static class Biometry {
        public static string FaceId => Text("Biometry.FaceId");
        public static string TouchId => Text("Biometry.TouchId");
        public static string Biometrics => Text("Biometry.Biometrics");
        public static string WindowsHello => Text("Biometry.WindowsHello");
    }

    /// <summary>
    /// Protection settings texts. The Duress entries come in question, lead, warning, minimum,
    /// repeat and action forms, all with independent keys. After is one entry and After1m, After5m
    /// and After1h are three more. Nothing here builds text from a duration value, so a new
    /// lock-delay choice needs a new key.
    /// </summary>
    internal static class Protection {
        public static string Title => Text("Protection.Title");
        public static string AutoLock => Text("Protection.AutoLock");
        public static string AutoLockNote => Text("Protection.AutoLockNote");
        public static string AtOnce => Text("Protection.AtOnce");
        public static string After => Text("Protection.After");
        public static string ScreenLock => Text("Protection.ScreenLock");
        public static string BiometricsTitle => Text("Protection.BiometricsTitle");
        public static string BiometricsNote => Text("Protection.BiometricsNote");
        /// <summary>
        /// Separate note key next to the general BiometricsNote; the caller chooses which of the
        /// two to read.
        /// </summary>
        public static string BiometricsNoteWindowsHello => Text("Protection.BiometricsNoteWindowsHello");
        public static string BiometricsConfirm => Text("Protection.BiometricsConfirm");
        public static string BiometricsReason => Text("Protection.BiometricsReason");
        public static string BiometricsFailed => Text("Protection.BiometricsFailed");
        public static string Enable => Text("Protection.Enable");
        public static string Duress => Text("Protection.Duress");
        public static string DuressSet => Text("Protection.DuressSet");
        public static string DuressUnset => Text("Protection.DuressUnset");
        public static string DuressLead => Text("Protection.DuressLead");
        public static string DuressWarning => Text("Protection.DuressWarning");
        public static string DuressSame => Text("Protection.DuressSame");
        public static string DuressSave => Text("Protection.DuressSave");
        public static string DuressRemove => Text("Protection.DuressRemove");
        public static string DefaultLifetime => Text("Protection.DefaultLifetime");
        public static string DefaultLifetimeNote => Text("Protection.DefaultLifetimeNote");
        public static string After1m => Text("Protection.After1m");
        public static string After5m => Text("Protection.After5m");
        public static string After1h => Text("Protection.After1h");
        public static string DuressMinimum => Text("Protection.DuressMinimum");
        public static string DuressRepeat => Text("Protection.DuressRepeat");
        public static string DuressSetTitle => Text("Protection.DuressSetTitle");
        public static string DuressSetLead => Text("Protection.DuressSetLead");
        public static string DuressChange => Text("Protection.DuressChange");
        public static string EraseOffQuestion => Text("Protection.EraseOffQuestion");
        public static string EraseOffLead => Text("Protection.EraseOffLead");
        /// <summary>
        /// Protection.TurnOff and Common.TurnOff are different keys. Code inside this class that
        /// writes TurnOff gets this one, while Messages.Common.TurnOff reads the shared one.
        /// </summary>
        public static string TurnOff => Text("Protection.TurnOff");
        public static string EnterPasscode => Text("Protection.EnterPasscode");
        public static string BiometricsQuestion => Text("Protection.BiometricsQuestion");
    }

    /// <summary>
    /// Chat list texts. LifetimeOff here, Groups.LifetimeOff and Contact.LifetimeOff are three
    /// separate keys, so changing one resource entry affects only the code that reads that class.
    /// Voice, Photo, Video, VideoNote and Sticker are fixed labels, and any preview that combines
    /// them with names is built by callers.
    /// </summary>
    internal static class Chats {
        public static string OpenFrom => Text("Chats.OpenFrom");
        public static string Title => Text("Chats.Title");
        public static string Empty => Text("Chats.Empty");
        public static string EmptyLead => Text("Chats.EmptyLead");
        public static string NewTitle => Text("Chats.NewTitle");
        public static string ContactLabel => Text("Chats.ContactLabel");
        public static string Found => Text("Chats.Found");
        public static string Start => Text("Chats.Start");
        public static string YourAddress => Text("Chats.YourAddress");
        public static string Unknown => Text("Chats.Unknown");
        public static string Counterfeit => Text("Chats.Counterfeit");
        public static string Unreachable => Text("Chats.Unreachable");
        public static string Voice => Text("Chats.Voice");
        public static string VideoNote => Text("Chats.VideoNote");
        public static string Sticker => Text("Chats.Sticker");
        public static string MarkUnread => Text("Chats.MarkUnread");
        public static string MarkRead => Text("Chats.MarkRead");
        public static string Photo => Text("Chats.Photo");
        public static string Missed => Text("Chats.Missed");
        public static string Call => Text("Chats.Call");
        public static string VideoCall => Text("Chats.VideoCall");
        /// <summary>
        /// YouPrefix, Common.You, Groups.YouObject and Groups.YouSubject are four distinct keys, so
        /// a language can use a different form in each position. The code never derives one from
        /// another.
        /// </summary>
        public static string YouPrefix => Text("Chats.YouPrefix");
        public static string LifetimeOff => Text("Chats.LifetimeOff");
        public static string LifetimeOn => Text("Chats.LifetimeOn");
        public static string NoMessages => Text("Chats.NoMessages");
        public static string Pick => Text("Chats.Pick");
        public static string Connecting => Text("Chats.Connecting");
        public static string MyAddressQr => Text("Chats.MyAddressQr");
        public static string RowMenu => Text("Chats.RowMenu");
        public static string Draft => Text("Chats.Draft");
        public static string Unseen => Text("Chats.Unseen");
        public static string Video => Text("Chats.Video");
    }
/// <summary>
/// Conversation screen texts. This class starts at the left margin, unlike its siblings, but it is
/// still nested in Messages because it lies inside the outer braces. Callers therefore write
/// Messages.Dialogue.Send, and every key still starts with "Dialogue.".
/// </summary>
internal static class Dialogue {
        public static string Placeholder => Text("Dialogue.Placeholder");
        public static string Reactions => Text("Dialogue.Reactions");
        public static string ReactionYours => Text("Dialogue.ReactionYours");
        public static string ReplyPlaceholder => Text("Dialogue.ReplyPlaceholder");
        public static string EncryptedNote => Text("Dialogue.EncryptedNote");
        public static string VerifySafetyCode => Text("Dialogue.VerifySafetyCode");
        public static string Typing => Text("Dialogue.Typing");
        public static string NoNetwork => Text("Dialogue.NoNetwork");
        public static string NotSent => Text("Dialogue.NotSent");
        public static string ClosePhoto => Text("Dialogue.ClosePhoto");
        public static string SavePhoto => Text("Dialogue.SavePhoto");
        public static string MorePhoto => Text("Dialogue.MorePhoto");
        public static string AttachTitle => Text("Dialogue.AttachTitle");
        public static string PhotoOrVideo => Text("Dialogue.PhotoOrVideo");
        public static string Attach => Text("Dialogue.Attach");
        public static string Send => Text("Dialogue.Send");
        public static string Camera => Text("Dialogue.Camera");
        public static string CameraNote => Text("Dialogue.CameraNote");
        public static string GalleryNote => Text("Dialogue.GalleryNote");
        public static string FileTile => Text("Dialogue.FileTile");
        public static string FileNote => Text("Dialogue.FileNote");
        public static string AttachNote => Text("Dialogue.AttachNote");
        public static string PhotoLibrary => Text("Dialogue.PhotoLibrary");
        public static string TakePhoto => Text("Dialogue.TakePhoto");
        public static string ChooseFile => Text("Dialogue.ChooseFile");
        public static string CommentPlaceholder => Text("Dialogue.CommentPlaceholder");
        public static string Reply => Text("Dialogue.Reply");
        public static string DeleteHere => Text("Dialogue.DeleteHere");
        public static string Recording => Text("Dialogue.Recording");
        public static string Listen => Text("Dialogue.Listen");
        public static string Pause => Text("Dialogue.Pause");
        public static string Speed => Text("Dialogue.Speed");
        public static string ChainBroken => Text("Dialogue.ChainBroken");
        public static string ChainMissing => Text("Dialogue.ChainMissing");
        public static string ChainMissingCause => Text("Dialogue.ChainMissingCause");
        public static string VerifyAgain => Text("Dialogue.VerifyAgain");
        public static string Sending => Text("Dialogue.Sending");
        public static string GoneOf => Text("Dialogue.GoneOf");
        public static string ToLatest => Text("Dialogue.ToLatest");
        public static string StopSending => Text("Dialogue.StopSending");
        public static string Earlier => Text("Dialogue.Earlier");
        public static string Edit => Text("Dialogue.Edit");
        public static string Edited => Text("Dialogue.Edited");
        public static string Sent => Text("Dialogue.Sent");
        public static string Delivered => Text("Dialogue.Delivered");
        public static string Unplayed => Text("Dialogue.Unplayed");
        public static string ReplyTo => Text("Dialogue.ReplyTo");
        public static string MessageMenu => Text("Dialogue.MessageMenu");
        public static string Deleted => Text("Dialogue.Deleted");
        public static string TooLargeTitle => Text("Dialogue.TooLargeTitle");
        public static string TooLargeLead => Text("Dialogue.TooLargeLead");
        public static string PickAnother => Text("Dialogue.PickAnother");
        public static string NoMicLead => Text("Dialogue.NoMicLead");
        /// <summary>
        /// NoMicLeadBrowser follows the same pattern as Devices.UnlinkedLeadBrowser and
        /// Contact.ActionsNoteBrowser. It is a separate key, and reading it instead of NoMicLead is
        /// the caller's platform decision.
        /// </summary>
        public static string NoMicLeadBrowser => Text("Dialogue.NoMicLeadBrowser");
        public static string DeleteRecording => Text("Dialogue.DeleteRecording");
        public static string RecordingNow => Text("Dialogue.RecordingNow");
        public static string StopRecording => Text("Dialogue.StopRecording");
        public static string SaveToPhotosNote => Text("Dialogue.SaveToPhotosNote");
        public static string FindOlder => Text("Dialogue.FindOlder");
        public static string FindNewer => Text("Dialogue.FindNewer");
        /// <summary>
        /// FindOlder, FindNewer, FindCount and Find are separate entries. If FindCount's
        /// translation holds positions such as current and total, the caller supplies them through
        /// Format in the order the pattern names them.
        /// </summary>
        public static string FindCount => Text("Dialogue.FindCount");
        public static string Find => Text("Dialogue.Find");
        public static string DropTitle => Text("Dialogue.DropTitle");
        public static string DropLead => Text("Dialogue.DropLead");
        public static string DropTooMany => Text("Dialogue.DropTooMany");
        public static string PreparingVideo => Text("Dialogue.PreparingVideo");
        public static string VideoNotPrepared => Text("Dialogue.VideoNotPrepared");
        public static string CancelVideo => Text("Dialogue.CancelVideo");
        public static string VideoAsFile => Text("Dialogue.VideoAsFile");
        public static string PlayVideo => Text("Dialogue.PlayVideo");
        public static string TooLongLead => Text("Dialogue.TooLongLead");
    }

    /// <summary>
    /// Group texts, including event lines in three forms such as Added, AddedByYou and AddedYou, so
    /// each language can phrase the actor and the target differently. MemberOne, MemberFew and
    /// MemberMany are three keys for wording that depends on a count. Choosing the form for a
    /// number happens outside this class, and a language needing a fourth form would need a new key
    /// plus new selection code.
    /// </summary>
    internal static class Groups {
        public static string New => Text("Groups.New");
        public static string Selected => Text("Groups.Selected");
        public static string Of => Text("Groups.Of");
        public static string Next => Text("Groups.Next");
        public static string Search => Text("Groups.Search");
        public static string Nobody => Text("Groups.Nobody");
        public static string Name => Text("Groups.Name");
        public static string NamePlaceholder => Text("Groups.NamePlaceholder");
        public static string AddressesVisible => Text("Groups.AddressesVisible");
        public static string Create => Text("Groups.Create");
        public static string MemberOne => Text("Groups.MemberOne");
        public static string MemberFew => Text("Groups.MemberFew");
        public static string MemberMany => Text("Groups.MemberMany");
        /// <summary>
        /// Verified has only One and Many forms, unlike Member with three. Code that picks a form
        /// for a count must treat the two sets differently.
        /// </summary>
        public static string VerifiedOne => Text("Groups.VerifiedOne");
        public static string VerifiedMany => Text("Groups.VerifiedMany");
        public static string Call => Text("Groups.Call");
        public static string Video => Text("Groups.Video");
        public static string Add => Text("Groups.Add");
        public static string AddTitle => Text("Groups.AddTitle");
        public static string Members => Text("Groups.Members");
        public static string Lifetime => Text("Groups.Lifetime");
        public static string ForEveryone => Text("Groups.ForEveryone");
        public static string LifetimeOff => Text("Groups.LifetimeOff");
        public static string Admin => Text("Groups.Admin");
        public static string Leave => Text("Groups.Leave");
        public static string LeaveLead => Text("Groups.LeaveLead");
        public static string ClearLead => Text("Groups.ClearLead");
        public static string Delete => Text("Groups.Delete");
        public static string DeleteQuestion => Text("Groups.DeleteQuestion");
        public static string DeleteLead => Text("Groups.DeleteLead");
        public static string DeleteNote => Text("Groups.DeleteNote");
        public static string WriteDirectly => Text("Groups.WriteDirectly");
        public static string Verify => Text("Groups.Verify");
        public static string MakeAdmin => Text("Groups.MakeAdmin");
        public static string Remove => Text("Groups.Remove");
        public static string NotMember => Text("Groups.NotMember");
        public static string Crowded => Text("Groups.Crowded");
        public static string Created => Text("Groups.Created");
        public static string CreatedByYou => Text("Groups.CreatedByYou");
        public static string Added => Text("Groups.Added");
        public static string AddedByYou => Text("Groups.AddedByYou");
        public static string AddedYou => Text("Groups.AddedYou");
        public static string Removed => Text("Groups.Removed");
        public static string RemovedByYou => Text("Groups.RemovedByYou");
        public static string RemovedYou => Text("Groups.RemovedYou");
        public static string Left => Text("Groups.Left");
        public static string LeftYou => Text("Groups.LeftYou");
        public static string Promoted => Text("Groups.Promoted");
        public static string PromotedYou => Text("Groups.PromotedYou");
        public static string Renamed => Text("Groups.Renamed");
        public static string RenamedByYou => Text("Groups.RenamedByYou");
        public static string LifetimeSet => Text("Groups.LifetimeSet");
        public static string LifetimeSetByYou => Text("Groups.LifetimeSetByYou");
        public static string LifetimeCleared => Text("Groups.LifetimeCleared");
        public static string LifetimeClearedByYou => Text("Groups.LifetimeClearedByYou");
        public static string YouObject => Text("Groups.YouObject");
        public static string YouSubject => Text("Groups.YouSubject");
        public static string CallingGroup => Text("Groups.CallingGroup");
        public static string IncomingCall => Text("Groups.IncomingCall");
        public static string IncomingVideo => Text("Groups.IncomingVideo");
        public static string Waiting => Text("Groups.Waiting");
        public static string Self => Text("Groups.Self");
        public static string DeliveredTo => Text("Groups.DeliveredTo");
        public static string CopyDelivered => Text("Groups.CopyDelivered");
        public static string CopySent => Text("Groups.CopySent");
        public static string CopySending => Text("Groups.CopySending");
        public static string CopyFailed => Text("Groups.CopyFailed");
        public static string Full => Text("Groups.Full");
        public static string DeliveredOf => Text("Groups.DeliveredOf");
        public static string NextAdmin => Text("Groups.NextAdmin");
        public static string LeaveQuestion => Text("Groups.LeaveQuestion");
        public static string LeaveConfirm => Text("Groups.LeaveConfirm");
        public static string RemoveQuestion => Text("Groups.RemoveQuestion");
        public static string RemoveLead => Text("Groups.RemoveLead");
        public static string RemoveConfirm => Text("Groups.RemoveConfirm");
        public static string NameNote => Text("Groups.NameNote");
        public static string Rename => Text("Groups.Rename");
        /// <summary>
        /// These names duplicate Calls.AcceptVoice and Calls.AcceptVideo but use their own keys, so
        /// group calls and one-to-one calls can be worded apart.
        /// </summary>
        public static string AcceptVoice => Text("Groups.AcceptVoice");
        public static string AcceptVideo => Text("Groups.AcceptVideo");
    }

    /// <summary>
    /// QR scanning texts. NoCamera, NoCameraLead and NoCameraSite are three separate keys, and the
    /// caller decides which of them applies.
    /// </summary>
    internal static class Scan {
        public static string Title => Text("Scan.Title");
        public static string Lead => Text("Scan.Lead");
        public static string Manual => Text("Scan.Manual");
        public static string NoCamera => Text("Scan.NoCamera");
        public static string NoCameraLead => Text("Scan.NoCameraLead");
        public static string NoCameraSite => Text("Scan.NoCameraSite");
        public static string NotAnAddress => Text("Scan.NotAnAddress");
    }

    /// <summary>
    /// Contact details and verification texts. LifetimeHour, LifetimeDay and LifetimeWeek, like
    /// MuteHour, Mute8h and MuteForever, are fixed labels for fixed choices. No value here ties a
    /// label to a duration, so the caller must keep its options and these keys in step.
    /// </summary>
    internal static class Contact {
        public static string VerifyTitle => Text("Contact.VerifyTitle");
        public static string VerifyLead => Text("Contact.VerifyLead");
        public static string VerifiedOn => Text("Contact.VerifiedOn");
        public static string Title => Text("Contact.Title");
        public static string VideoAction => Text("Contact.VideoAction");
        public static string VerifyAction => Text("Contact.VerifyAction");
        public static string NameForYou => Text("Contact.NameForYou");
        public static string Lifetime => Text("Contact.Lifetime");
        public static string LifetimeShort => Text("Contact.LifetimeShort");
        public static string ShareAddress => Text("Contact.ShareAddress");
        public static string CopyOrQr => Text("Contact.CopyOrQr");
        public static string ReportAction => Text("Contact.ReportAction");
        public static string Delete => Text("Contact.Delete");
        public static string DeleteNote => Text("Contact.DeleteNote");
        public static string Off => Text("Contact.Off");
        public static string LifetimeNote => Text("Contact.LifetimeNote");
        public static string LifetimeOff => Text("Contact.LifetimeOff");
        public static string LifetimeHour => Text("Contact.LifetimeHour");
        public static string LifetimeDay => Text("Contact.LifetimeDay");
        public static string LifetimeWeek => Text("Contact.LifetimeWeek");
        public static string Mute => Text("Contact.Mute");
        public static string Unmute => Text("Contact.Unmute");
        public static string Block => Text("Contact.Block");
        public static string Unblock => Text("Contact.Unblock");
        /// <summary>
        /// Contact.Blocked is a property while Messages.Blocked is a nested class. Inside Contact
        /// the simple name Blocked means this property.
        /// </summary>
        public static string Blocked => Text("Contact.Blocked");
        public static string BlockQuestion => Text("Contact.BlockQuestion");
        public static string BlockNote => Text("Contact.BlockNote");
        public static string SharedGroups => Text("Contact.SharedGroups");
        public static string ActionsNoteBrowser => Text("Contact.ActionsNoteBrowser");
        public static string ActionsNoteDevice => Text("Contact.ActionsNoteDevice");
        public static string DeleteQuestion => Text("Contact.DeleteQuestion");
        public static string DeleteLead => Text("Contact.DeleteLead");
        public static string Clear => Text("Contact.Clear");
        public static string ClearQuestion => Text("Contact.ClearQuestion");
        public static string ClearLead => Text("Contact.ClearLead");
        public static string MuteLead => Text("Contact.MuteLead");
        public static string MuteHour => Text("Contact.MuteHour");
        public static string Mute8h => Text("Contact.Mute8h");
        public static string MuteForever => Text("Contact.MuteForever");
        public static string NameLabel => Text("Contact.NameLabel");
        public static string NameNote => Text("Contact.NameNote");
        public static string MutedUntil => Text("Contact.MutedUntil");
        public static string MutedAlways => Text("Contact.MutedAlways");
        public static string VerifiedToday => Text("Contact.VerifiedToday");
        public static string Matches => Text("Contact.Matches");
        public static string Mismatch => Text("Contact.Mismatch");
        public static string VerifiedTitle => Text("Contact.VerifiedTitle");
        public static string VerifiedLead => Text("Contact.VerifiedLead");
        public static string MismatchTitle => Text("Contact.MismatchTitle");
        public static string MismatchLead => Text("Contact.MismatchLead");
        public static string VerifyByCall => Text("Contact.VerifyByCall");
        public static string VerifyLater => Text("Contact.VerifyLater");
        public static string ReadAloud => Text("Contact.ReadAloud");
        public static string MarkNote => Text("Contact.MarkNote");
        public static string SafetyNumber => Text("Contact.SafetyNumber");
        public static string SafetyRow => Text("Contact.SafetyRow");
        public static string BlockedBanner => Text("Contact.BlockedBanner");
        public static string NameEmptyNote => Text("Contact.NameEmptyNote");
        public static string ChatSection => Text("Contact.ChatSection");
        public static string AddressOf => Text("Contact.AddressOf");
        public static string AddressReach => Text("Contact.AddressReach");
    }

    /// <summary>
    /// Call screen texts. Outcome words such as Ended, Declined, Busy, Unanswered, Elsewhere,
    /// Missed and Failed each have one key. A new outcome needs its own getter here, since Text
    /// cannot be reached from outside Messages.
    /// </summary>
    internal static class Calls {
        public static string Outgoing => Text("Calls.Outgoing");
        public static string IncomingKind => Text("Calls.IncomingKind");
        public static string VideoKind => Text("Calls.VideoKind");
        public static string GroupCall => Text("Calls.GroupCall");
        public static string None => Text("Calls.None");
        public static string NoneLead => Text("Calls.NoneLead");
        public static string Title => Text("Calls.Title");
        public static string Dial => Text("Calls.Dial");
        public static string DialVideo => Text("Calls.DialVideo");
        public static string SealedCall => Text("Calls.SealedCall");
        public static string ThroughRelay => Text("Calls.ThroughRelay");
        public static string Direct => Text("Calls.Direct");
        public static string Incoming => Text("Calls.Incoming");
        public static string IncomingVideo => Text("Calls.IncomingVideo");
        public static string Calling => Text("Calls.Calling");
        public static string Ringing => Text("Calls.Ringing");
        public static string AnsweredAway => Text("Calls.AnsweredAway");
        public static string Connecting => Text("Calls.Connecting");
        public static string Decline => Text("Calls.Decline");
        public static string NoMedia => Text("Calls.NoMedia");
        public static string NoMediaLead => Text("Calls.NoMediaLead");
        public static string Write => Text("Calls.Write");
        public static string Accept => Text("Calls.Accept");
        public static string Microphone => Text("Calls.Microphone");
        public static string Speaker => Text("Calls.Speaker");
        public static string Audio => Text("Calls.Audio");
        public static string Microphones => Text("Calls.Microphones");
        public static string VerifyByVoice => Text("Calls.VerifyByVoice");
        public static string Camera => Text("Calls.Camera");
        public static string End => Text("Calls.End");
        public static string Ended => Text("Calls.Ended");
        public static string Declined => Text("Calls.Declined");
        public static string Busy => Text("Calls.Busy");
        public static string Unanswered => Text("Calls.Unanswered");
        public static string Elsewhere => Text("Calls.Elsewhere");
        public static string Missed => Text("Calls.Missed");
        public static string Failed => Text("Calls.Failed");
        public static string CallAgain => Text("Calls.CallAgain");
        public static string VideoOn => Text("Calls.VideoOn");
        public static string VideoOff => Text("Calls.VideoOff");
        public static string WriteMessage => Text("Calls.WriteMessage");
        public static string FailedLead => Text("Calls.FailedLead");
        public static string RetryThroughRelay => Text("Calls.RetryThroughRelay");
        public static string Minimise => Text("Calls.Minimise");
        public static string Expand => Text("Calls.Expand");
        public static string InCall => Text("Calls.InCall");
        public static string ReturnToCall => Text("Calls.ReturnToCall");
        public static string AcceptVoice => Text("Calls.AcceptVoice");
        public static string AcceptVideo => Text("Calls.AcceptVideo");
        public static string WaitingTitle => Text("Calls.WaitingTitle");
        public static string WaitingLead => Text("Calls.WaitingLead");
        public static string WeakConnection => Text("Calls.WeakConnection");
        public static string VideoFrozen => Text("Calls.VideoFrozen");
        public static string PeerCameraOff => Text("Calls.PeerCameraOff");
        public static string Voice => Text("Calls.Voice");
        public static string Message => Text("Calls.Message");
        public static string VoiceMessage => Text("Calls.VoiceMessage");
        public static string EndAndAccept => Text("Calls.EndAndAccept");
        /// <summary>
        /// Decline and DeclineAction are distinct keys in the same class. Picking the wrong one
        /// compiles and runs and only shows different wording.
        /// </summary>
        public static string DeclineAction => Text("Calls.DeclineAction");
        public static string DeclineAndWrite => Text("Calls.DeclineAndWrite");
        public static string Ongoing => Text("Calls.Ongoing");
        public static string Unfold => Text("Calls.Unfold");
        public static string Recent => Text("Calls.Recent");
        public static string Details => Text("Calls.Details");
    }

    /// <summary>
    /// Settings screen texts. Server, YourAddress, Blocked and Filter are string properties in this
    /// class and share names with nested classes of Messages. Inside Settings those simple names
    /// mean the properties, so code here must write Messages.Server and so on to reach the sibling
    /// classes.
    /// </summary>
    internal static class Settings {
        public static string Title => Text("Settings.Title");
        public static string YourAddress => Text("Settings.YourAddress");
        public static string Privacy => Text("Settings.Privacy");
        public static string RelayOnly => Text("Settings.RelayOnly");
        public static string RelayOnlyNote => Text("Settings.RelayOnlyNote");
        public static string Wake => Text("Settings.Wake");
        public static string WakeNote => Text("Settings.WakeNote");
        public static string Device => Text("Settings.Device");
        public static string Server => Text("Settings.Server");
        public static string DangerZone => Text("Settings.DangerZone");
        public static string EraseAll => Text("Settings.EraseAll");
        public static string Erase => Text("Settings.Erase");
        public static string EraseNote => Text("Settings.EraseNote");
        public static string EraseQuestion => Text("Settings.EraseQuestion");
        public static string EraseLead => Text("Settings.EraseLead");
        public static string BurnerBanner => Text("Settings.BurnerBanner");
        public static string BurnerSoon => Text("Settings.BurnerSoon");
        public static string BurnerSoonLead => Text("Settings.BurnerSoonLead");
        public static string EraseNow => Text("Settings.EraseNow");
        public static string WakeQuestion => Text("Settings.WakeQuestion");
        public static string General => Text("Settings.General");
        public static string WakeBrowserNote => Text("Settings.WakeBrowserNote");
        public static string WakePreviewTime => Text("Settings.WakePreviewTime");
        public static string WakeNoticeTitle => Text("Settings.WakeNoticeTitle");
        public static string WakeNoticeBody => Text("Settings.WakeNoticeBody");
        public static string WakeNoticeCall => Text("Settings.WakeNoticeCall");
        public static string WakeOpenToTalk => Text("Settings.WakeOpenToTalk");
        public static string WakeAnswer => Text("Settings.WakeAnswer");
        public static string WakeDecline => Text("Settings.WakeDecline");
        public static string WakeLettersChannel => Text("Settings.WakeLettersChannel");
        public static string WakeCallsChannel => Text("Settings.WakeCallsChannel");
        public static string WakeLead => Text("Settings.WakeLead");
        public static string Allow => Text("Settings.Allow");
        public static string Later => Text("Settings.Later");
        /// <summary>
        /// Hours, Minutes, Days and the later Seconds are unit labels looked up one at a time. None
        /// is combined with a number here, and their scattered declaration order has no effect.
        /// </summary>
        public static string Hours => Text("Settings.Hours");
        public static string Minutes => Text("Settings.Minutes");
        public static string Days => Text("Settings.Days");
        public static string EraseNowQuestion => Text("Settings.EraseNowQuestion");
        public static string EraseNowLead => Text("Settings.EraseNowLead");
        public static string Seconds => Text("Settings.Seconds");
        public static string Typing => Text("Settings.Typing");
        public static string TypingNote => Text("Settings.TypingNote");
        public static string Blocked => Text("Settings.Blocked");
        public static string ServerNote => Text("Settings.ServerNote");
        public static string Filter => Text("Settings.Filter");
        public static string FilterNote => Text("Settings.FilterNote");
        public static string Help => Text("Settings.Help");
        public static string WriteSupport => Text("Settings.WriteSupport");
        public static string ReportAbuse => Text("Settings.ReportAbuse");
        public static string ReportAbuseNote => Text("Settings.ReportAbuseNote");
        public static string Terms => Text("Settings.Terms");
        public static string PrivacyPolicy => Text("Settings.PrivacyPolicy");
        public static string SupportPage => Text("Settings.SupportPage");
        public static string HelpNote => Text("Settings.HelpNote");
        public static string WakePreviewNote => Text("Settings.WakePreviewNote");
        public static string Appearance => Text("Settings.Appearance");
        public static string AppearanceAutomatic => Text("Settings.AppearanceAutomatic");
        public static string AppearanceLight => Text("Settings.AppearanceLight");
        public static string AppearanceDark => Text("Settings.AppearanceDark");
        public static string ChatBackground => Text("Settings.ChatBackground");
        public static string ChatBackgroundNote => Text("Settings.ChatBackgroundNote");
        public static string Theme => Text("Settings.Theme");
        public static string ThemePalette => Text("Settings.ThemePalette");
        public static string ThemeNumber => Text("Settings.ThemeNumber");
        public static string ThemeNote => Text("Settings.ThemeNote");
        public static string ThemeSampleIn => Text("Settings.ThemeSampleIn");
        public static string ThemeSampleOut => Text("Settings.ThemeSampleOut");
        public static string ThemeSampleOutLast => Text("Settings.ThemeSampleOutLast");
        public static string LockNow => Text("Settings.LockNow");
    }

    /// <summary>
    /// Even the wordmark goes through the resource table, so it can differ per culture. A missing
    /// entry shows as "Brand.Wordmark".
    /// </summary>
    internal static class Brand {
        public static string Wordmark => Text("Brand.Wordmark");
    }

    /// <summary>
    /// Onboarding texts. BiometricsQuestion here and Protection.BiometricsQuestion are separate
    /// keys, so editing the onboarding wording leaves the settings dialog unchanged.
    /// </summary>
    internal static class Onboarding {
        public static string Step => Text("Onboarding.Step");
        public static string BiometricsQuestion => Text("Onboarding.BiometricsQuestion");
        public static string BiometricsLead => Text("Onboarding.BiometricsLead");
        public static string BiometricsDropNote => Text("Onboarding.BiometricsDropNote");
    }

    /// <summary>
    /// Burner screen texts. They are separate from Welcome.Burner, Common.BurnerYou and the
    /// Settings Burner entries, which have their own keys under other prefixes.
    /// </summary>
    internal static class Burner {
        public static string Title => Text("Burner.Title");
        public static string Lead => Text("Burner.Lead");
        public static string Start => Text("Burner.Start");
        public static string EmptyLead => Text("Burner.EmptyLead");
    }

    /// <summary>
    /// Guest texts, partly in plain and With pairs: Lead and LeadWith, Hint and HintWith, SetLead
    /// and SetLeadWith. The choice within each pair belongs to the caller, and any placeholder in a
    /// With variant has to be filled through Format.
    /// </summary>
    internal static class Guest {
        public static string Title => Text("Guest.Title");
        public static string RowNote => Text("Guest.RowNote");
        public static string Lead => Text("Guest.Lead");
        public static string LeadWith => Text("Guest.LeadWith");
        public static string Hint => Text("Guest.Hint");
        public static string HintWith => Text("Guest.HintWith");
        public static string YourPasscode => Text("Guest.YourPasscode");
        public static string ItsPasscode => Text("Guest.ItsPasscode");
        public static string CodeNote => Text("Guest.CodeNote");
        public static string Repeat => Text("Guest.Repeat");
        public static string Create => Text("Guest.Create");
        public static string Change => Text("Guest.Change");
        public static string Delete => Text("Guest.Delete");
        public static string SetLead => Text("Guest.SetLead");
        public static string SetLeadWith => Text("Guest.SetLeadWith");
        public static string Refused => Text("Guest.Refused");
    }

    /// <summary>
    /// Temporary texts. Once has OnceNote, OnceTitle and OnceLead, while ForAWhile pairs with
    /// ForAWhileNote, ForTitle and ForLead, so the key prefixes are not uniform. Hour1, Hours8 and
    /// Hours24 are labels only, and nothing here checks them against the durations they name.
    /// </summary>
    internal static class Temporary {
        public static string Title => Text("Temporary.Title");
        public static string RowNote => Text("Temporary.RowNote");
        public static string Off => Text("Temporary.Off");
        public static string Lead => Text("Temporary.Lead");
        public static string Once => Text("Temporary.Once");
        public static string OnceNote => Text("Temporary.OnceNote");
        public static string ForAWhile => Text("Temporary.ForAWhile");
        public static string ForAWhileNote => Text("Temporary.ForAWhileNote");
        public static string Waits => Text("Temporary.Waits");
        public static string Hour1 => Text("Temporary.Hour1");
        public static string Hours8 => Text("Temporary.Hours8");
        public static string Hours24 => Text("Temporary.Hours24");
        public static string OnceTitle => Text("Temporary.OnceTitle");
        public static string ForTitle => Text("Temporary.ForTitle");
        public static string OnceLead => Text("Temporary.OnceLead");
        public static string ForLead => Text("Temporary.ForLead");
        public static string UntilClosed => Text("Temporary.UntilClosed");
        public static string Banner => Text("Temporary.Banner");
        public static string EndRow => Text("Temporary.EndRow");
        public static string EndRowNote => Text("Temporary.EndRowNote");
        public static string EndQuestion => Text("Temporary.EndQuestion");
        public static string EndLead => Text("Temporary.EndLead");
        public static string End => Text("Temporary.End");
        public static string WaitsLocked => Text("Temporary.WaitsLocked");
        public static string Ended => Text("Temporary.Ended");
    }

    /// <summary>
    /// Search result texts. From outside Messages, Messages.Search is this class and
    /// Messages.Common.Search is the single string with key "Common.Search".
    /// </summary>
    internal static class Search {
        public static string ResultsSection => Text("Search.ResultsSection");
        public static string Nothing => Text("Search.Nothing");
        public static string LocalOnly => Text("Search.LocalOnly");
    }

    /// <summary>
    /// Blocked-list texts. Unblocked and Empty are separate entries from Contact.Unblock and
    /// Contact.Blocked, even though they appear next to each other.
    /// </summary>
    internal static class Blocked {
        public static string Section => Text("Blocked.Section");
        public static string Since => Text("Blocked.Since");
        public static string Note => Text("Blocked.Note");
        public static string Unblocked => Text("Blocked.Unblocked");
        public static string Empty => Text("Blocked.Empty");
    }

    /// <summary>
    /// Report texts. Spam, Abuse, Sexual, Violence and Other are display labels only, and nothing
    /// here maps a label to a value. Adding a reason needs both a new key and a change in the code
    /// that offers the choices.
    /// </summary>
    internal static class Report {
        public static string Action => Text("Report.Action");
        public static string Title => Text("Report.Title");
        public static string MessageLead => Text("Report.MessageLead");
        public static string PersonLead => Text("Report.PersonLead");
        public static string Reason => Text("Report.Reason");
        public static string Spam => Text("Report.Spam");
        public static string Abuse => Text("Report.Abuse");
        public static string Sexual => Text("Report.Sexual");
        public static string Violence => Text("Report.Violence");
        public static string Other => Text("Report.Other");
        public static string AlsoBlock => Text("Report.AlsoBlock");
        public static string Send => Text("Report.Send");
        public static string Sent => Text("Report.Sent");
        public static string Failed => Text("Report.Failed");
    }

    /// <summary>
    /// Labels for text-style controls. Nothing here applies a style; the class only returns names
    /// for display.
    /// </summary>
    internal static class Formatting {
        public static string Title => Text("Formatting.Title");
        public static string Bold => Text("Formatting.Bold");
        public static string Italic => Text("Formatting.Italic");
        public static string Struck => Text("Formatting.Struck");
        public static string Code => Text("Formatting.Code");
        public static string Quote => Text("Formatting.Quote");
    }

    /// <summary>
    /// Two labels. They are separate keys from Settings.Filter and Settings.FilterNote, and inside
    /// Settings this class must be written Messages.Filter.
    /// </summary>
    internal static class Filter {
        public static string Hidden => Text("Filter.Hidden");
        public static string Show => Text("Filter.Show");
    }

    internal static class Dates {
        public static string ShortDay => Text("Dates.ShortDay");
    }
/// <summary>
/// Update prompt texts. Like Dialogue, this class starts at the left margin but is still nested in
/// Messages, so callers write Messages.Update.Available.
/// </summary>
internal static class Update {
        public static string Available => Text("Update.Available");
        public static string Action => Text("Update.Action");
        public static string RequiredTitle => Text("Update.RequiredTitle");
        public static string RequiredLead => Text("Update.RequiredLead");
        public static string Download => Text("Update.Download");
        public static string Reload => Text("Update.Reload");
        public static string ReloadLead => Text("Update.ReloadLead");
    }

    /// <summary>
    /// Share texts. FileOne, FileFew and FileMany mirror the three Member forms in Groups, and the
    /// form for a given count is chosen outside this class. Messages.Share is this class;
    /// Common.Share is an unrelated string with key "Common.Share".
    /// </summary>
    internal static class Share {
        public static string SendTo => Text("Share.SendTo");
        public static string Open => Text("Share.Open");
        public static string FileOne => Text("Share.FileOne");
        public static string FileFew => Text("Share.FileFew");
        public static string FileMany => Text("Share.FileMany");
    }

    /// <summary>
    /// Tray texts. They are read at the moment the getter runs, so a menu or notice built once
    /// keeps the language that was active when it was built.
    /// </summary>
    internal static class Tray {
        public static string Quit => Text("Tray.Quit");
        public static string StillHere => Text("Tray.StillHere");
        public static string StillHereLead => Text("Tray.StillHereLead");
    }
}
