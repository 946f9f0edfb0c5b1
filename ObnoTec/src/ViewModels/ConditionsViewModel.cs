/*
 * Manages the dialog's list of patient conditions. Every add, delete and reset updates both the
 * shared App.Conditions collection and the condition repository. Conditions re-sorts
 * App.Conditions by translated description each time it is read, so each change ends with a
 * Conditions notification to refresh the view. Selecting a condition copies its description into
 * Name, and CanAdd refuses a Name that matches any existing name or description.
 * ConditionViewModel wraps one Condition for display and follows language changes, and
 * FindIdentical is the shared duplicate test.
 */
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Linq.Expressions;
using System.Collections.Generic;
using Condition = ObnoTec.Models.Condition;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// This view model is responsible for the conditions dialog.
    /// </summary>
    public class ConditionsViewModel : WindowViewModel
    {
        private IConditionRepository repo = Repository.Get<IConditionRepository>();

        // Collections

        public IEnumerable<ConditionViewModel> Conditions
        {
            // Sorted again on every read, because the underlying collection keeps insertion order.
            get { return App.Conditions.OrderBy(c => c.Description); }
        }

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
                    NotifyChange(() => CanDelete);
                    NotifyChange(() => CanAdd);
                    // Filling Name with the selected description makes CanAdd false until the text
                    // is edited, since FindIdentical also matches descriptions.
                    if (SelectedCondition != null)
                    {
                        Name = SelectedCondition.Description;
                    }
                    else
                    {
                        Name = "";
                    }
                }
            }
        }

        private String _name;

        public String Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    NotifyChange(() => Name);
                    NotifyChange(() => CanAdd);
                }
            }
        }

        // Nested properties

        public Boolean CanDelete
        {
            // The IsNone condition can never be deleted.
            get { return SelectedCondition != null && !SelectedCondition.Condition.IsNone; }
        }

        public Boolean CanAdd
        {
            // IsNullOrEmpty is checked first, so FindIdentical never trims a null. Example: with
            // "Back pain" present, " back PAIN" is refused because the trimmed, case-insensitive
            // compare matches.
            get { return !String.IsNullOrEmpty(Name) && Conditions.FindIdentical(Name) == null; }
        }

        // Actions

        public void Delete()
        {
            if (Show.Confirmation("ConfirmDeleteCondition"))
            {
                // SelectedCondition must be non-null here, which is what CanDelete reports.
                var condition = SelectedCondition.Condition;
                var hasSessions = repo.HasSessions(condition);
                // A condition used by sessions needs a replacement chosen in
                // DeleteConditionViewModel. A null result means the user cancelled, and nothing is
                // removed.
                if (hasSessions)
                {
                    var replace = Show.Window<ConditionViewModel>(new DeleteConditionViewModel(SelectedCondition));
                    if (replace != null)
                    {
                        repo.RemoveWithReplace(condition, replace.Condition);
                        SelectedCondition.Dispose();
                        App.Conditions.Remove(SelectedCondition);
                        NotifyChange(() => Conditions);
                    }
                }
                else
                {
                    repo.Remove(condition.Id);
                    SelectedCondition.Dispose();
                    App.Conditions.Remove(SelectedCondition);
                    NotifyChange(() => Conditions);
                }
            }
        }

        public void Add()
        {
            // The new condition is saved before its view model joins App.Conditions. Selecting it
            // afterwards resets Name to its description.
            var viewmodel = new ConditionViewModel(new Condition() { Name = this.Name });
            repo.Add(viewmodel.Condition);
            App.Conditions.Add(viewmodel);
            NotifyChange(() => Conditions);
            SelectedCondition = viewmodel;
        }

        public void Reset()
        {
            var result = Show.Confirmation("ResetDefault");
            if (!result) return;

            // Remove existing conditions
            foreach (var viewmodel in App.Conditions)
            {
                viewmodel.Dispose();
            }
            App.Conditions.Clear();
            // ToList reads the whole query into a snapshot before any row is removed.
            foreach (var condition in repo.GetAll().ToList())
            {
                repo.Remove(condition.Id);
            }

            // Insert standard conditions
            var conditions = Database.GetStandardConditions(FrameworkApplication.IsRalveTro);
            // The view-model list and the repository are refilled together, in name order.
            foreach (var condition in conditions.OrderBy(x => x.Name))
            {
                App.Conditions.Add(new ConditionViewModel(condition));
                repo.Add(condition);
            }
            // Clearing the selection also empties Name.
            SelectedCondition = null;
            NotifyChange(() => Conditions);
        }
    }

    /// <summary>
    /// This view model maps properties from a basic condition and is intended to be used in the conditions lists.
    /// In fact only the name part goes back to the base condition, the description and ordering is internally computed.
    /// </summary>
    public sealed class ConditionViewModel : NotifyPropertyChanged, IDisposable
    {
        public Condition Condition { get; private set; }

        // Properties

        public Int64 Id
        {
            get { return Condition.Id; }
        }

        public String Name
        {
            get { return Condition.Name; }
            set
            {
                if (Condition.Name != value)
                {
                    Condition.Name = value;
                    // Description is derived from Name, so both are notified.
                    NotifyChange(() => Name);
                    NotifyChange(() => Description);
                }
            }
        }

        public String Order
        {
            // None sorts ahead of all others: its key is "0", while every other key is "1" plus
            // the description, e.g. "1Back pain".
            get { return Condition.IsNone ? "0" : "1" + Description; }
        }

        public String Description
        {
            // Looked up under the key "Condition_" + Name, so it changes with the language while
            // Name stays as stored.
            get { return Translate.String("Condition_" + Condition.Name, Condition.Name); }
        }

        // Constructors

        public ConditionViewModel(Condition condition)
        {
            Condition = condition;
            // The TranslationManager singleton holds this instance through the handler until
            // Dispose unsubscribes it.
            TranslationManager.Instance.LanguageChanged += LanguageChanged;
        }

        // IDispose members

        public void Dispose()
        {
            TranslationManager.Instance.LanguageChanged -= LanguageChanged;
        }

        // Events

        private void LanguageChanged(Object sender, EventArgs e)
        {
            NotifyChange(() => Description);
        }

        // Conversion

        public override String ToString()
        {
            return Description;
        }
    }

    public static class ConditionViewModelExtension
    {
        public static ConditionViewModel FindIdentical(this IEnumerable<ConditionViewModel> collection, String name)
        {
            // Both sides are trimmed and compared ignoring case, against the stored name and the
            // translated description. The first match is returned, or null if none matches.
            name = name.Trim();
            return collection.FirstOrDefault(c => String.Compare(name, c.Name.Trim(), true) == 0 || String.Compare(name, c.Description.Trim(), true) == 0);
        }
    }
}
