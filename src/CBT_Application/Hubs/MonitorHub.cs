/*
 * Relays live exam events over SignalR to admins watching an exam. Admins join a group named
 * exam_{examId}. The progress, violation and submission calls load the attempt with its student
 * and then broadcast a payload to that attempt's exam group. When the attempt id is unknown they
 * return without sending. Admin actions go straight to the group for the exam id given. The hub
 * keeps no state itself: group membership is held by SignalR and each call reads the database
 * through the injected context.
 */
using CBT_Application.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Hubs
{
    public class MonitorHub : Hub
    {
        private readonly ApplicationDbContext _dbContext;

        public MonitorHub(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Only Admin-role callers can be added to a room, so only they receive the group's
        /// broadcasts.
        /// </summary>
        [Authorize(Roles = "Admin")]
        public async Task JoinExamRoom(int examId)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, $"exam_{examId}");
        }

        /// <summary>
        /// Removing a connection that is not in the group is harmless, and SignalR also drops group
        /// membership when a connection closes.
        /// </summary>
        public async Task LeaveExamRoom(int examId)
        {
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, $"exam_{examId}");
        }

        /// <summary>
        /// The two counts come from the caller and are forwarded as given; only the name,
        /// registration number and status come from the database.
        /// </summary>
        public async Task StudentProgressUpdated(int attemptId, int answeredCount, int totalQuestions)
        {
            var attempt = await _dbContext.ExamAttempts
                .Include(e => e.Student)
                .FirstOrDefaultAsync(e => e.Id == attemptId);

            // An unknown attempt id sends nothing and returns no error to the caller.
            if (attempt == null) return;

            await Clients.Group($"exam_{attempt.ExamId}").SendAsync("ReceiveStudentProgress",
                new
                {
                    attemptId = attempt.Id,
                    studentName = attempt.Student.FullName,
                    studentRegNumber = attempt.Student.RegistrationNumber,
                    answeredCount = answeredCount,
                    totalQuestions = totalQuestions,
                    status = attempt.Status,
                    timestamp = DateTime.UtcNow
                });
        }

        public async Task StudentViolationDetected(int attemptId, string violationType)
        {
            var attempt = await _dbContext.ExamAttempts
                .Include(e => e.Student)
                .FirstOrDefaultAsync(e => e.Id == attemptId);

            if (attempt == null) return;

            // Counts violations already stored for the attempt; this method saves none, so the
            // total reflects only rows written before the call.
            var violationCount = await _dbContext.Violations
                .Where(v => v.AttemptId == attemptId)
                .CountAsync();

            await Clients.Group($"exam_{attempt.ExamId}").SendAsync("ReceiveViolation",
                new
                {
                    attemptId = attempt.Id,
                    studentName = attempt.Student.FullName,
                    studentRegNumber = attempt.Student.RegistrationNumber,
                    violationType = violationType,
                    totalViolations = violationCount,
                    timestamp = DateTime.UtcNow
                });
        }

        /// <summary>
        /// Score and TotalQuestions are read from the stored attempt, so they show whatever was
        /// saved before this call.
        /// </summary>
        public async Task StudentSubmitted(int attemptId)
        {
            var attempt = await _dbContext.ExamAttempts
                .Include(e => e.Student)
                .FirstOrDefaultAsync(e => e.Id == attemptId);

            if (attempt == null) return;

            await Clients.Group($"exam_{attempt.ExamId}").SendAsync("StudentSubmitted",
                new
                {
                    attemptId = attempt.Id,
                    studentName = attempt.Student.FullName,
                    studentRegNumber = attempt.Student.RegistrationNumber,
                    score = attempt.Score,
                    totalQuestions = attempt.TotalQuestions,
                    timestamp = DateTime.UtcNow
                });
        }

        /// <summary>
        /// Broadcasts to whichever exam group the admin names, without checking that the exam
        /// exists.
        /// </summary>
        [Authorize(Roles = "Admin")]
        public async Task AdminActionExecuted(int examId, string action, string message)
        {
            await Clients.Group($"exam_{examId}").SendAsync("AdminAction",
                new
                {
                    action = action,
                    message = message,
                    timestamp = DateTime.UtcNow
                });
        }
    }
}
