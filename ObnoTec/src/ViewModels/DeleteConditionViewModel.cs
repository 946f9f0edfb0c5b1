/*
 * Lets the user pick a replacement for a condition being deleted. OK returns the chosen condition,
 * which ConditionsViewModel.Delete passes to RemoveWithReplace.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec.ViewModels
{
    public class DeleteConditionViewModel : WindowViewModel<ConditionViewModel>
    {
        // Collections

        public List<ConditionViewModel> Conditions { get; private set; }

        // Properties

        private ConditionViewModel _selectedCondition;

        public ConditionViewModel SelectedCondition
        {
            get { return _selectedCondition; }
            set
            {
                if (_selectedCondition != value)
                {
                    _selectedCondition = value;
                    NotifyChange(() => SelectedCondition);
                }
            }
        }

        // Constructors

        public DeleteConditionViewModel(ConditionViewModel condition)
        {
            // The condition being deleted is left out and the first remaining one is preselected,
            // so at least one other condition must exist.
            Conditions = App.Conditions.Where(c => c != condition).ToList();
            SelectedCondition = Conditions.First();
        }

        // Actions

        public void OK()
        {
            Close(SelectedCondition);
        }

    }
}
