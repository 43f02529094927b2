/*
 * Picks the Chinese text for any of the three Chinese system languages and the English text for
 * every other language.
 */
using UnityEngine;

public static class CatProductionLocalization
{
    public static string Text(string chinese, string english)
    {
        SystemLanguage language = Application.systemLanguage;
        return language == SystemLanguage.Chinese || language == SystemLanguage.ChineseSimplified || language == SystemLanguage.ChineseTraditional ? chinese : english;
    }
}
