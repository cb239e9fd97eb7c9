/*
 * Turns a .docx file of multiple-choice questions into an Excel workbook for download. OnPostAsync
 * checks the upload, buffers it and hands it to ParseWordDocument. The parser reads the non-empty
 * paragraph texts in order and groups them into QuestionBlock records, and each block becomes one
 * row beneath a fixed header. Read failures and an empty result are reported through ErrorMessage
 * on the same page instead of a file.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;

namespace CBT_Application.Pages.Questions
{
    public class WordConverterModel : PageModel
    {
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// wordFile is bound by parameter name from the posted form field.
        /// </summary>
        public async Task<IActionResult> OnPostAsync(IFormFile wordFile)
        {
            if (wordFile == null || wordFile.Length == 0)
            {
                ErrorMessage = "Please select a Word file.";
                return Page();
            }
            // Only the extension is tested; a renamed non-Word file fails when the Open XML reader
            // opens it, and the catch below reports that.
            if (!wordFile.FileName.EndsWith(".docx", System.StringComparison.OrdinalIgnoreCase))
            {
                ErrorMessage = "Only .docx files are supported.";
                return Page();
            }
            List<QuestionBlock> blocks;
            using (var stream = new MemoryStream())
            {
                await wordFile.CopyToAsync(stream);
                stream.Position = 0;
                try
                {
                    blocks = ParseWordDocument(stream);
                }
                catch (Exception)
                {
                    ErrorMessage = "The file could not be read as a Word document.";
                    return Page();
                }
            }
            if (!blocks.Any())
            {
                ErrorMessage = "No valid questions found. Check the format.";
                return Page();
            }
            // The header's column order must match the cell writes in the loop. Row 1 holds the
            // headers, so data starts at row 2; for example, three blocks fill rows 2 to 4.
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Questions");
            sheet.Cell(1, 1).Value = "Question";
            sheet.Cell(1, 2).Value = "OptionA";
            sheet.Cell(1, 3).Value = "OptionB";
            sheet.Cell(1, 4).Value = "OptionC";
            sheet.Cell(1, 5).Value = "OptionD";
            sheet.Cell(1, 6).Value = "CorrectAnswer";
            int row = 2;
            foreach (var block in blocks)
            {
                sheet.Cell(row, 1).Value = block.QuestionText;
                sheet.Cell(row, 2).Value = block.OptionA;
                sheet.Cell(row, 3).Value = block.OptionB;
                sheet.Cell(row, 4).Value = block.OptionC;
                sheet.Cell(row, 5).Value = block.OptionD;
                sheet.Cell(row, 6).Value = block.CorrectAnswer;
                row++;
            }
            using var outputStream = new MemoryStream();
            workbook.SaveAs(outputStream);
            outputStream.Position = 0;
            // ToArray copies the buffer, so the returned bytes outlive the disposal of the stream
            // when the method ends.
            return File(outputStream.ToArray(),
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                        "converted_questions.xlsx");
        }
        /// <summary>
        /// Opens the package read-only; a document with no body yields an empty list, which the
        /// caller reports as no valid questions.
        /// </summary>
        private List<QuestionBlock> ParseWordDocument(Stream stream)
        {
            var questions = new List<QuestionBlock>();
            using (var doc = WordprocessingDocument.Open(stream, false))
            {
                var body = doc.MainDocumentPart?.Document.Body;
                if (body == null) return questions;
                // Descendants also reaches paragraphs inside tables. Each text is trimmed and
                // blank ones are dropped, so empty lines never split or end a block.
                var paraTexts = body.Descendants<Paragraph>()
                    .Select(p => p.InnerText.Trim())
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .ToList();
                // current, questionLines and optionLines hold the block being built. They are
                // reset after each 'Correct ' line, and anything after the last such line is
                // discarded.
                QuestionBlock? current = null;
                var questionLines = new List<string>();
                var optionLines = new List<string>();
                foreach (var line in paraTexts)
                {
                    // The match is case-insensitive and needs the following space, so a paragraph
                    // reading just 'Correct' falls through to question text. Substring(8) drops
                    // the eight characters 'Correct ': 'Correct B' gives 'B', and 'Correct Answer:
                    // B' gives 'Answer: B'.
                    if (line.StartsWith("Correct ", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (current != null)
                        {
                            current.CorrectAnswer = line.Substring(8).Trim();
                            // Only the first four options are used. With fewer than four, every
                            // option column stays empty for that question.
                            if (optionLines.Count >= 4)
                            {
                                current.OptionA = optionLines[0];
                                current.OptionB = optionLines[1];
                                current.OptionC = optionLines[2];
                                current.OptionD = optionLines[3];
                            }
                            current.QuestionText = string.Join(" ", questionLines);
                            questions.Add(current);
                        }
                        // A 'Correct ' line with no open block, such as a second one in a row,
                        // adds nothing.
                        current = null;
                        questionLines.Clear();
                        optionLines.Clear();
                        continue;
                    }
                    // An option is a letter A to D in either case followed by a period: 'b. Paris'
                    // stores 'Paris', and a line like 'A.B.C rules' also counts. Options fill
                    // OptionA to OptionD in the order they appear, not by their letter.
                    if (line.Length >= 2 && line[1] == '.' &&
                        "ABCD".Contains(char.ToUpper(line[0])))
                    {
                        if (current == null) current = new QuestionBlock();
                        optionLines.Add(line.Substring(2).Trim());
                    }
                    else
                    {
                        // Any other line is question text; several such lines are joined with
                        // single spaces when the block closes.
                        if (current == null) current = new QuestionBlock();
                        questionLines.Add(line);
                    }
                }
            }
            return questions;
        }
    }
    /// <summary>
    /// Defaults are empty strings, so unset fields write empty cells rather than null.
    /// </summary>
    public class QuestionBlock
    {
        public string QuestionText { get; set; } = string.Empty;
        public string OptionA { get; set; } = string.Empty;
        public string OptionB { get; set; } = string.Empty;
        public string OptionC { get; set; } = string.Empty;
        public string OptionD { get; set; } = string.Empty;
        public string CorrectAnswer { get; set; } = string.Empty;
    }
}
