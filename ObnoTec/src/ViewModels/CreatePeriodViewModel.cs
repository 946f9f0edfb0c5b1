/*
 * Backs the dialog that builds a sample-period template from collected samples, with a name and
 * horizontal and vertical scales. Activate proposes the first unused default name, and any change
 * to the samples re-evaluates CanSave. Save stores a Period with the rescaled samples and returns
 * it as the dialog result.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Collections.Specialized;

namespace ObnoTec.ViewModels
{
  /// <summary>
  /// This view model is used in the create period dialog.
  /// </summary>
  public class CreatePeriodViewModel : WindowViewModel<Period>
  {
    private IPeriodRepository repo = Repository.Get<IPeriodRepository>();

    // Properties

    private String _name;

    [Required]
    public String Name
    {
      get { return _name; }
      set
      {
        if (_name != value)
        {
          _name = value;
          NotifyChange(() => Name);
          NotifyChange(() => CanSave);
        }
      }
    }

    private Double _scaleX;

    public Double ScaleX
    {
      get { return _scaleX; }
      set
      {
        if (_scaleX != value)
        {
          _scaleX = value;
          NotifyChange(() => ScaleX);
          NotifyChange(() => HorizontalLines);
        }
      }
    }

    private Double _scaleY;

    public Double ScaleY
    {
      get { return _scaleY; }
      set
      {
        if (_scaleY != value)
        {
          _scaleY = value;
          NotifyChange(() => ScaleY);
          NotifyChange(() => VerticalLines);
        }
      }
    }

    // Collections

    public ObservableCollection<Sample> Samples { get; private set; }

    // Nested Properties

    public Double HorizontalLines
    {
      get
      {
        // Banded by ScaleX: 40 gives 8, 20 gives 10, the default 10 gives 10, and 6 gives 12.
        if (ScaleX > 30.0) return ScaleX / 5.0;
        if (ScaleX > 15.0) return ScaleX / 2.0;
        if (ScaleX < 8.0) return ScaleX * 2.0;
        return ScaleX;
      }
    }

    public Double VerticalLines
    {
      get
      {
        // Banded by ScaleY: 100 gives 10, 50 gives 10, the default 25 gives 12.5, and 10 gives 10.
        if (ScaleY > 80.0) return ScaleY / 10.0;
        if (ScaleY > 30.0) return ScaleY / 5.0;
        if (ScaleY > 15.0) return ScaleY / 2.0;
        return ScaleY;
      }
    }

    public Boolean CanSave
    {
      // Needs a non-blank name and at least one sample.
      get { return !String.IsNullOrWhiteSpace(Name) && Samples.Count > 0; }
    }

    // Constructor

    public CreatePeriodViewModel()
    {
      Samples = new ObservableCollection<Sample>();
      // Subscribed before any sample exists, so every add, replace or clear re-evaluates CanSave.
      Samples.CollectionChanged += Samples_CollectionChanged;
      ScaleX = 10.0;
      ScaleY = 25.0;
    }

    // Overrides

    public override void Activate()
    {
      String templateName = ObnoTec.Localization.Translate.String("Period") + " #";
      int index = 1;

      // Finds the lowest free number: if "#1" and "#2" exist after the translated prefix, the
      // proposal is "#3".
      while (repo.NameExists(templateName + index))
      {
        index++;
      }

      Name = templateName + index;
    }

    // Actions

    public void Clear()
    {
      Samples.Clear();
    }

    public void TrimLeft()
    {
      if (Samples.Count > 0)
      {
        // Shifts all times so the first sample starts at zero: times 2.5 and 3.0 become 0 and 0.5,
        // with value and type kept.
        Double timeBase = Samples.First().Time;
        for (int x = 0; x < Samples.Count; x++)
        {
          var original = Samples[x];
          // Each sample is replaced, not changed in place, so the collection raises a change for
          // it.
          Samples[x] = new Sample(original.Time - timeBase, original.Value, original.Type);
        }
      }
    }

    public void Save()
    {
      // Checked again on save because the name may have been edited after Activate.
      if (repo.NameExists(Name))
      {
        Show.Warning("TemplateNameAlreadyExists");
        return;
      }

      var entry = new Period();
      entry.Name = Name;
      entry.Date = DateTime.Now;
      entry.Author = App.User;
      entry.AuthorId = App.User.Id;
      // Samples are stored through Rescale with the current scales, not as captured.
      entry.Samples = Samples.Rescale(ScaleX, ScaleY);
      repo.Add(entry);
      Close(entry);
    }

    // Events

    private void Samples_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      NotifyChange(() => CanSave);
    }

  }
}
