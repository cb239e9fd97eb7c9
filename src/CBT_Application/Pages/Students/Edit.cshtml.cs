/*
 * Loads one student into an edit form and saves the edited name, class and optional photo. The GET
 * handler looks the student up by id, returns 404 when the id is absent or unknown, and fills a
 * class dropdown sorted by name with the current class preselected. The POST handler requires a
 * class and a valid model, and on any failure rebuilds the dropdown and redisplays the page.
 * Otherwise it copies fields onto the stored record, may replace the photo on disk, saves, and
 * redirects to the student list.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Students
{
    public class EditModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        [BindProperty]
        public Student Student { get; set; } = new();

        [BindProperty]
        public IFormFile ImageFile { get; set; }

        public SelectList ClassList { get; set; }

        public EditModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<IActionResult> OnGetAsync(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var student = await _dbContext.Students.FirstOrDefaultAsync(s => s.Id == id);

            if (student == null)
            {
                return NotFound();
            }

            // Assigning the loaded entity to the bound property is what makes the form show its
            // current values.
            Student = student;

            // Load classes for dropdown
            var classes = await _dbContext.Classes
                .OrderBy(c => c.ClassName)
                .ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName", student.ClassId);

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Validate that class is selected
            if (!Student.ClassId.HasValue || Student.ClassId.Value == 0)
            {
                ModelState.AddModelError("Student.ClassId", "Please select a class.");
                var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
                // No selected value is passed here because the posted class is missing or zero.
                ClassList = new SelectList(classes, "Id", "ClassName");
                return Page();
            }

            if (!ModelState.IsValid)
            {
                var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
                ClassList = new SelectList(classes, "Id", "ClassName", Student.ClassId);
                return Page();
            }

            // The record is re-read rather than the posted object attached, so only the three
            // fields copied below change and stored values such as ImagePath and
            // RegistrationNumber stay as they are.
            var studentToUpdate = await _dbContext.Students
                .FirstOrDefaultAsync(s => s.Id == Student.Id);

            if (studentToUpdate == null)
            {
                return NotFound();
            }

            studentToUpdate.FirstName = Student.FirstName;
            studentToUpdate.LastName = Student.LastName;
            studentToUpdate.ClassId = Student.ClassId;

            // Handle image upload if a new image was provided
            if (ImageFile != null && ImageFile.Length > 0)
            {
                var allowedExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif" };
                // Lower-casing lets an upper-case extension pass, e.g. "Photo.JPG" gives ".jpg".
                var fileExtension = Path.GetExtension(ImageFile.FileName).ToLower();

                // Returning here skips SaveChangesAsync, so the name and class already copied are
                // not saved either.
                if (!allowedExtensions.Contains(fileExtension))
                {
                    ModelState.AddModelError("ImageFile", "Only JPG, PNG, and GIF images are allowed.");
                    var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
                    ClassList = new SelectList(classes, "Id", "ClassName", Student.ClassId);
                    return Page();
                }

                var uploadsFolder = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "students");
                if (!Directory.Exists(uploadsFolder))
                {
                    Directory.CreateDirectory(uploadsFolder);
                }

                // Delete old image if exists
                if (!string.IsNullOrEmpty(studentToUpdate.ImagePath))
                {
                    // The leading slash is trimmed because Path.Combine would otherwise treat the
                    // stored path as rooted and drop the wwwroot prefix;
                    // "/uploads/students/R1.png" becomes wwwroot/uploads/students/R1.png.
                    var oldFilePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", 
                        studentToUpdate.ImagePath.TrimStart('/'));
                    if (System.IO.File.Exists(oldFilePath))
                    {
                        System.IO.File.Delete(oldFilePath);
                    }
                }

                // Save new image with registration number as filename
                var fileName = $"{studentToUpdate.RegistrationNumber}{fileExtension}";
                // The name is the registration number plus extension, e.g. "R1" and ".png" give
                // "R1.png".
                var filePath = Path.Combine(uploadsFolder, fileName);

                // FileMode.Create overwrites any existing file of the same name.
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await ImageFile.CopyToAsync(stream);
                }

                studentToUpdate.ImagePath = $"/uploads/students/{fileName}";
            }

            // The new image is already on disk before this save runs.
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Students");
        }
    }
}
