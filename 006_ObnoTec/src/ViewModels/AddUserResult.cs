/*
 * Reports whether the add-user dialog ended with a user added or was cancelled.
 */
using ObnoTec.Data;
using ObnoTec.Security;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.ViewModels
{
    public enum AddUserResult
    {
        Cancelled,
        Added
    }
}
