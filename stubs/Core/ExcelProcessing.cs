// Stand-in for the maker's Core library (Core.ExcelProcessing): reads and writes sheets with EPPlus by the
// [ColumnName] titles of a row class, called members only.
using System.ComponentModel;
using System.Reflection;
using Core.Extensions;
using OfficeOpenXml;

namespace Core.ExcelProcessing
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    public class ExcelImportResult
    {
        public uint TotalCount { get; set; }
        public uint AffectedCount { get; set; }
        public Dictionary<uint, Dictionary<string, string[]>> Errors { get; set; } = new();
    }

    internal static class ColumnNames
    {
        public static List<(PropertyInfo Property, string Name)> Of<TRow>() =>
            typeof(TRow).GetProperties()
                .Where(x => x.GetCustomAttribute<ColumnNameAttribute>() != null)
                .Select(x => (x, x.GetCustomAttribute<ColumnNameAttribute>()!.Name))
                .ToList();
    }
}

namespace Core.ExcelProcessing.Reading
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultTrimmingAttribute : Attribute
    {
    }

    public static class ExcelWorksheetExtensions
    {
        /// <summary>Rows under the header row, each with its sheet row number, columns found by their titles.</summary>
        public static IEnumerable<(uint RowNumber, T Row)> EnumerateRows<T>(this ExcelWorksheet worksheet) where T : new()
        {
            if (worksheet.Dimension == null)
                yield break;

            var end = worksheet.Dimension.End;
            var headers = new Dictionary<string, int>();
            for (var column = 1; column <= end.Column; column++)
                headers.TryAdd(worksheet.Cells[1, column].Text.Trim(), column);

            var columns = ColumnNames.Of<T>().Where(x => headers.ContainsKey(x.Name)).ToList();
            for (var rowNumber = 2; rowNumber <= end.Row; rowNumber++)
            {
                var row = new T();
                foreach (var (property, name) in columns)
                {
                    var text = worksheet.Cells[rowNumber, headers[name]].Text;
                    if (property.IsDefined(typeof(DefaultTrimmingAttribute)))
                        text = text.Trim();
                    if (text.Length > 0 || property.PropertyType == typeof(string))
                        property.SetValue(row, property.PropertyType == typeof(string)
                            ? text
                            : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text));
                }

                yield return ((uint)rowNumber, row);
            }
        }
    }
}

namespace Core.ExcelProcessing.Writing
{
    [AttributeUsage(AttributeTargets.Property)]
    public class FormattedDateTimeAttribute : Attribute
    {
    }

    public interface IExcelExporter<in TRequest>
    {
        Task<(string FileName, byte[] Content)> Export(TRequest request, object? argument = default, CancellationToken ct = default);
    }

    public abstract class BaseExcelExporter<TRequest, TRow> : IExcelExporter<TRequest>
    {
        protected abstract Task<IReadOnlyCollection<TRow>> GetRows(TRequest request, object? argument = default, CancellationToken ct = default);

        protected abstract Task<string> GetFileName(object? argument = default);

        /// <summary>Writes a sheet with the [ColumnName] titles as its header row and a row per element.</summary>
        public async Task<(string FileName, byte[] Content)> Export(TRequest request, object? argument = default, CancellationToken ct = default)
        {
            var rows = await GetRows(request, argument, ct);
            var columns = ColumnNames.Of<TRow>();
            using var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add(typeof(TRow).Name);
            for (var column = 0; column < columns.Count; column++)
                worksheet.Cells[1, column + 1].Value = columns[column].Name;

            var rowNumber = 2;
            foreach (var row in rows)
            {
                for (var column = 0; column < columns.Count; column++)
                {
                    var property = columns[column].Property;
                    var value = property.GetValue(row);
                    worksheet.Cells[rowNumber, column + 1].Value = value switch
                    {
                        DateTime date when property.IsDefined(typeof(FormattedDateTimeAttribute)) =>
                            date.ToString(Defaults.Default24HourDateTimeFormat),
                        Guid or Enum or DateTime => value.ToString(),
                        _ => value
                    };
                }
                rowNumber++;
            }

            return (await GetFileName(argument), package.GetAsByteArray());
        }
    }
}
