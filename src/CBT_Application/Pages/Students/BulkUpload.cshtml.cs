/*
 * Lets a user pick a class and upload a CSV or Excel list of first and last names, then creates
 * student records for that class in bulk; it also serves a sample template workbook. On post, the
 * handler checks its inputs and reads rows with the CSV or Excel reader, both of which pass each
 * row to AddRowIfValid. Inside a serializable transaction it then drops names already in the class
 * or repeated in the file, gives the remaining rows registration numbers that continue the highest
 * existing sequence for the prefix, and saves them together. Problems with single rows build up in
 * Errors, while Message and MessageType carry the one status line shown on the page. The prefix
 * starts from school initials computed in the constructor.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using System.Text;

namespace CBT_Application.Pages.Students
{
    public class BulkUploadModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;
        /// <summary>
        /// Set once in the constructor; falls back to "SCH" when there is no school row or the
        /// initials are shorter than two letters.
        /// </summary>
        private readonly string _schoolInitials;

        /// <summary>
        /// Skip reasons from both readers and from the duplicate filter; its count becomes
        /// FailedCount.
        /// </summary>
        public List<string> Errors { get; set; } = new();

        public BulkUploadModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
            // Runs a synchronous query each time the page model is constructed, so every GET and
            // POST makes this call.
            var school = _dbContext.Schools.FirstOrDefault();
            _schoolInitials = school != null ? GetInitials(school.SchoolName) : "SCH";
            // EPPlus needs a license context before any ExcelPackage is opened, both for reading
            // uploads and for building the template.
            ExcelPackage.LicenseContext = LicenseContext.NonCommercial;
        }

        [BindProperty]
        public IFormFile? ExcelFile { get; set; }

        [BindProperty]
        public int SelectedClassId { get; set; }

        public SelectList? ClassList { get; set; }
        public string? Message { get; set; }
        public string? MessageType { get; set; }
        public int ImportedCount { get; set; }
        public int FailedCount { get; set; }

        public async Task OnGetAsync()
        {
            await LoadClassesAsync();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Loaded first so the class dropdown is filled on every Page() return, including the
            // early error returns.
            await LoadClassesAsync();

            // 0 is the bound value when no class was chosen.
            if (SelectedClassId == 0)
            {
                SetError("Please select a class for the students.");
                return Page();
            }

            if (ExcelFile == null || ExcelFile.Length == 0)
            {
                SetError("Please select a file to upload.");
                return Page();
            }

            var extension = Path.GetExtension(ExcelFile.FileName).ToLowerInvariant();
            if (extension != ".xlsx" && extension != ".xls" && extension != ".csv")
            {
                SetError("Only Excel (.xlsx, .xls) and CSV files are allowed.");
                return Page();
            }

            var classItem = await _dbContext.Classes.FindAsync(SelectedClassId);
            if (classItem == null)
            {
                SetError("Selected class does not exist.");
                return Page();
            }

            var importRows = new List<ImportRow>();

            try
            {
                if (extension == ".csv")
                {
                    await ReadCsvRowsAsync(importRows);
                }
                else
                {
                    await ReadExcelRowsAsync(importRows);
                }

                // The readers report fatal problems, such as an empty file or missing headers,
                // through SetError; ??= keeps that message and uses the generic one only if no
                // reader set it.
                if (importRows.Count == 0)
                {
                    FailedCount = Errors.Count;
                    Message ??= "No valid students found in the file.";
                    MessageType = "error";
                    return Page();
                }

                // Serializable isolation puts the prefix scan, the duplicate check and the insert
                // in one transaction, so concurrent imports are not both handed the same next
                // number.
                await using var transaction = await _dbContext.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

                // Two-digit UTC year; for example, initials "GHS" in 2025 give the prefix "GHS25".
                var currentYear = DateTime.UtcNow.ToString("yy");
                var prefix = _schoolInitials + currentYear;

                // Searches across all classes, because the sequence belongs to the prefix and not
                // to a class.
                var existingRegistrationNumbers = await _dbContext.Students
                    .Where(s => s.RegistrationNumber != null && s.RegistrationNumber.StartsWith(prefix))
                    .Select(s => s.RegistrationNumber!)
                    .ToListAsync();

                var existingStudentNames = await _dbContext.Students
                    .Where(s => s.ClassId == classItem.Id)
                    .Select(s => new { s.FirstName, s.LastName })
                    .ToListAsync();

                // Case-insensitive set seeded with the class's existing names; Add returns false
                // for those and for any later repeat in the file, so the first occurrence in the
                // file is the one kept.
                var existingNameKeys = new HashSet<string>(
                    existingStudentNames.Select(x => BuildNameKey(x.FirstName, x.LastName)),
                    StringComparer.OrdinalIgnoreCase);

                var filteredRows = new List<ImportRow>();
                foreach (var row in importRows)
                {
                    // Keys ignore case and extra whitespace, so "  mary  ann" plus "Lee" matches
                    // "Mary Ann" plus "LEE".
                    var nameKey = BuildNameKey(row.FirstName, row.LastName);
                    if (!existingNameKeys.Add(nameKey))
                    {
                        Errors.Add($"Line/row {row.SourceLine}: {row.FirstName} {row.LastName} already exists in the selected class or is repeated in the file. Skipped.");
                        continue;
                    }

                    filteredRows.Add(row);
                }

                if (filteredRows.Count == 0)
                {
                    FailedCount = Errors.Count;
                    Message = "No new students found in the file.";
                    MessageType = "warning";
                    return Page();
                }

                // Highest parsed suffix plus one: if GHS25001 and GHS25007 exist, the next is 8;
                // with none, the sequence starts at 1.
                var nextNumber = existingRegistrationNumbers
                    .Select(number => ParseSequence(number, prefix))
                    .DefaultIfEmpty(0)
                    .Max() + 1;

                var studentsToAdd = new List<Student>();
                foreach (var row in filteredRows)
                {
                    // D3 pads to at least three digits, so 8 gives "GHS25008"; above 999 the
                    // number simply grows, as in "GHS251000", which ParseSequence still reads.
                    var registrationNumber = prefix + nextNumber.ToString("D3");
                    nextNumber++;

                    // The initial password is the BCrypt hash of the student's own registration
                    // number.
                    studentsToAdd.Add(new Student
                    {
                        RegistrationNumber = registrationNumber,
                        FirstName = row.FirstName,
                        LastName = row.LastName,
                        ClassId = classItem.Id,
                        Password = BCrypt.Net.BCrypt.HashPassword(registrationNumber),
                        CreatedAt = DateTime.UtcNow,
                        ImagePath = null
                    });
                }

                _dbContext.Students.AddRange(studentsToAdd);
                // All rows are saved in one call; if it throws, the transaction is disposed
                // without a commit, so no rows from this upload remain and the DbUpdateException
                // handler reports the error.
                await _dbContext.SaveChangesAsync();
                await transaction.CommitAsync();

                ImportedCount = studentsToAdd.Count;
                FailedCount = Errors.Count;
                Message = $"Successfully imported {ImportedCount} students.";

                if (FailedCount > 0)
                {
                    Message += $" {FailedCount} entries failed.";
                    MessageType = "warning";
                }
                else
                {
                    MessageType = "success";
                }
            }
            catch (DbUpdateException ex)
            {
                // The inner exception usually carries the database provider's message.
                Message = $"The import could not be completed: {(ex.InnerException ?? ex).Message} Please try again.";
                MessageType = "error";
            }
            catch (Exception ex)
            {
                // This also replaces any message a reader had set before the exception.
                Message = $"Error processing file: {ex.Message}";
                MessageType = "error";
            }

            return Page();
        }

        private async Task ReadCsvRowsAsync(List<ImportRow> importRows)
        {
            using var stream = ExcelFile!.OpenReadStream();
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var headerLine = await reader.ReadLineAsync();

            if (string.IsNullOrWhiteSpace(headerLine))
            {
                SetError("The CSV file is empty.");
                return;
            }

            var headers = CsvLine.Split(headerLine)
                .Select(h => h.Trim().Trim('\uFEFF').ToLowerInvariant())
                .ToArray();

            // Names must match exactly after lowercasing: "First Name" matches, "First_Name" does
            // not.
            var firstNameIndex = Array.FindIndex(headers, h => h == "firstname" || h == "first name");
            var lastNameIndex = Array.FindIndex(headers, h => h == "lastname" || h == "last name");

            if (firstNameIndex == -1 || lastNameIndex == -1)
            {
                SetError("CSV must contain columns: FirstName and LastName.");
                return;
            }

            // Blank lines still advance the counter, so reported numbers match the file's lines.
            var lineNumber = 1;
            while (!reader.EndOfStream)
            {
                lineNumber++;
                var line = await reader.ReadLineAsync();
                if (string.IsNullOrWhiteSpace(line)) continue;

                var values = CsvLine.Split(line).Select(v => v.Trim()).ToArray();
                // With the name columns at indexes 0 and 2, a line needs at least three values.
                var maxIndex = Math.Max(firstNameIndex, lastNameIndex);

                if (values.Length <= maxIndex)
                {
                    Errors.Add($"Line {lineNumber}: Not enough columns. Skipped.");
                    continue;
                }

                AddRowIfValid(importRows, values[firstNameIndex], values[lastNameIndex], lineNumber);
            }
        }

        private async Task ReadExcelRowsAsync(List<ImportRow> importRows)
        {
            // The upload is copied into memory and rewound so the package reads it from the start.
            using var stream = new MemoryStream();
            await ExcelFile!.CopyToAsync(stream);
            stream.Position = 0;

            using var package = new ExcelPackage(stream);
            // Only the first worksheet is read.
            var worksheet = package.Workbook.Worksheets[0];

            if (worksheet == null || worksheet.Dimension == null)
            {
                SetError("The Excel file is empty or invalid.");
                return;
            }

            var headers = new List<string>();
            // Headers come from sheet row 1; cell columns are 1-based, hence the +1 when reading
            // cells below.
            for (int col = 1; col <= worksheet.Dimension.Columns; col++)
            {
                var header = (worksheet.Cells[1, col].Text ?? string.Empty).Trim().ToLowerInvariant();
                headers.Add(header);
            }

            var firstNameIndex = headers.FindIndex(h => h == "firstname" || h == "first name");
            var lastNameIndex = headers.FindIndex(h => h == "lastname" || h == "last name");

            if (firstNameIndex == -1 || lastNameIndex == -1)
            {
                SetError("Excel must contain columns: FirstName and LastName.");
                return;
            }

            // Rows with both names blank are skipped without an error; a row with only one name
            // reaches AddRowIfValid and is reported by its sheet row number.
            for (int row = 2; row <= worksheet.Dimension.Rows; row++)
            {
                var firstName = worksheet.Cells[row, firstNameIndex + 1].Text?.Trim() ?? string.Empty;
                var lastName = worksheet.Cells[row, lastNameIndex + 1].Text?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
                {
                    continue;
                }

                AddRowIfValid(importRows, firstName, lastName, row);
            }
        }

        /// <summary>
        /// Shared by both readers; the CSV path trims before calling this, the Excel path trims
        /// too, and this trims again.
        /// </summary>
        private void AddRowIfValid(List<ImportRow> importRows, string firstName, string lastName, int sourceLine)
        {
            firstName = firstName.Trim();
            lastName = lastName.Trim();

            if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
            {
                Errors.Add($"Line/row {sourceLine}: FirstName and LastName are required. Skipped.");
                return;
            }

            importRows.Add(new ImportRow
            {
                FirstName = firstName,
                LastName = lastName,
                SourceLine = sourceLine
            });
        }

        /// <summary>
        /// With the prefix "GHS25", "GHS25012" gives 12, while "GHS25A1" or a number with another
        /// prefix gives 0.
        /// </summary>
        private static int ParseSequence(string registrationNumber, string prefix)
        {
            if (!registrationNumber.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            var suffix = registrationNumber.Substring(prefix.Length);
            return int.TryParse(suffix, out var value) ? value : 0;
        }

        private static string BuildNameKey(string firstName, string lastName)
        {
            var normalizedFirstName = NormalizeNamePart(firstName);
            var normalizedLastName = NormalizeNamePart(lastName);
            return normalizedFirstName + "|" + normalizedLastName;
        }

        /// <summary>
        /// Null becomes empty, and runs of spaces, tabs or newlines collapse to a single space
        /// before upper-casing.
        /// </summary>
        private static string NormalizeNamePart(string? value)
        {
            return string.Join(" ", (value ?? string.Empty)
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                .ToUpperInvariant();
        }

        private async Task LoadClassesAsync()
        {
            var classes = await _dbContext.Classes
                .OrderBy(c => c.ClassName)
                .ToListAsync();

            // Option values are class Ids, which bind back to SelectedClassId.
            ClassList = new SelectList(classes, "Id", "ClassName");
        }

        private void SetError(string message)
        {
            Message = message;
            MessageType = "error";
        }

        /// <summary>
        /// One accepted row, with the line or row number it came from, kept for duplicate messages.
        /// </summary>
        private sealed class ImportRow
        {
            public int SourceLine { get; init; }
            public string FirstName { get; init; } = string.Empty;
            public string LastName { get; init; } = string.Empty;
        }

        /// <summary>
        /// "Green Hill School" gives "GHS"; a single word such as "Academy" gives "A", which is too
        /// short, so "SCH" is used.
        /// </summary>
        private static string GetInitials(string schoolName)
        {
            var words = schoolName.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var initials = string.Concat(words.Select(word => char.ToUpperInvariant(word[0])));
            return initials.Length >= 2 ? initials : "SCH";
        }

        /// <summary>
        /// Razor Pages runs this for the "DownloadTemplate" handler; its headers match the names
        /// both readers accept.
        /// </summary>
        public IActionResult OnGetDownloadTemplate()
        {
            // The stream is not disposed here because the File result writes it out and disposes
            // it after the handler returns.
            var stream = new MemoryStream();
            using (var package = new ExcelPackage(stream))
            {
                var worksheet = package.Workbook.Worksheets.Add("Students");
                
                // Headers
                worksheet.Cells[1, 1].Value = "FirstName";
                worksheet.Cells[1, 2].Value = "LastName";
                
                // Sample Data
                worksheet.Cells[2, 1].Value = "John";
                worksheet.Cells[2, 2].Value = "Doe";
                worksheet.Cells[3, 1].Value = "Jane";
                worksheet.Cells[3, 2].Value = "Smith";
                worksheet.Cells[4, 1].Value = "Michael";
                worksheet.Cells[4, 2].Value = "Johnson";
                
                // Style headers
                using (var range = worksheet.Cells[1, 1, 1, 2])
                {
                    range.Style.Font.Bold = true;
                    range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                }

                worksheet.Cells.AutoFitColumns();
                package.Save();
            }

            // Rewound after Save so the response starts at the first byte.
            stream.Position = 0;
            return File(stream, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Student_Import_Template.xlsx");
        }
    }
}
