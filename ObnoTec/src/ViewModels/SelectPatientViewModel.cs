/*
 * Lets the user pick a patient from a list and closes with that patient, or with null when none is
 * selected; choosing a patient closes at once.
 */
using System.Runtime.CompilerServices;
using ObnoTec.Framework;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
	public class SelectPatientViewModel : WindowViewModel<Patient>
	{
		public PatientListViewModel PatientList { get; set; }

		public override void Activate()
		{
			PatientList = new PatientListViewModel();
			PatientList.PatientChosen += (s, e) =>
			{
				this.OK();
			};
		}

		public void OK() { Close(this.PatientList?.SelectedPatient?.Patient); }
	}
}
