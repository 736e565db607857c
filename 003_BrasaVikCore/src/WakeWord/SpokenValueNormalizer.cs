namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Spoken-value vocabulary (numbers and units) that parameterised voice commands are said with; these words
/// must be in the recognizer grammar for the values to be heard at all.
/// </summary>
public static class SpokenValueNormalizer
{
    private static readonly string[] ConversionWords =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
        "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety", "hundred", "thousand",
        "point", "percent", "minus", "and",
    ];

    public static IEnumerable<string> GetConversionWords() => ConversionWords;
}
