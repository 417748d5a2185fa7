using System.Text;

namespace Shared.Base.Extensions;

public static class StringBuilderExtensions
{
    /// <summary>
    /// Removes every whole line (up to and including its '\n') from the start of the builder and
    /// returns them, each with its '\n'; an unfinished last line stays in the builder.
    /// </summary>
    public static List<string> TakeCompleteLines(this StringBuilder builder)
    {
        var lines = new List<string>();
        var text = builder.ToString();
        var end = text.LastIndexOf('\n');
        if (end < 0)
            return lines;

        builder.Remove(0, end + 1);
        foreach (var line in text[..end].Split('\n'))
            lines.Add(line + "\n");
        return lines;
    }
}
