/*
 * Edits an existing question. GET copies the stored fields into bound properties, and POST applies
 * the same checks as creation before copying the posted values onto the reloaded entity. The
 * posted Id chooses the row. There is no class step: the subject list holds every subject.
 * QuestionNumber and CreatedAt are never changed, even when the subject or type changes. A new
 * image upload replaces the old file; without one, the stored ImagePath stays.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Questions
{
    public class EditModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public EditModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        [BindProperty]
        public int Id { get; set; }
        [BindProperty]
        public string QuestionText { get; set; } = string.Empty;
        [BindProperty]
        public int SubjectId { get; set; }
        [BindProperty]
        public string QuestionType { get; set; } = "Objective";

        [BindProperty]
        public string? OptionA { get; set; }
        [BindProperty]
        public string? OptionB { get; set; }
        [BindProperty]
        public string? OptionC { get; set; }
        [BindProperty]
        public string? OptionD { get; set; }

        [BindProperty]
        public string? CorrectAnswer { get; set; }

        [BindProperty]
        public IFormFile? ImageFile { get; set; }
        /// <summary>
        /// This property is not bound, so it is set only by GET and is null when a failed POST
        /// shows the page again.
        /// </summary>
        public string? ExistingImagePath { get; set; }

        public SelectList SubjectList { get; set; } = null!;

        [BindProperty]
        public int? GroupId { get; set; }

        [BindProperty]
        public bool IsReference { get; set; }

        [BindProperty]
        public int MaxScore { get; set; }

        [BindProperty]
        public string? ModelAnswer { get; set; }

        [BindProperty]
        public string? Keywords { get; set; }

        /// <summary>
        /// Copies each stored field so the form can post it back. Id must come back in the POST for
        /// the update to find its row.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var question = await _dbContext.Questions.FirstOrDefaultAsync(q => q.Id == id);
            if (question == null)
            {
                return NotFound();
            }

            Id = question.Id;
            QuestionText = question.QuestionText;
            SubjectId = question.SubjectId;
            QuestionType = question.QuestionType;
            OptionA = question.OptionA;
            OptionB = question.OptionB;
            OptionC = question.OptionC;
            OptionD = question.OptionD;
            CorrectAnswer = question.CorrectAnswer;
            ExistingImagePath = question.ImagePath;
            GroupId = question.GroupId;
            IsReference = question.IsReference;
            MaxScore = question.MaxScore;
            ModelAnswer = question.ModelAnswer;
            Keywords = question.Keywords;

            // Loads subjects from every class, ordered by name, with Class included, and
            // preselects the question's current subject.
            var subjects = await _dbContext.Subjects.Include(s => s.Class).OrderBy(s => s.SubjectName).ToListAsync();
            SubjectList = new SelectList(subjects, "Id", "SubjectName", question.SubjectId);

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (SubjectId == 0) ModelState.AddModelError("SubjectId", "Please select a subject.");
            if (string.IsNullOrWhiteSpace(QuestionText)) ModelState.AddModelError("QuestionText", "Question text is required.");
            
            // Same rule as creation: only non-reference objective questions need all four options
            // and a correct answer.
            if (QuestionType == "Objective" && !IsReference)
            {
                if (string.IsNullOrWhiteSpace(OptionA) || string.IsNullOrWhiteSpace(OptionB) ||
                    string.IsNullOrWhiteSpace(OptionC) || string.IsNullOrWhiteSpace(OptionD))
                {
                    ModelState.AddModelError("", "All options are required for objective questions.");
                }
                if (string.IsNullOrWhiteSpace(CorrectAnswer)) ModelState.AddModelError("CorrectAnswer", "Please select the correct answer.");
            }

            if (!ModelState.IsValid)
            {
                var subjects = await _dbContext.Subjects.Include(s => s.Class).OrderBy(s => s.SubjectName).ToListAsync();
                SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);
                return Page();
            }

            // The bound Id selects the row; a row deleted since the GET returns 404.
            var questionToUpdate = await _dbContext.Questions.FirstOrDefaultAsync(q => q.Id == Id);
            if (questionToUpdate == null)
            {
                return NotFound();
            }

            // The entity is tracked, so these assignments are written by SaveChangesAsync.
            // ImagePath changes only when a new image is uploaded.
            questionToUpdate.QuestionText = QuestionText;
            questionToUpdate.SubjectId = SubjectId;
            questionToUpdate.QuestionType = QuestionType;
            // Switching a question to theory, or to a reference question, clears its stored
            // options and correct answer.
            questionToUpdate.OptionA = !IsReference && QuestionType == "Objective" ? OptionA : null;
            questionToUpdate.OptionB = !IsReference && QuestionType == "Objective" ? OptionB : null;
            questionToUpdate.OptionC = !IsReference && QuestionType == "Objective" ? OptionC : null;
            questionToUpdate.OptionD = !IsReference && QuestionType == "Objective" ? OptionD : null;
            questionToUpdate.CorrectAnswer = !IsReference && QuestionType == "Objective" ? CorrectAnswer : null;
            questionToUpdate.GroupId = GroupId;
            questionToUpdate.IsReference = IsReference;
            questionToUpdate.MaxScore = MaxScore;
            questionToUpdate.ModelAnswer = ModelAnswer;
            questionToUpdate.Keywords = Keywords;

            // Handle new image upload (replaces old image if a new one is uploaded)
            if (ImageFile != null && ImageFile.Length > 0)
            {
                var allowedExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif" };
                var extension = Path.GetExtension(ImageFile.FileName).ToLower();

                // Returning here drops the assignments above, since SaveChangesAsync has not run
                // yet.
                if (!allowedExtensions.Contains(extension))
                {
                    ModelState.AddModelError("ImageFile", "Only JPG, PNG, and GIF images are allowed.");
                    var subjects = await _dbContext.Subjects.Include(s => s.Class).OrderBy(s => s.SubjectName).ToListAsync();
                    SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);
                    return Page();
                }

                // Delete old image if exists
                if (!string.IsNullOrEmpty(questionToUpdate.ImagePath))
                {
                    // The old file is deleted before the new one is written. The old web path has
                    // its leading slash stripped so it joins under wwwroot.
                    var oldPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", questionToUpdate.ImagePath.TrimStart('/'));
                    if (System.IO.File.Exists(oldPath))
                    {
                        System.IO.File.Delete(oldPath);
                    }
                }

                // Save new image
                var uploadsDir = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "questions");
                if (!Directory.Exists(uploadsDir))
                {
                    Directory.CreateDirectory(uploadsDir);
                }

                // A name built from the current ticks gives the new image its own file instead of
                // reusing the old name.
                var fileName = $"Q_{DateTime.UtcNow.Ticks}{extension}";
                var filePath = Path.Combine(uploadsDir, fileName);

                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await ImageFile.CopyToAsync(stream);
                }

                questionToUpdate.ImagePath = "/uploads/questions/" + fileName;
            }

            // Saves the field changes and any new ImagePath in one call.
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Questions");
        }
    }
}
