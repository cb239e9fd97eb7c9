using CBT_Application.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;

namespace CBT_Application.Pages.Students
{
    /// <summary>
    /// Takes a ZIP of student photos, each named by its registration number, saves them under
    /// wwwroot/uploads/students and links each to its student. For example, "gvc001.JPG" is saved
    /// as "GVC001.jpg".
    /// </summary>
    public class ImageUploadModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public List<string> Errors { get; set; } = new List<string>();
        public List<string> SuccessList { get; set; } = new List<string>();

        public ImageUploadModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        [BindProperty]
        public IFormFile ZipFile { get; set; }

        public string Message { get; set; }
        public string MessageType { get; set; }
        public int UploadedCount { get; set; }
        public int FailedCount { get; set; }

        public async Task OnGetAsync()
        {
            // Load all students for reference
            var students = await _dbContext.Students.OrderBy(s => s.RegistrationNumber).ToListAsync();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // A missing file and an empty file give the same message.
            if (ZipFile == null || ZipFile.Length == 0)
            {
                Message = "Please select a ZIP file to upload.";
                MessageType = "error";
                return Page();
            }

            // Validate file type
            var fileExtension = Path.GetExtension(ZipFile.FileName).ToLower();
            
            // Only the file name is checked, compared in lower case, so "Photos.ZIP" passes.
            if (fileExtension != ".zip")
            {
                Message = "Only ZIP files are allowed.";
                MessageType = "error";
                return Page();
            }

            // This path comes from the process's working directory.
            var uploadDir = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "students");
            if (!Directory.Exists(uploadDir))
            {
                Directory.CreateDirectory(uploadDir);
            }

            var errors = new List<string>();
            var successList = new List<string>();
            int uploadedCount = 0;
            int failedCount = 0;

            try
            {
                using (var stream = new MemoryStream())
                {
                    await ZipFile.CopyToAsync(stream);
                    // Rewind after the copy so the archive reads the buffered upload from its
                    // first byte.
                    stream.Position = 0;

                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        // Get all registered students with their registration numbers
                        var students = await _dbContext.Students
                            .Select(s => s.RegistrationNumber)
                            .ToListAsync();

                        foreach (var entry in archive.Entries)
                        {
                            // Folder entries have an empty Name and are skipped without counting
                            // as failures. Files inside folders are matched by their own name
                            // alone, so two entries with the same name overwrite each other.
                            if (!string.IsNullOrEmpty(entry.Name))
                            {
                                var entryExtension = Path.GetExtension(entry.Name).ToLower();
                                // A match here is counted as a failure, not skipped quietly.
                                if (entryExtension != ".jpg" && entryExtension != ".jpeg" && entryExtension != ".png")
                                {
                                    errors.Add($"'{entry.Name}' - Unsupported file type. Only JPG, JPEG, and PNG are allowed.");
                                    failedCount++;
                                    continue;
                                }

                                // Get filename without extension (this should be the registration number)
                                var registrationNumber = Path.GetFileNameWithoutExtension(entry.Name).ToUpper().Trim();
                                
                                // Check if this registration number exists in the database
                                if (!students.Contains(registrationNumber))
                                {
                                    // The name is upper-cased and trimmed, and List.Contains is an
                                    // exact, case-sensitive match, so a number stored with
                                    // lower-case letters never matches.
                                    errors.Add($"'{entry.Name}' - Registration number '{registrationNumber}' not found in database.");
                                    failedCount++;
                                    continue;
                                }

                                // Create filename based on registration number
                                var fileName = $"{registrationNumber}{entryExtension}";
                                var filePath = Path.Combine(uploadDir, fileName);

                                // Check if file already exists (overwrite)
                                if (System.IO.File.Exists(filePath))
                                {
                                    // Only a file with the same extension is replaced. An older
                                    // "X.png" stays when "X.jpg" arrives, and ImagePath then
                                    // points to the newer file.
                                    System.IO.File.Delete(filePath);
                                }

                                using (var fileStream = new FileStream(filePath, FileMode.Create))
                                using (var entryStream = entry.Open())
                                {
                                    await entryStream.CopyToAsync(fileStream);
                                }

                                // Auto-link: Update the student's ImagePath in database if student exists
                                var student = await _dbContext.Students
                                    .FirstOrDefaultAsync(s => s.RegistrationNumber == registrationNumber);
                                
                                // Each image is committed on its own. If a later entry throws, the
                                // files and links already written stay, and only the catch's
                                // message is shown.
                                if (student != null)
                                {
                                    student.ImagePath = $"/uploads/students/{fileName}";
                                    await _dbContext.SaveChangesAsync();
                                }

                                successList.Add($"'{entry.Name}' - Successfully uploaded for {registrationNumber}");
                                uploadedCount++;
                            }
                        }
                    }
                }

                // The counts and lists reach the page only when the whole archive was read without
                // an exception.
                UploadedCount = uploadedCount;
                FailedCount = failedCount;
                Errors = errors;
                SuccessList = successList;
                Message = $"Successfully uploaded {uploadedCount} student images.";
                // Files rejected for type or an unknown number make the result a warning, even
                // when nothing uploaded.
                if (failedCount > 0)
                {
                    Message += $" {failedCount} files failed.";
                    MessageType = "warning";
                }
                else
                {
                    MessageType = "success";
                }
            }
            catch (Exception ex)
            {
                Message = "Error processing ZIP file: " + ex.Message;
                MessageType = "error";
            }

            return Page();
        }
    }
}
