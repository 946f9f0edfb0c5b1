/*
 * Declares a login screen model that adds nothing to LoginViewModel.
 */
using System.ComponentModel.DataAnnotations;

namespace ObnoTec.ViewModels
{
    public class LightLoginViewModel : LoginViewModel
    {
    }
}
