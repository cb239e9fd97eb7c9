/*
 * Holds one T-SQL script that removes duplicates the unique indexes forbid. For each exam and
 * student it keeps one attempt, preferring Completed, then the most answers, then the highest Id.
 * Answers to questions the kept attempt lacks, and all violations, are moved onto it before the
 * rest are deleted. It then keeps one answer per question per attempt: non-blank content first,
 * then the latest AnsweredAt, then the highest Id.
 */
namespace CBT_Application.Migrations
{
    public static class ExamIntegrityCleanup
    {
        /// <summary>
        /// The order of statements matters: the map must exist before rows are repointed, and
        /// repointing must finish before the duplicates are deleted. Example: attempts 5
        /// (Completed, 10 answers) and 9 (not Completed, 12 answers) keep 5, and 9's answers to new
        /// questions move to it.
        /// </summary>
        public const string Sql = @"
IF OBJECT_ID('tempdb..#AttemptMap') IS NOT NULL DROP TABLE #AttemptMap;

-- 1. Which attempt to keep for every (ExamId, StudentId) that has more than one
;WITH Ranked AS (
    SELECT a.Id, a.ExamId, a.StudentId,
           ROW_NUMBER() OVER (
               PARTITION BY a.ExamId, a.StudentId
               ORDER BY CASE WHEN a.Status = 'Completed' THEN 0 ELSE 1 END,
                        (SELECT COUNT(*) FROM StudentAnswers sa WHERE sa.AttemptId = a.Id) DESC,
                        a.Id DESC) AS rn
    FROM ExamAttempts a
)
SELECT d.Id AS DuplicateId, k.Id AS KeepId
INTO #AttemptMap
FROM Ranked d
JOIN Ranked k ON k.ExamId = d.ExamId AND k.StudentId = d.StudentId AND k.rn = 1
WHERE d.rn > 1;

-- 2. Move answers the kept attempt does not have yet
UPDATE sa
SET sa.AttemptId = m.KeepId
FROM StudentAnswers sa
JOIN #AttemptMap m ON m.DuplicateId = sa.AttemptId
WHERE NOT EXISTS (
    SELECT 1 FROM StudentAnswers k
    WHERE k.AttemptId = m.KeepId AND k.QuestionId = sa.QuestionId);

-- 3. Move violations so the audit trail is not lost
UPDATE v
SET v.AttemptId = m.KeepId
FROM Violations v
JOIN #AttemptMap m ON m.DuplicateId = v.AttemptId;

-- 4. Delete the duplicate attempts (answers still attached to them are removed by the cascade)
DELETE FROM ExamAttempts
WHERE Id IN (SELECT DuplicateId FROM #AttemptMap);

DROP TABLE #AttemptMap;

-- 5. Several answer rows for one question in one attempt: keep the newest one that has content
;WITH RankedAnswers AS (
    SELECT Id,
           ROW_NUMBER() OVER (
               PARTITION BY AttemptId, QuestionId
               ORDER BY CASE WHEN ISNULL(LTRIM(RTRIM(SelectedOption)), '') <> ''
                              OR ISNULL(LTRIM(RTRIM(AnswerText)), '') <> '' THEN 0 ELSE 1 END,
                        AnsweredAt DESC,
                        Id DESC) AS rn
    FROM StudentAnswers
)
DELETE FROM RankedAnswers WHERE rn > 1;
";
    }
}
