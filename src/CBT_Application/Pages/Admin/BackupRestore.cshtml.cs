/*
 * Admin-only page that lists, creates, restores and deletes database backups through
 * DatabaseBackupService. Each POST handler copies the service's success flag and message onto the
 * page. It then reloads the file list so the page shows the files as they stand after the action.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CBT_Application.Services;

namespace CBT_Application.Pages.Admin
{
    [Authorize(Roles = "Admin")]
    public class BackupRestoreModel : PageModel
    {
        private readonly DatabaseBackupService _backupService;

        public List<BackupFileInfo> BackupFiles { get; set; } = new();
        public string Message { get; set; }
        public bool IsSuccess { get; set; }

        public BackupRestoreModel(DatabaseBackupService backupService)
        {
            _backupService = backupService;
        }

        /// <summary>
        /// A plain GET shows only the file list, with no message.
        /// </summary>
        public void OnGet()
        {
            BackupFiles = _backupService.GetBackupFiles();
        }

        public async Task<IActionResult> OnPostCreateBackupAsync()
        {
            var (success, path, message) = await _backupService.CreateBackupAsync();
            Message = message;
            IsSuccess = success;
            BackupFiles = _backupService.GetBackupFiles();
            return Page();
        }

        /// <summary>
        /// The posted fileName is handed unchanged to the service, which reports the outcome.
        /// </summary>
        public async Task<IActionResult> OnPostRestoreAsync(string fileName)
        {
            var (success, message) = await _backupService.RestoreFromBackupAsync(fileName);
            Message = message;
            IsSuccess = success;
            BackupFiles = _backupService.GetBackupFiles();
            return Page();
        }

        /// <summary>
        /// Not async, because DeleteBackup returns its result tuple directly.
        /// </summary>
        public IActionResult OnPostDeleteBackup(string fileName)
        {
            var (success, message) = _backupService.DeleteBackup(fileName);
            Message = message;
            IsSuccess = success;
            BackupFiles = _backupService.GetBackupFiles();
            return Page();
        }
    }
}
