// Stand-in for the LinqToCsv NuGet package (namespace LINQtoCSV), which is not served here.
// It holds only the members the project calls, written from those calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace LINQtoCSV
{
    /// <summary>Reads CSV files into objects.</summary>
    public class CsvContext
    {
        /// <summary>
        /// Reads the file row by row while the result is enumerated (the file stays open until then).
        /// A malformed row, an unknown column or a value that does not convert throws FormatException
        /// from the enumeration, naming the file and line; the rows before it have already been returned.
        /// </summary>
        public IEnumerable<T> Read<T>(string fileName, CsvFileDescription fileDescription) where T : new()
        {
            if (fileName == null || fileDescription == null)
                throw new ArgumentNullException(fileName == null ? "fileName" : "fileDescription");
            return ReadRows<T>(fileName, fileDescription);
        }

        private static IEnumerable<T> ReadRows<T>(string fileName, CsvFileDescription description) where T : new()
        {
            List<Column> members = GetColumns(typeof(T), description.EnforceCsvColumnAttribute);
            List<Column> layout = null;         // file column i -> member, or null for a skipped column
            // ReadWrite sharing, so a file still open in a spreadsheet can be read.
            using (StreamReader reader = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8, true))
            {
                // The file is read as UTF-8 unless a byte order mark says otherwise, whatever
                // encoding the description names, whereas the package reads with the description's
                // TextEncoding.
                int line = 1;
                while (true)
                {
                    int recordLine = line;
                    List<string> fields = ReadRecord(reader, description.SeparatorChar, ref line, fileName);
                    if (fields == null)
                        yield break;
                    if (fields.Count == 1 && fields[0].Length == 0)
                        continue;               // blank line
                    if (layout == null)
                    {
                        if (description.FirstLineHasColumnNames)
                        {
                            layout = MapHeader(fields, members, description.IgnoreUnknownColumns, fileName, recordLine);
                            continue;
                        }
                        layout = members.OrderBy(m => m.FieldIndex).ToList();
                    }

                    object row = new T();       // boxed, so a struct T is filled too
                    for (int i = 0; i < Math.Max(layout.Count, fields.Count); i++)
                    {
                        // Every error in this stub is a FormatException thrown at the first bad
                        // row; the package throws its own LINQtoCSVException types instead and
                        // gathers data errors into an AggregatedException.
                        if (i >= layout.Count && fields[i].Length > 0 && !description.IgnoreUnknownColumns)
                            throw new FormatException(string.Format("{0}, line {1}: field {2} [{3}] is beyond the known columns", fileName, recordLine, i + 1, fields[i]));
                        if (i < layout.Count && layout[i] != null)
                            layout[i].Assign(row, i < fields.Count ? fields[i] : "", fileName, recordLine);
                    }
                    yield return (T)row;
                }
            }
        }

        /// <summary>Reads one record (which may span lines inside quotes); null at the end of the file.</summary>
        private static List<string> ReadRecord(TextReader reader, char separator, ref int line, string fileName)
        {
            if (reader.Peek() < 0)
                return null;
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            bool inQuotes = false;
            int startLine = line;
            while (true)
            {
                int c = reader.Read();
                if (inQuotes)
                {
                    if (c < 0)
                        throw new FormatException(string.Format("{0}, line {1}: a quoted field is not closed", fileName, startLine));
                    if (c == '\n')
                        line++;
                    if (c == '"' && reader.Peek() == '"')
                        field.Append((char)reader.Read());      // doubled quote
                    else if (c == '"')
                        inQuotes = false;
                    else
                        field.Append((char)c);
                }
                else if (c < 0 || c == separator || c == '\n' || c == '\r')
                {
                    fields.Add(quoted ? field.ToString() : field.ToString().Trim());
                    field.Clear();
                    quoted = false;
                    if (c == separator)
                        continue;
                    if (c == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    if (c >= 0)
                        line++;
                    return fields;
                }
                else if (c == '"' && !quoted && field.ToString().Trim().Length == 0)
                {
                    field.Clear();                              // opening quote, after blanks at most
                    quoted = inQuotes = true;
                }
                else
                    field.Append((char)c);
            }
        }

        private static List<Column> MapHeader(List<string> names, List<Column> members, bool ignoreUnknown, string fileName, int line)
        {
            List<Column> layout = new List<Column>();
            foreach (string name in names)
            {
                Column match = members.FirstOrDefault(m => !layout.Contains(m) && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
                if (match == null && name.Length > 0 && !ignoreUnknown)
                    throw new FormatException(string.Format("{0}, line {1}: unknown column [{2}]", fileName, line, name));
                layout.Add(match);
            }
            return layout;
        }

        private static List<Column> GetColumns(Type type, bool enforceAttribute)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            IEnumerable<MemberInfo> members = type.GetProperties(flags).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0).Cast<MemberInfo>()
                .Concat(type.GetFields(flags).Where(f => !f.IsInitOnly));
            List<Column> columns = new List<Column>();
            foreach (MemberInfo member in members)
            {
                CsvColumnAttribute attribute = (CsvColumnAttribute)Attribute.GetCustomAttribute(member, typeof(CsvColumnAttribute));
                if (attribute != null || !enforceAttribute)
                    columns.Add(new Column(member, attribute ?? new CsvColumnAttribute()));
            }
            return columns;
        }

        /// <summary>One property or field that a CSV column fills.</summary>
        private sealed class Column
        {
            private readonly MemberInfo member;
            private readonly Type type;             // the member's type, Nullable<> unwrapped
            private readonly bool nullable;         // a reference type or Nullable<>
            private readonly bool canBeNull;
            public readonly string Name;
            public readonly int FieldIndex;

            public Column(MemberInfo member, CsvColumnAttribute attribute)
            {
                this.member = member;
                Type declared = member is PropertyInfo ? ((PropertyInfo)member).PropertyType : ((FieldInfo)member).FieldType;
                type = Nullable.GetUnderlyingType(declared) ?? declared;
                nullable = !declared.IsValueType || type != declared;
                Name = string.IsNullOrEmpty(attribute.Name) ? member.Name : attribute.Name;
                FieldIndex = attribute.FieldIndex;
                canBeNull = attribute.CanBeNull;
            }

            public void Assign(object row, string text, string fileName, int line)
            {
                object value;
                if (text.Length == 0)
                {
                    if (!canBeNull)
                        throw new FormatException(string.Format("{0}, line {1}: column [{2}] is empty", fileName, line, Name));
                    value = nullable ? null : Activator.CreateInstance(type);
                }
                else
                {
                    try
                    {
                        value = Convert(text, type);
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException(string.Format("{0}, line {1}: column [{2}] value [{3}] cannot be read as {4}", fileName, line, Name, text, type.Name), ex);
                    }
                }
                if (member is PropertyInfo)
                    ((PropertyInfo)member).SetValue(row, value, null);
                else
                    ((FieldInfo)member).SetValue(row, value);
            }

            private static object Convert(string text, Type target)
            {
                if (target == typeof(string))
                    return text;
                if (target == typeof(bool))
                {
                    int k = Array.IndexOf(new[] { "false", "f", "no", "n", "0", "true", "t", "yes", "y", "1" }, text.ToLowerInvariant());
                    if (k < 0)
                        throw new FormatException("not a boolean");
                    return k >= 5;
                }
                if (target.IsEnum)
                    return Enum.Parse(target, text, true);
                // Numbers and dates convert with the invariant culture, not with the culture the
                // package takes from the description's FileCultureName.
                return System.Convert.ChangeType(text, target, CultureInfo.InvariantCulture);
            }
        }
    }
}
