namespace Pelratix.Client.Locking;

/// <summary>
/// Tells passcodes that are too easily guessed: a short one made only of digits, one
/// that repeats a single character, or one of the commonest passwords.
/// </summary>
internal static class PasscodeStrength
{
    /// <summary>
    /// The commonest passwords, compared without regard to case. See <see cref="IsTrivial"/>.
    /// </summary>
    private static readonly HashSet<string> Commonest = new(StringComparer.OrdinalIgnoreCase)
    {
        // Variants of the word itself.
        "password",
        "passw0rd",
        "password1",

        // Keyboard runs.
        "qwertyui",
        "qwerty123",
        "asdfghjk",

        // Alphabet and digit runs.
        "abcdefgh",
        "12345678",
        "123456789",
        "1234567890",
        "87654321",

        // Repeated digit patterns.
        "11223344",
        "12341234",

        "iloveyou",

        // Russian equivalents.
        "пароль",
        "пароль123",
        "йцукенгш",

        // Spanish equivalent.
        "contraseña",
    };

    /// <summary>Whether <paramref name="passcode"/> is too easily guessed.</summary>
    public static bool IsTrivial(string passcode)
    {
        // An empty passcode is not reported as trivial by this check.
        if (passcode.Length == 0)
        {
            return false;
        }

        // A number shorter than this is too easily guessed.
        bool digitsOnly = passcode.All(char.IsAsciiDigit);
        // Only ASCII 0–9 count as digits. Nine digits such as "123456789" are trivial here, while
        // ten pass this step and are left to the list below.
        if (digitsOnly && passcode.Length < ShortestStrongNumber)
        {
            return true;
        }

        // A passcode that is only the one character repeated.
        if (passcode.All(symbol => symbol == passcode[0]))
        {
            return true;
        }

        // The whole passcode is matched, ignoring case: "Password1" is caught, "password12" is
        // not.
        return Commonest.Contains(passcode);
    }

    /// <summary>The shortest passcode made only of digits that is not taken as trivial.</summary>
    private const int ShortestStrongNumber = 10;
}
