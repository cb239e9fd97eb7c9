using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CBT_Application.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CBT_Application.Services
{
    /// <summary>
    /// Finalizes time-up attempts server-side even when the student's browser
    /// never submits. Attempts of exams that are no longer active are finalized too.
    /// </summary>
    public class ExpiredAttemptSweeper : BackgroundService
    {
        // How long after start before the sweeper runs for the first time.
        private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);

        // How often to check. Finalization lands within this + the grace period
        // of real expiry.
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

        // A stopped exam is finalized. Set false to instead leave those attempts
        // open until their time runs out.
        private static readonly bool FinishAttemptsWhenExamStopped = true;

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<ExpiredAttemptSweeper> _logger;

        public ExpiredAttemptSweeper(
            IServiceScopeFactory scopeFactory,
            ILogger<ExpiredAttemptSweeper> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// Cancellation ends the service quietly. Any other sweep failure is logged and the loop
        /// carries on.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try { await Task.Delay(StartupDelay, stoppingToken); }
            catch (OperationCanceledException) { return; }

            while (!stoppingToken.IsCancellationRequested)
            {
                try   { await SweepAsync(stoppingToken); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Expired-attempt sweep failed.");
                }

                // The wait starts after a sweep ends, so sweeps never overlap. They run about
                // every sweep time plus 30 seconds.
                try { await Task.Delay(Interval, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task SweepAsync(CancellationToken ct)
        {
            // A new scope for each sweep, because this service lives as long as the app while the
            // context and scoring service come from a scope.
            using var scope   = _scopeFactory.CreateScope();
            var db            = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var scoring       = scope.ServiceProvider.GetRequiredService<ExamScoringService>();

            // Read once, so every candidate in this sweep is judged against the same instant.
            var now = DateTime.UtcNow;

            // Projection, not entity load: the timed-out check runs in memory.
            var candidates = await db.ExamAttempts
                .AsNoTracking()
                .Where(a => a.Status == "InProgress")
                .Select(a => new
                {
                    a.Id,
                    a.StartTime,
                    a.CreatedAt,
                    a.Exam!.DurationMinutes,
                    a.Exam!.IsActive,
                })
                .ToListAsync(ct);

            int finalized = 0;

            foreach (var a in candidates)
            {
                // Checked between attempts, outside the try below, so a stop request ends the
                // sweep instead of being logged as a grading failure.
                ct.ThrowIfCancellationRequested();

                var deadline = ExamScoringService.DeadlineUtc(
                    a.StartTime, a.CreatedAt, a.DurationMinutes);

                // Two ways to be done, checked in order:
                //   TimeUp      — deadline + grace has passed. The clock decides.
                //   ExamStopped — exam is no longer active. Proctor's decision.
                //
                // TimeUp wins when both are true.
                string? reason    = null;
                DateTime? endTime = null;

                // The check is strict: an attempt exactly at deadline plus grace waits for the
                // next sweep.
                if (now > deadline.AddSeconds(ExamScoringService.DeadlineGraceSeconds))
                {
                    reason  = "TimeUp";
                    // The recorded end is the deadline, not now, so a late sweep does not lengthen
                    // the attempt.
                    endTime = deadline;
                }
                else if (FinishAttemptsWhenExamStopped && !a.IsActive)
                {
                    reason = "ExamStopped";   // no server-side time to report
                }

                if (reason is null) continue;

                try
                {
                    var result = await scoring.GradeAttemptAsync(
                        a.Id, reason, endTime);

                    // A null result, or one that did not finalize, is not counted.
                    if (result?.Finalized == true) finalized++;
                }
                catch (Exception ex)
                {
                    // One failed attempt does not stop the others in the same sweep.
                    _logger.LogError(ex, "Could not finalize attempt {AttemptId}.", a.Id);
                }
                finally
                {
                    // The next candidate must read clean, not a stale snapshot.
                    db.ChangeTracker.Clear();
                }
            }

            // Sweeps that finalize nothing log nothing.
            if (finalized > 0)
                _logger.LogInformation("Finalized {Count} unsubmitted attempt(s).", finalized);
        }
    }
}
