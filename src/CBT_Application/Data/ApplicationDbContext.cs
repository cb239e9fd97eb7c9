/*
 * Maps the exam system's entities onto an Identity-enabled EF Core context and adds the rules the
 * model relies on. Exams are kept from disappearing with their subject or class. Unique indexes
 * allow one student per registration number, one attempt per student per exam and one answer row
 * per question per attempt.
 */
using CBT_Application.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Data
{
    public class ApplicationDbContext : IdentityDbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
            : base(options)
        {
        }

        public DbSet<School> Schools { get; set; }
        public DbSet<Class> Classes { get; set; }
        public DbSet<Student> Students { get; set; }
        public DbSet<Subject> Subjects { get; set; }
        public DbSet<Question> Questions { get; set; }
        public DbSet<Exam> Exams { get; set; }
        public DbSet<ExamAttempt> ExamAttempts { get; set; }
        public DbSet<StudentAnswer> StudentAnswers { get; set; }
        public DbSet<Violation> Violations { get; set; }
        public DbSet<ActiveDevice> ActiveDevices { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Runs first so the Identity tables are configured before the custom rules below.
            base.OnModelCreating(builder);

            // Restrict makes deleting a Subject or Class that still has exams fail instead of
            // cascading to those exams.
            builder.Entity<Exam>()
                .HasOne(e => e.Subject)
                .WithMany()
                .HasForeignKey(e => e.SubjectId)
                .OnDelete(DeleteBehavior.Restrict);

            builder.Entity<Exam>()
                .HasOne(e => e.Class)
                .WithMany()
                .HasForeignKey(e => e.ClassId)
                .OnDelete(DeleteBehavior.Restrict);

            builder.Entity<Student>()
                .HasIndex(s => s.RegistrationNumber)
                .IsUnique()
                .HasDatabaseName("IX_Students_RegistrationNumber");

            // At most one attempt per (ExamId, StudentId); ExamIntegrityCleanup.Sql merges rows
            // that would break this.
            builder.Entity<ExamAttempt>()
                .HasIndex(a => new { a.ExamId, a.StudentId })
                .IsUnique()
                .HasDatabaseName("IX_ExamAttempts_ExamId_StudentId");

            // Likewise, at most one stored answer per question within a single attempt.
            builder.Entity<StudentAnswer>()
                .HasIndex(a => new { a.AttemptId, a.QuestionId })
                .IsUnique()
                .HasDatabaseName("IX_StudentAnswers_AttemptId_QuestionId");
        }
    }
}
