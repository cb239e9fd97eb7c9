/*
 * Imports exam questions for one chosen class, subject and question type from an uploaded CSV or
 * spreadsheet file. A GET fills the class and type dropdowns and leaves the subject list empty,
 * and the subjects handler returns a class's subjects as JSON so the page can load them later. A
 * POST checks the form, finds columns by header name and checks each row. It numbers accepted rows
 * after the highest existing number for that subject and type, saves them in one batch, and
 * reports counts and per-row errors. A separate GET handler builds a downloadable template whose
 * headers match the names the importer looks for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;

namespace CBT_Application.Pages.Questions
{
    /// <summary>
    /// Razor page model: the bound properties carry the form's selections and file into
    /// OnPostAsync, and the other public properties carry feedback back to the view.
    /// </summary>
    public class BulkUploadModel : PageModel
    {
        /// <summary>
        /// The single database context that every handler uses for lookups and for the final
        /// insert.
        /// </summary>
        private readonly ApplicationDbContext _dbContext;

        public BulkUploadModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
            // Sets the OfficeOpenXml license context on each construction, before the post or
            // template handlers open any ExcelPackage.
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
        }

        /// <summary>
        /// Zero means nothing was selected, and OnPostAsync rejects that before touching the file.
        /// </summary>
        [BindProperty]
        public int ClassId { get; set; }

        [BindProperty]
        public int SubjectId { get; set; }

        /// <summary>
        /// Only the exact value "Objective" triggers the option and answer checks; any other
        /// non-empty value stores the question with null options and a null answer.
        /// </summary>
        [BindProperty]
        public string QuestionType { get; set; } = "Objective";

        [BindProperty]
        public IFormFile ExcelFile { get; set; }

        /// <summary>
        /// Rebuilt on every request: by OnGetAsync for a fresh form, and by PopulateDropdownsAsync
        /// on post so the chosen values stay selected.
        /// </summary>
        public SelectList ClassList { get; set; }
        public SelectList SubjectList { get; set; }
        public SelectList TypeList { get; set; }
        
        // UI Feedback
        public string Message { get; set; }
        public string MessageType { get; set; } // "success", "error", "warning"
        /// <summary>
        /// Set only when at least one question was saved; FailedCount then equals the number of
        /// per-row error messages.
        /// </summary>
        public int ImportedCount { get; set; }
        public int FailedCount { get; set; }
        /// <summary>
        /// Holds entries of the form "Line N: ..." for CSV or "Row N: ..." for spreadsheets, and is
        /// replaced by the local error list once parsing reaches the end.
        /// </summary>
        public List<string> Errors { get; set; } = new();

        /// <summary>
        /// Starts with an empty subject list because no class is chosen yet; OnGetSubjects supplies
        /// the subjects once a class is picked.
        /// </summary>
        public async Task OnGetAsync()
        {
            var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName");
            SubjectList = new SelectList(Enumerable.Empty<Subject>(), "Id", "SubjectName");
            TypeList = new SelectList(new[] 
            { 
                new { Value = "Objective", Text = "Objective" },
                new { Value = "Theory", Text = "Theory" }
            }, "Value", "Text");
        }

        /// <summary>
        /// Razor Pages routes this as the "Subjects" GET handler. It returns an array of objects
        /// with lowercase id and name, sorted by name, or an empty array for a class with no
        /// subjects.
        /// </summary>
        public async Task<JsonResult> OnGetSubjects(int classId)
        {
            var subjects = await _dbContext.Subjects
                .Where(s => s.ClassId == classId)
                .OrderBy(s => s.SubjectName)
                .Select(s => new { id = s.Id, name = s.SubjectName })
                .ToListAsync();
            return new JsonResult(subjects);
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, each setting Message and
        /// MessageType and re-rendering the page. Nothing is saved unless parsing finishes with at
        /// least one valid row.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            // Runs first so every early return Page() below still has its dropdowns, with the
            // posted class, subject and type preselected.
            await PopulateDropdownsAsync();

            // Validate inputs
            if (ClassId == 0)
            {
                Message = "Please select a class.";
                MessageType = "error";
                return Page();
            }

            if (SubjectId == 0)
            {
                Message = "Please select a subject.";
                MessageType = "error";
                return Page();
            }

            if (string.IsNullOrEmpty(QuestionType))
            {
                Message = "Please select a question type.";
                MessageType = "error";
                return Page();
            }

            if (ExcelFile == null || ExcelFile.Length == 0)
            {
                Message = "Please select a file to upload.";
                MessageType = "error";
                return Page();
            }

            // Validate file type
            var extension = Path.GetExtension(ExcelFile.FileName).ToLower();
            // The check uses only the lower-cased file name, so "Q.XLSX" passes, and anything
            // other than .csv goes to the spreadsheet branch.
            if (extension != ".xlsx" && extension != ".xls" && extension != ".csv")
            {
                Message = "Only Excel (.xlsx, .xls) and CSV files are allowed.";
                MessageType = "error";
                return Page();
            }

            var questions = new List<Question>();
            var errors = new List<string>();

            // Numbering continues from the subject's highest number for this type: with an
            // existing maximum of 7 the first imported row gets 8, and with none the nullable max
            // is null, so 0 + 1 gives 1. Any exception from reading, parsing or saving lands in
            // the catch below.
            try
            {
                // Get the next question number for this subject and type
                var nextNumber = (await _dbContext.Questions
                    .Where(q => q.SubjectId == SubjectId && q.QuestionType == QuestionType)
                    .MaxAsync(q => (int?)q.QuestionNumber) ?? 0) + 1;

                if (extension == ".csv")
                {
                    // Reads the upload as UTF-8 text one line at a time; the first line must be
                    // the header.
                    using var reader = new StreamReader(ExcelFile.OpenReadStream(), System.Text.Encoding.UTF8);
                    
                    // Read header line
                    var headerLine = await reader.ReadLineAsync();
                    if (string.IsNullOrEmpty(headerLine))
                    {
                        Message = "The CSV file is empty.";
                        MessageType = "error";
                        return Page();
                    }

                    // Parse header to find column indices
                    var headers = CsvLine.Split(headerLine).Select(h => h.Trim().ToLower()).ToArray();
                    // Headers are trimmed and lower-cased before matching, so "Question", "
                    // QUESTION " and "QuestionText" all match, while "Option A" with a space does
                    // not. FindIndex gives -1 for a missing column and the first index when a
                    // header appears twice.
                    int textIndex = Array.FindIndex(headers, h => h == "question" || h == "questiontext" || h == "text");
                    int optAIndex = Array.FindIndex(headers, h => h == "optiona" || h == "a");
                    int optBIndex = Array.FindIndex(headers, h => h == "optionb" || h == "b");
                    int optCIndex = Array.FindIndex(headers, h => h == "optionc" || h == "c");
                    int optDIndex = Array.FindIndex(headers, h => h == "optiond" || h == "d");
                    int correctIndex = Array.FindIndex(headers, h => h == "correctanswer" || h == "correct");

                    // Only the question column is required here; missing option or answer columns
                    // read as empty strings and are caught later by the per-row objective checks.
                    if (textIndex == -1)
                    {
                        Message = "CSV must contain a 'Question' column.";
                        MessageType = "error";
                        return Page();
                    }

                    int lineNumber = 1;
                    while (!reader.EndOfStream)
                    {
                        lineNumber++;
                        var line = await reader.ReadLineAsync();
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        var parts = CsvLine.Split(line).Select(p => p.Trim()).ToArray();
                        
                        // A row shorter than the question column cannot supply text: with the
                        // question in the third column, a two-field row is skipped here.
                        if (parts.Length < textIndex + 1)
                        {
                            errors.Add($"Line {lineNumber}: Not enough columns. Skipped.");
                            continue;
                        }

                        string questionText = parts[textIndex].Trim();
                        string optA = optAIndex >= 0 && optAIndex < parts.Length ? parts[optAIndex].Trim() : "";
                        string optB = optBIndex >= 0 && optBIndex < parts.Length ? parts[optBIndex].Trim() : "";
                        string optC = optCIndex >= 0 && optCIndex < parts.Length ? parts[optCIndex].Trim() : "";
                        string optD = optDIndex >= 0 && optDIndex < parts.Length ? parts[optDIndex].Trim() : "";
                        // The answer is upper-cased, so "c" is accepted as "C".
                        string correct = correctIndex >= 0 && correctIndex < parts.Length ? parts[correctIndex].Trim().ToUpper() : "";

                        // Unlike the spreadsheet branch, an empty question in CSV is logged as an
                        // error instead of being skipped silently.
                        if (string.IsNullOrEmpty(questionText))
                        {
                            errors.Add($"Line {lineNumber}: Question text is empty. Skipped.");
                            continue;
                        }

                        // Validate for objective questions
                        if (QuestionType == "Objective")
                        {
                            // All four options must be non-empty after trimming; a failing line is
                            // logged and skipped without using up a question number.
                            if (string.IsNullOrEmpty(optA) || string.IsNullOrEmpty(optB) || 
                                string.IsNullOrEmpty(optC) || string.IsNullOrEmpty(optD))
                            {
                                errors.Add($"Line {lineNumber}: All options are required for objective questions.");
                                continue;
                            }
                            // Accepts exactly one letter from A to D: "" fails the empty check,
                            // "AB" fails the length check, and "E" fails the containment check.
                            if (string.IsNullOrEmpty(correct) || correct.Length > 1 || !"ABCD".Contains(correct))
                            {
                                errors.Add($"Line {lineNumber}: Correct answer must be A, B, C, or D.");
                                continue;
                            }
                        }

                        // Non-objective rows keep only the text; their option and answer fields
                        // are stored as null even when the file has values in those columns.
                        var question = new Question
                        {
                            SubjectId = SubjectId,
                            QuestionType = QuestionType,
                            QuestionText = questionText,
                            OptionA = QuestionType == "Objective" ? optA : null,
                            OptionB = QuestionType == "Objective" ? optB : null,
                            OptionC = QuestionType == "Objective" ? optC : null,
                            OptionD = QuestionType == "Objective" ? optD : null,
                            CorrectAnswer = QuestionType == "Objective" ? correct : null,
                            QuestionNumber = nextNumber,
                            CreatedAt = DateTime.UtcNow
                        };

                        questions.Add(question);
                        // Advanced only for accepted rows, so numbers stay consecutive across
                        // skipped lines.
                        nextNumber++;
                    }
                }
                else
                {
                    // Copies the upload into memory and rewinds it so OfficeOpenXml reads the
                    // whole package from offset zero.
                    using var stream = new MemoryStream();
                    await ExcelFile.CopyToAsync(stream);
                    stream.Position = 0;

                    using var package = new ExcelPackage(stream);
                    // Only the first worksheet is read; any other sheets are ignored.
                    var worksheet = package.Workbook.Worksheets[0];

                    // Dimension is null when the sheet has no used cells, which is how a blank
                    // workbook is detected.
                    if (worksheet == null || worksheet.Dimension == null)
                    {
                        Message = "The Excel file is empty or invalid.";
                        MessageType = "error";
                        return Page();
                    }

                    // Find column indices based on headers in row 1
                    var headers = new List<string>();
                    // Reads row 1 up to the last used column into a zero-based list, so a header
                    // found at list index i lives in sheet column i + 1.
                    for (int col = 1; col <= worksheet.Dimension.Columns; col++)
                    {
                        var headerText = worksheet.Cells[1, col].Text?.Trim().ToLower() ?? "";
                        headers.Add(headerText);
                    }

                    int textIndex = headers.FindIndex(h => h == "question" || h == "questiontext" || h == "text");
                    int optAIndex = headers.FindIndex(h => h == "optiona" || h == "a");
                    int optBIndex = headers.FindIndex(h => h == "optionb" || h == "b");
                    int optCIndex = headers.FindIndex(h => h == "optionc" || h == "c");
                    int optDIndex = headers.FindIndex(h => h == "optiond" || h == "d");
                    int correctIndex = headers.FindIndex(h => h == "correctanswer" || h == "correct");

                    if (textIndex == -1)
                    {
                        Message = "Excel must contain a 'Question' column.";
                        MessageType = "error";
                        return Page();
                    }

                    // Data runs from row 2 through the last used row, and error messages use this
                    // sheet row number, which matches what the user sees in the spreadsheet.
                    for (int row = 2; row <= worksheet.Dimension.Rows; row++)
                    {
                        // Cell Text is the displayed text, so a numeric option such as 4 is read
                        // as "4"; a missing column yields "".
                        string questionText = worksheet.Cells[row, textIndex + 1].Text?.Trim() ?? "";
                        string optA = optAIndex >= 0 ? worksheet.Cells[row, optAIndex + 1].Text?.Trim() ?? "" : "";
                        string optB = optBIndex >= 0 ? worksheet.Cells[row, optBIndex + 1].Text?.Trim() ?? "" : "";
                        string optC = optCIndex >= 0 ? worksheet.Cells[row, optCIndex + 1].Text?.Trim() ?? "" : "";
                        string optD = optDIndex >= 0 ? worksheet.Cells[row, optDIndex + 1].Text?.Trim() ?? "" : "";
                        string correct = correctIndex >= 0 ? worksheet.Cells[row, correctIndex + 1].Text?.Trim().ToUpper() ?? "" : "";

                        // Skip empty rows
                        if (string.IsNullOrEmpty(questionText)) continue;

                        // Validate for objective questions
                        if (QuestionType == "Objective")
                        {
                            // Same rules as the CSV branch: objective questions need four
                            // non-empty options and a single letter from A to D, and a failing row
                            // is logged and skipped.
                            if (string.IsNullOrEmpty(optA) || string.IsNullOrEmpty(optB) || 
                                string.IsNullOrEmpty(optC) || string.IsNullOrEmpty(optD))
                            {
                                errors.Add($"Row {row}: All options are required for objective questions.");
                                continue;
                            }
                            if (string.IsNullOrEmpty(correct) || correct.Length > 1 || !"ABCD".Contains(correct))
                            {
                                errors.Add($"Row {row}: Correct answer must be A, B, C, or D.");
                                continue;
                            }
                        }

                        var question = new Question
                        {
                            SubjectId = SubjectId,
                            QuestionType = QuestionType,
                            QuestionText = questionText,
                            OptionA = QuestionType == "Objective" ? optA : null,
                            OptionB = QuestionType == "Objective" ? optB : null,
                            OptionC = QuestionType == "Objective" ? optC : null,
                            OptionD = QuestionType == "Objective" ? optD : null,
                            CorrectAnswer = QuestionType == "Objective" ? correct : null,
                            QuestionNumber = nextNumber,
                            CreatedAt = DateTime.UtcNow
                        };

                        questions.Add(question);
                        // Spreadsheet rows use the same numbering counter as the CSV branch, again
                        // with no gaps for skipped rows.
                        nextNumber++;
                    }
                }

                // The whole batch goes in one SaveChangesAsync call; if that throws, the catch
                // reports the error and ImportedCount stays zero.
                if (questions.Any())
                {
                    _dbContext.Questions.AddRange(questions);
                    await _dbContext.SaveChangesAsync();

                    ImportedCount = questions.Count;
                    // Mixed results give a warning: 10 saved rows and 2 rejected rows produce
                    // "Successfully imported 10 questions. 2 rows failed." with MessageType
                    // "warning".
                    FailedCount = errors.Count;
                    Errors = errors;
                    Message = $"Successfully imported {ImportedCount} questions.";
                    if (FailedCount > 0)
                    {
                        Message += $" {FailedCount} rows failed.";
                        MessageType = "warning";
                    }
                    else
                    {
                        MessageType = "success";
                    }
                }
                else
                {
                    // Reached when every row was blank or rejected; the row errors are still shown
                    // so the user can see why.
                    Message = "No valid questions found in the file.";
                    MessageType = "error";
                    Errors = errors;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and Errors and the counts keep their
                // earlier values, which are the empty defaults if the exception came before the
                // summary was filled in.
                Message = "Error processing file: " + ex.Message;
                MessageType = "error";
            }

            // Always re-renders this page instead of redirecting, so the feedback properties reach
            // the view.
            return Page();
        }

        /// <summary>
        /// Unlike OnGetAsync, this loads the subjects of the posted ClassId and passes the posted
        /// values as the selected items.
        /// </summary>
        private async Task PopulateDropdownsAsync()
        {
            var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName", ClassId);

            var subjects = await _dbContext.Subjects
                .Where(s => s.ClassId == ClassId)
                .OrderBy(s => s.SubjectName)
                .ToListAsync();
            SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);

            TypeList = new SelectList(new[] 
            { 
                new { Value = "Objective", Text = "Objective" },
                new { Value = "Theory", Text = "Theory" }
            }, "Value", "Text", QuestionType);
        }
        
        /// <summary>
        /// Download template file for bulk upload
        /// </summary>
        public IActionResult OnGetDownloadTemplate()
        {
            // The stream is not disposed here because the returned file result writes it out after
            // this method returns.
            var stream = new MemoryStream();
            using (var package = new ExcelPackage(stream))
            {
                // Builds a sheet whose header texts lower-case to the exact names the importer
                // matches: "question", "optiona" to "optiond", and "correctanswer".
                var worksheet = package.Workbook.Worksheets.Add("Questions");
                
                // Headers
                worksheet.Cells[1, 1].Value = "Question";
                worksheet.Cells[1, 2].Value = "OptionA";
                worksheet.Cells[1, 3].Value = "OptionB";
                worksheet.Cells[1, 4].Value = "OptionC";
                worksheet.Cells[1, 5].Value = "OptionD";
                worksheet.Cells[1, 6].Value = "CorrectAnswer";
                
                // Style headers
                using (var range = worksheet.Cells[1, 1, 1, 6])
                {
                    // The bold grey styling on A1:F1 is cosmetic; the importer reads only the
                    // header text.
                    range.Style.Font.Bold = true;
                    range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                }
                
                // Sample row 1 - Objective
                worksheet.Cells[2, 1].Value = "What is 2 + 2?";
                // Sample objective row with options 2, 3, 4 and 5 and answer C, which selects the
                // third option, "4".
                worksheet.Cells[2, 2].Value = "2";
                worksheet.Cells[2, 3].Value = "3";
                worksheet.Cells[2, 4].Value = "4";
                worksheet.Cells[2, 5].Value = "5";
                worksheet.Cells[2, 6].Value = "C";
                
                // Sample row 2 - Theory
                worksheet.Cells[3, 1].Value = "Define a noun and give three examples.";
                // Sample theory row with empty option and answer cells; importing it under the
                // Objective type would be rejected for missing options.
                worksheet.Cells[3, 2].Value = "";
                worksheet.Cells[3, 3].Value = "";
                worksheet.Cells[3, 4].Value = "";
                worksheet.Cells[3, 5].Value = "";
                worksheet.Cells[3, 6].Value = "";
                
                // Sizes the columns to their content, after which Save writes the package into the
                // memory stream.
                worksheet.Cells.AutoFitColumns();
                package.Save();
            }
            
            // Save leaves the position at the end of the data, so the stream is rewound for the
            // response to read it from the start.
            stream.Position = 0;
            var fileName = "Question_Import_Template.xlsx";
            // Returned with the .xlsx content type and a fixed file name, so the browser downloads
            // it as an attachment.
            return File(stream, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }
    }
}
