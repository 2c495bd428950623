/*
 * Lists every named value of an enum type T, either as one newline-terminated string or as a list
 * of strings. Each entry is either the name alone or the name followed by " - " and its integer
 * value.
 */
using System.Text;

namespace AlnoRex.Utils.Converters;

public static class EnumConverter
{
    public static string EnumToMultiLineString<T>(bool ids = true) where T : Enum
    {
        var stringBuilder = new StringBuilder();

        foreach (var value in Enum.GetValues(typeof(T)))
        {
            if (ids == true)
            {
                // For example, a member Red = 2 yields "Red - 2". The unboxing cast to int
                // requires T's underlying type to be int.
                stringBuilder.AppendLine(value.ToString() + " - " + ((int)value).ToString());
            }
            else
            {
                stringBuilder.AppendLine(value.ToString());
            }
        }

        return stringBuilder.ToString();
    }

    public static IList<string> EnumToList<T>(bool ids = true) where T : Enum
    {
        IList<string> names = [];
        foreach (var value in Enum.GetValues(typeof(T)))
        {
            if (ids == true)
            {
                names.Add(value.ToString() + " - " + ((int)value).ToString());
            }
            else
            {
                names.Add(value.ToString());
            }
        }
        return names;
    }

}
