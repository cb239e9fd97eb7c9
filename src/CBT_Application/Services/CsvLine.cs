using System.Text;

namespace CBT_Application.Services
{
    /// <summary>
    /// Splits one line of a CSV file into its fields, as spreadsheet tools write them:
    /// a field in double quotes may hold commas, and "" inside it stands for one quote.
    /// </summary>
    public static class CsvLine
    {
        public static string[] Split(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;

            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                // Inside quotes, "" becomes one quote, and the second quote is skipped.
                if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else if (c == '"' && (quoted || string.IsNullOrWhiteSpace(field.ToString())))
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }

            // The last field is always added, so an empty line gives one empty field and a
            // trailing comma gives a trailing empty field.
            fields.Add(field.ToString());
            return fields.ToArray();
        }
    }
}
