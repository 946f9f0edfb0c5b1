using System;

namespace ObnoTec
{
    /// <summary>
    /// Thrown when a database cannot be opened with any of the known passwords.
    /// </summary>
    public class DatabaseKeyMismatchException : Exception
    {
        public int AttemptCount { get; }
        public bool IsPasswordRelated { get; }

        public DatabaseKeyMismatchException(int attemptCount, bool isPasswordRelated, Exception inner)
            : base(isPasswordRelated
                ? $"The database could not be opened with any of the {attemptCount} known keys: the master key does not match this database."
                : $"The database could not be opened after {attemptCount} attempts: {inner?.Message}", inner)
        {
            AttemptCount = attemptCount;
            IsPasswordRelated = isPasswordRelated;
        }
    }
}
