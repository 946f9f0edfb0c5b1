/*
 * Names the recovery key modes: full, backup only and restore only.
 */
using System.Security.Cryptography;

namespace ObnoTec.ViewModels
{
    public enum RecoveryKeyMode
    {
        Full,
        BackupOnly,
        RestoreOnly
    }
}
