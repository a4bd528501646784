// Stand-in for the LinqToCsv NuGet package (namespace LINQtoCSV), which is not served here.
// It holds only the members the project calls, written from those calls.
using System;

namespace LINQtoCSV
{
    /// <summary>How a CSV file is laid out and how strictly it is mapped onto the row type.</summary>
    public class CsvFileDescription
    {
        public char SeparatorChar { get; set; } = ',';

        // True: the first line names the columns, matched to members by name ignoring case.
        // False: the columns are the members in FieldIndex order.
        public bool FirstLineHasColumnNames { get; set; } = true;

        // True: only members marked [CsvColumn] are read. False: every public writable property and field.
        public bool EnforceCsvColumnAttribute { get; set; }

        // True: columns with no matching member are skipped. False: they are an error (FormatException).
        public bool IgnoreUnknownColumns { get; set; }
    }

    /// <summary>Marks a property or field as a CSV column.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class CsvColumnAttribute : Attribute
    {
        // Position of the column when the file has no header line; members without one come last.
        public int FieldIndex { get; set; } = int.MaxValue;

        // Column name in the header line; the member's own name when not set.
        public string Name { get; set; }

        // True: an empty field gives null (or the type's default). False: an empty field is an error.
        public bool CanBeNull { get; set; } = true;
    }
}
