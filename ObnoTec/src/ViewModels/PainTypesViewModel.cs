/*
 * Manages the pain type list. PainTypes is App.PainTypes sorted by translated description, and the
 * selected entry fills the Name box. Add, Delete and Reset change both the stored records, through
 * the repository, and App.PainTypes, then re-announce PainTypes. PainTypeViewModel wraps one
 * PainType and re-announces its Description when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;

namespace ObnoTec.ViewModels
{
    public class PainTypesViewModel : WindowViewModel
    {
        private PainTypeViewModel _selectedPainType;
        private string _name;

        public IEnumerable<PainTypeViewModel> PainTypes
        {
            get { return App.PainTypes.OrderBy(p => p.Description); }
        }

        public PainTypeViewModel SelectedPainType
        {
            get { return _selectedPainType; }
            set
            {
                if (_selectedPainType != value)
                {
                    _selectedPainType = value;
                    NotifyChange(() => SelectedPainType);
                    NotifyChange(() => CanDelete);
                    NotifyChange(() => CanAdd);

                    // Selecting an entry shows its translated description, not its stored name.
                    // Clearing the selection empties Name.
                    if (SelectedPainType != null)
                    {
                        Name = SelectedPainType.Description;
                    }
                    else
                    {
                        Name = "";
                    }
                }
            }
        }

        public string Name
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

        public bool CanDelete
        {
            get { return SelectedPainType != null; }
        }

        /// <summary>
        /// Name must be non-empty and match no existing name or description, compared trimmed and
        /// case-insensitively; e.g. " back pain " is refused if "Back Pain" exists.
        /// </summary>
        public bool CanAdd
        {
            get { return !string.IsNullOrEmpty(Name) && App.PainTypes.All(p => string.Compare(p.Name.Trim(), Name.Trim(), true) != 0 && string.Compare(p.Description.Trim(), Name.Trim(), true) != 0); }
        }

        private IPainTypeRepository repo = Repository.Get<IPainTypeRepository>();

        public void Delete()
        {
            if (Show.Confirmation("ConfirmDeletePainType"))
            {
                // A pain type used by any session is kept, and a warning is shown instead.
                if (repo.HasSessions(SelectedPainType.PainType))
                {
                    Show.Warning("PainTypeIsUsedInSessions");
                    return;
                }
                repo.Remove(SelectedPainType.PainType.Id);
                App.PainTypes.Remove(SelectedPainType);
                SelectedPainType.Dispose();

                NotifyChange(() => PainTypes);
            }
        }

        public void Add()
        {
            // The name is stored as typed, without trimming. Selecting the new entry then loads
            // its description into Name, which matches itself and makes CanAdd false.
            var pain = new PainTypeViewModel(new PainType
            {
                Name = Name
            });

            repo.Add(pain.PainType);
            App.PainTypes.Add(pain);

            NotifyChange(() => PainTypes);

            SelectedPainType = pain;
        }

        public void Reset()
        {
            if (!Show.Confirmation("ResetDefault"))
            {
                return;
            }

            foreach (PainTypeViewModel old in App.PainTypes)
            {
                old.Dispose();
            }
            App.PainTypes.Clear();
            // All records are read into a list first and then removed one by one.
            foreach (PainType type in repo.GetAll().ToList())
            {
                repo.Remove(type.Id);
            }

            // The standard types, ordered by name, replace every entry in both the repository and
            // App.PainTypes.
            foreach (PainType painType in Database.GetStandardPainTypes(FrameworkApplication.IsRalveTro).OrderBy(x => x.Name))
            {
                App.PainTypes.Add(new PainTypeViewModel(painType));
                repo.Add(painType);
            }

            SelectedPainType = null;
            NotifyChange(() => PainTypes);
        }
    }

    public sealed class PainTypeViewModel : NotifyPropertyChanged, IDisposable
    {
        public PainType PainType { get; private set; }

        public long Id
        {
            get { return PainType.Id; }
        }

        public string Name
        {
            get { return PainType.Name; }
            set
            {
                if (PainType.Name != value)
                {
                    PainType.Name = value;
                    NotifyChange(() => Name);
                    NotifyChange(() => Description);
                }
            }
        }

        public string Description
        {
            // Looks up "PainType_" plus the stored name, falling back to the name itself when no
            // translation exists.
            get { return Translate.String("PainType_" + PainType.Name, PainType.Name); }
        }

        /// <summary>
        /// Subscribes to the singleton's LanguageChanged event, which keeps a reference to this
        /// object until Dispose removes the handler.
        /// </summary>
        public PainTypeViewModel(PainType painType)
        {
            PainType = painType;
            TranslationManager.Instance.LanguageChanged += LanguageChanged;
        }

        public void Dispose()
        {
            TranslationManager.Instance.LanguageChanged -= LanguageChanged;
        }

        private void LanguageChanged(object sender, EventArgs e)
        {
            NotifyChange(() => Description);
        }
    }
}
