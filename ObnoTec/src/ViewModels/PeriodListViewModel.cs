/*
 * Backs the window that lists period templates and lets the user pick, rename, delete, create,
 * export or import them as .period files. The list is loaded from the repository in Activate, so
 * Periods is null until then and the commands rely on that having run. Selecting a Period copies
 * its name into the editable Name field and refreshes every Can flag. Each command then acts on
 * the selected Period, and OK or ChoosePeriod closes the window returning it.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObnoTec.ViewModels
{
    public class PeriodListViewModel : WindowViewModel<Period>
    {
        private IPeriodRepository repo = Repository.Get<IPeriodRepository>();
        private Period _period;
        private string _name;
        public Period Period { get { return _period; } set { if (_period != value) { _period = value; Name = (Period != null ? Period.Name : ""); NotifyChange(() => Period); NotifyChange(() => ScaleY); NotifyChange(() => CanOK); NotifyChange(() => CanRename); NotifyChange(() => CanDelete); NotifyChange(() => CanExport); } } }
        public string Name { get { return _name; } set { if (_name != value) { _name = value; NotifyChange(() => Name); NotifyChange(() => CanRename); } } }
        /// <summary>
        /// Gives the graph 10% headroom over the template's own vertical scale: a ScaleY of 50
        /// becomes 55.
        /// </summary>
        public double ScaleY { get { return Period == null ? 1 : Period.ScaleY * 1.1; } }

        public ObservableCollection<Period> Periods { get; private set; }
        public bool CanOK => IsOKVisible && Period != null;
        public bool CanDelete => Period != null;
        public bool CanExport => Period != null;
        /// <summary>
        /// Rename is allowed only for a non-empty name that no listed template already has, which
        /// also blocks renaming to the current name.
        /// </summary>
        public bool CanRename { get { return Period != null && !string.IsNullOrEmpty(Name) && Periods.All(t => t.Name != Name); } }
        public bool IsOKVisible { get; private set; }

        public PeriodListViewModel(bool isLoading = false)
        {
            IsOKVisible = isLoading;
        }

        public override void Activate()
        {
            Periods = new ObservableCollection<Period>(repo.GetAllWithAuthors());
        }

        public void OK()
        {
            Close(Period);
        }

        public void Rename()
        {
            var period = Period;
            period.Name = Name;
            repo.Update(period);
            // Removing and reinserting at the same index makes the ObservableCollection announce a
            // change, so the list shows the new name; the selection is then set again.
            var index = Periods.IndexOf(period);
            Periods.RemoveAt(index);
            Periods.Insert(index, period);
            Period = period;
        }

        public void Delete()
        {
            if (Show.Confirmation("ConfirmDeleteTemplate"))
            {
                repo.Remove(Period.Id);
                Periods.Remove(Period);
            }
        }

        public void Create()
        {
            var period = Show.Window(new CreatePeriodViewModel());
            if (period != null)
                Periods.Add(period);
        }

        public void Export()
        {
            var fileName = Show.SaveFileDialog(Period.Name, ".period", "Period Files|*.period");
            if (fileName != null)
            {
                Period.Save(fileName, Period);
            }
        }

        public void Import()
        {
            var fileName = Show.OpenFileDialog(null, "Period Files|*.period");
            if (fileName != null)
            {
                var newPeriod = Period.Load(fileName);
                newPeriod.AuthorId = App.User.Id;
                newPeriod.Author = App.User;
                newPeriod.Date = System.DateTime.Now;

                // Name clashes are resolved by appending the first free number: if "Legs" and
                // "Legs1" exist, the import becomes "Legs2".
                if (repo.NameExists(newPeriod.Name))
                {
                    var num = 1;
                    while (repo.NameExists(newPeriod.Name + num))
                        num++;
                    newPeriod.Name += num;
                }

                repo.Add(newPeriod);
                Periods.Add(newPeriod);
                Period = newPeriod;
            }
        }

        public void ChoosePeriod()
        {
            if (CanOK)
                Close(Period);
        }
    }
}
