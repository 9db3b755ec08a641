namespace Pelratix.Client.Filtering;

internal static class ObjectionableWords
{
    /// <summary>
    /// A short prefix covers inflections without reproducing a profanity list.
    /// Short English slurs stay whole-word to avoid innocuous derivatives.
    /// </summary>
    public static readonly string[] Stems =
    {
        "fuck", "fck", "phuck", "motherfuck", "cunt", "nigger", "nigga", "faggot",
        "whore", "slut", "dickhead", "porn", "rapist", "pedophil", "paedophil",
        "хуй", "хуе", "хуя", "хуи", "нахуй", "пизд", "ебат", "ебан", "ебал",
        "ебло", "еблан", "ебуч", "выеб", "заеб", "уеб", "отъеб", "проеб",
        "долбоеб", "бляд", "блят", "мудак", "мудил", "гандон", "пидор", "пидар",
        "пидр", "шлюх", "залуп", "дроч", "порн", "ниггер", "изнасил", "педофил",
        "gilipoll", "pendej", "maricon", "cabron", "follar", "violac", "pedofil",
    };

    /// <summary>
    /// Kept whole-word because these roots occur inside unrelated words, such as
    /// "likely" and "heated".
    /// </summary>
    public static readonly string[] Words =
    {
        "fuk", "fuking", "bitch", "bitches", "pussy", "rape", "raped", "rapes",
        "retard", "retarded", "kys", "nudes",
        "сука", "суки", "сучка", "сучара", "блядь", "бля", "мразь", "мрази",
        "жид", "жиды", "чурка", "чурки", "хач", "педик",
        "puta", "puto", "putas", "putos", "joder", "coño", "verga", "zorra",
        "violar", "violada", "chupamela",
    };

    public static readonly string[] Phrases =
    {
        "kill yourself", "i will kill you", "i'll kill you", "i will rape", "go die", "убью тебя", "я тебя убью",
        "тебя убьют", "убей себя", "сдохни", "изнасилую", "te voy a matar", "te mato", "matate",
        "suicidate",
    };
}
