/*
 * Lists the states a database migration step can be in, from pending to failed.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Converters
{
    public enum MigrationStepStatus
    {
        Pending,
        InProgress,
        Completed,
        Failed
    }
}
