/*
 * Attaches images to existing questions from an uploaded ZIP archive, matching each image file's
 * numeric name to a question number within one subject and question type. A GET fills the class
 * dropdown and leaves subjects empty, and the page then fetches subjects per class as JSON through
 * the Subjects handler. The POST validates the form and loads the matching questions as tracked
 * entities. It copies each accepted image into wwwroot/uploads/questions under a fresh name,
 * repoints the question, saves once, and only then deletes the images the questions used to point
 * at. Per-entry outcomes collect in Errors and SuccessList for the page to show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Questions
{
    public class ImageUploadModel : PageModel
    {
        /// <summary>
        /// Per-request database context; the questions loaded in OnPostAsync stay tracked by it, so
        /// setting ImagePath on them is persisted by the single SaveChangesAsync call.
        /// </summary>
        private readonly ApplicationDbContext _dbContext;

        public ImageUploadModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Bound from the posted form; with no selection the value stays at its default of 0, which
        /// OnPostAsync rejects.
        /// </summary>
        [BindProperty]
        public int ClassId { get; set; }

        [BindProperty]
        public int SubjectId { get; set; }

        [BindProperty]
        public string QuestionType { get; set; } = "Objective";

        /// <summary>
        /// Null when the form posted no file; OnPostAsync treats null and zero length the same way.
        /// </summary>
        [BindProperty]
        public IFormFile? ZipFile { get; set; }

        /// <summary>
        /// Assigned by OnGetAsync or PopulateDropdownsAsync before the page renders, so the
        /// null-forgiving initial value only covers construction.
        /// </summary>
        public SelectList ClassList { get; set; } = null!;
        public SelectList SubjectList { get; set; } = null!;
        public SelectList TypeList { get; set; } = null!;

        public string? Message { get; set; }
        public string? MessageType { get; set; }
        /// <summary>
        /// Set only after the whole archive has been walked; if an exception ends processing they
        /// stay 0 even though some entries may already have been handled.
        /// </summary>
        public int UploadedCount { get; set; } = 0;
        public int FailedCount { get; set; } = 0;

        public List<string> Errors { get; set; } = new List<string>();
        public List<string> SuccessList { get; set; } = new List<string>();

        /// <summary>
        /// Subjects start empty because they depend on the chosen class, and the page fills them
        /// through OnGetSubjectsAsync.
        /// </summary>
        public async Task OnGetAsync()
        {
            var classes = await _dbContext.Classes.AsNoTracking().OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName");

            SubjectList = new SelectList(Enumerable.Empty<Subject>(), "Id", "SubjectName");

            TypeList = new SelectList(new[] { new { Value = "Objective", Text = "Objective" }, new { Value = "Theory", Text = "Theory" } }, "Value", "Text", QuestionType);
        }

        /// <summary>
        /// Runs for GET requests with handler=Subjects; it returns lowercase id/name pairs, and an
        /// unknown class id yields an empty JSON array.
        /// </summary>
        public async Task<JsonResult> OnGetSubjectsAsync(int classId)
        {
            var subjects = await _dbContext.Subjects.Where(s => s.ClassId == classId).AsNoTracking()
                .OrderBy(s => s.SubjectName)
                .Select(s => new { id = s.Id, name = s.SubjectName })
                .ToListAsync();
            return new JsonResult(subjects);
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Re-populate dropdowns immediately to prevent null list errors on refresh/failure
            await PopulateDropdownsAsync();

            // Each failed check returns the page at once, with the dropdowns already rebuilt from
            // the posted values; the order only decides which message shows.
            if (ClassId == 0)
            {
                Message = "Please select a valid target class.";
                MessageType = "danger";
                return Page();
            }

            if (SubjectId == 0)
            {
                Message = "Please select a valid subject category.";
                MessageType = "danger";
                return Page();
            }

            if (string.IsNullOrEmpty(QuestionType))
            {
                Message = "Please select a question style type.";
                MessageType = "danger";
                return Page();
            }

            if (ZipFile == null || ZipFile.Length == 0)
            {
                Message = "Please select a valid ZIP file to unpack.";
                MessageType = "danger";
                return Page();
            }

            // Only the file name's extension is checked, case-insensitively, so 'Images.ZIP'
            // passes; the content is first examined when ZipArchive opens it.
            var extension = Path.GetExtension(ZipFile.FileName).ToLower();
            if (extension != ".zip")
            {
                Message = "Unsupported file structure. Only standard .zip archive packages are allowed.";
                MessageType = "danger";
                return Page();
            }

            // Fetch questions filtered strictly by Subject AND Type
            var questions = await _dbContext.Questions
                .Where(q => q.SubjectId == SubjectId && q.QuestionType == QuestionType && q.QuestionNumber.HasValue)
                .ToDictionaryAsync(q => q.QuestionNumber!.Value);

            // The dictionary is keyed by QuestionNumber and holds tracked entities, so ImagePath
            // edits below are saved. Two questions with the same number in this subject and type
            // make ToDictionaryAsync throw before this check, outside the try block.
            if (!questions.Any())
            {
                Message = "No active questions found for the selected configuration criteria. Please perform a Bulk Upload first.";
                MessageType = "danger";
                return Page();
            }

            // Built from the process working directory; the stored ImagePath and the deletion path
            // below assume this same wwwroot/uploads/questions layout.
            string uploadDir = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "questions");
            if (!Directory.Exists(uploadDir))
            {
                Directory.CreateDirectory(uploadDir);
            }

            // Local counters
            int localUploadedCount = 0;
            int localFailedCount = 0;
            // Old image paths are only collected during the loop and deleted after
            // SaveChangesAsync succeeds, so a failed save leaves the questions pointing at files
            // that still exist.
            var replacedFiles = new List<string>();

            try
            {
                // The upload is copied into memory and rewound to position 0 so ZipArchive reads
                // the archive from its start.
                using (var stream = new MemoryStream())
                {
                    await ZipFile.CopyToAsync(stream);
                    stream.Position = 0;

                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Directory entries have an empty Name. Matching uses Name only, so
                            // 'set1/12.png' and '12.png' both target question 12.
                            if (string.IsNullOrEmpty(entry.Name)) continue;

                            var ext = Path.GetExtension(entry.Name).ToLower();
                            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".gif")
                            {
                                Errors.Add($"'{entry.Name}' - Unsupported graphics type. Only JPG, JPEG, PNG, or GIF are mapped.");
                                localFailedCount++;
                                continue;
                            }

                            string nameOnly = Path.GetFileNameWithoutExtension(entry.Name).Trim();

                            // The stem is matched against QuestionNumber, not the entry order:
                            // '007.jpg' gives '007', parsed as 7, while '12a.png' fails and counts
                            // as a failure.
                            if (!int.TryParse(nameOnly, out int questionNumber))
                            {
                                Errors.Add($"'{entry.Name}' - Invalid format index naming style. Filename must be strictly numeric.");
                                localFailedCount++;
                                continue;
                            }

                            if (!questions.TryGetValue(questionNumber, out var question))
                            {
                                Errors.Add($"'{entry.Name}' - Index target omitted: Question #{questionNumber} does not exist under this setup.");
                                localFailedCount++;
                                continue;
                            }

                            // A new GUID per file gives names like Q_5_12_<guid>.png for subject
                            // 5, question 12, so a new image does not overwrite the current one
                            // and the old file can be removed separately.
                            string fileName = $"Q_{SubjectId}_{questionNumber}_{Guid.NewGuid()}{ext}";
                            string savePath = Path.Combine(uploadDir, fileName);

                            using (var fileStream = new FileStream(savePath, FileMode.Create))
                            {
                                using (var entryStream = entry.Open())
                                {
                                    await entryStream.CopyToAsync(fileStream);
                                }
                            }

                            // If the archive holds two images for the same number, the second pass
                            // finds the first new path here and queues that file for deletion, so
                            // the question keeps the later image.
                            if (!string.IsNullOrEmpty(question.ImagePath))
                            {
                                string oldFilePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", question.ImagePath.TrimStart('/'));
                                replacedFiles.Add(oldFilePath);
                            }

                            // Root-relative web path; the deletion step reverses it by trimming
                            // the leading slash and joining the rest under wwwroot.
                            question.ImagePath = $"/uploads/questions/{fileName}";
                            SuccessList.Add($"Question {questionNumber}: '{entry.Name}' processed smoothly.");
                            localUploadedCount++;
                        }
                    }
                }

                // Runs only when at least one question changed. If it throws, the catch below
                // reports it, the queued old files are not deleted, and the new files already
                // written stay on disk.
                if (localUploadedCount > 0)
                {
                    await _dbContext.SaveChangesAsync();
                }

                // Old images go only once the questions point at their new ones.
                foreach (var oldFilePath in replacedFiles)
                {
                    if (System.IO.File.Exists(oldFilePath)) System.IO.File.Delete(oldFilePath);
                }

                UploadedCount = localUploadedCount;
                FailedCount = localFailedCount;

                // Any success alongside failures is a warning and all successes is success. No
                // success at all is danger, even when the archive held no files.
                if (localUploadedCount > 0)
                {
                    Message = $"Successfully ingested and mapped {localUploadedCount} illustration assets.";
                    MessageType = localFailedCount > 0 ? "warning" : "success";
                }
                else
                {
                    Message = "Operation complete: No valid image files were processed or mapped.";
                    MessageType = "danger";
                }
            }
            catch (Exception ex)
            {
                // Reached by a corrupt archive, a failed file write or a failed save; the counts
                // stay unset, and Errors and SuccessList keep whatever was added before the
                // failure.
                Message = "System zip processor interface anomaly failure: " + ex.Message;
                MessageType = "danger";
            }

            return Page();
        }

        /// <summary>
        /// Works like OnGetAsync, but it loads subjects for the posted ClassId and preselects the
        /// posted values, so the page redisplays the user's choices after any post.
        /// </summary>
        private async Task PopulateDropdownsAsync()
        {
            var classes = await _dbContext.Classes.AsNoTracking().OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName", ClassId);

            var subjects = await _dbContext.Subjects.Where(s => s.ClassId == ClassId).AsNoTracking().OrderBy(s => s.SubjectName).ToListAsync();
            SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);

            TypeList = new SelectList(new[] { new { Value = "Objective", Text = "Objective" }, new { Value = "Theory", Text = "Theory" } }, "Value", "Text", QuestionType);
        }
    }
}
