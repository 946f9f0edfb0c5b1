/*
 * Lets the user browse stored templates and pick one to return from the window, or rename, delete,
 * export or import one. Activate loads the list with authors from the repository. It must run
 * before CanRename or any list edit, because those use Templates. The selected Template drives
 * every Can* flag and seeds the editable Name. Each action writes to the repository first and then
 * mirrors the change in the observable list.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace ObnoTec.ViewModels
{
    public class TemplateListViewModel : WindowViewModel<Template>
	{
		private Template _template;
		private string _name;

		public ObservableCollection<Template> Templates { get; private set; }

		public Template Template
		{
			get
			{
				return this._template;
			}
			set
			{
				if (_template != value)
				{
					this._template = value;
					this.Name = this.Template == null ? "" : this.Template.Name;
					this.NotifyChange(() => this.Template);
					this.NotifyChange(() => this.CanOK);
					this.NotifyChange(() => this.CanRename);
					this.NotifyChange(() => this.CanDelete);
					this.NotifyChange(() => this.CanExport);
				}
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				if (_name != value)
				{
					this._name = value;
					this.NotifyChange(() => this.Name);
					this.NotifyChange(() => this.CanRename);
				}
			}
		}

		public bool CanOK
		{
			get
			{
				return this.IsOKVisible && this.Template != null;
			}
		}

		public bool CanDelete
		{
			get
			{
				return this.Template != null;
			}
		}

		public bool CanExport
		{
			get
			{
				return this.Template != null;
			}
		}

		public bool CanRename
		{
			get
			{
				// Rename needs a non-empty name that no listed template uses, so keeping the
				// current name is also refused.
				return this.Template != null && 
					  !string.IsNullOrEmpty(this.Name) && 
					  this.Templates.All(t => t.Name != this.Name);
			}
		}

		public bool IsOKVisible { get; private set; }

		private ITemplateRepository templateRepo = Repository.Get<ITemplateRepository>();
		private IPeriodRepository periodRepo = Repository.Get<IPeriodRepository>();

		public TemplateListViewModel(bool isLoading = false)
		{
			// OK is offered only when the window was opened for loading; otherwise the window just
			// manages the list.
			this.IsOKVisible = isLoading;
		}

		public override void Activate()
		{
			this.Templates = new ObservableCollection<Template>(this.templateRepo.GetAllWithAuthors());
		}

		public void OK()
		{
			this.Close(Template);
		}

		public void Rename()
		{
			Template template = Template;
			template.Name = Name;
			this.templateRepo.Update(template);
			// Removing and reinserting at the same index makes the collection raise change events,
			// so bound views show the new name in the same place.
			int index = Templates.IndexOf(template);
			Templates.RemoveAt(index);
			Templates.Insert(index, template);
			this.Template = template;
		}

		public void Delete()
		{
			if (Show.Confirmation("ConfirmDeleteTemplate"))
			{
				this.templateRepo.Remove(Template.Id);
				Templates.Remove(Template);
			}
		}

		public void Export()
		{
			string destinationFileName = Show.SaveFileDialog(this.Template.Name, ".template", "Template Files|*.template");
			if (destinationFileName != null)
			{
				Template.Save(destinationFileName, Template);
			}
		}

		public void Import()
		{
			string sourceFileName = Show.OpenFileDialog(filter: "Template Files|*.template");
			if (sourceFileName != null)
			{
				Template template = Template.Load(sourceFileName);
				// Imported templates are given to the current user and stamped with the current
				// time.
				template.AuthorId = App.User.Id;
				template.Author = App.User;
				template.Date = DateTime.Now;
				// On a name clash a number is appended, counting from 1: if "Arm" and "Arm1"
				// exist, the import is saved as "Arm2".
				if (templateRepo.NameExists(template.Name))
				{
					int n = 1;
					while (templateRepo.NameExists(template.Name + n.ToString()))
						++n;
					template.Name += n.ToString();
				}
				templateRepo.Add(template);
				Templates.Add(template);
				Template = template;
			}
		}

		public void ChooseTemplate()
		{
			if (this.CanOK)
			{
				Close(this.Template);
			}
		}
	}
}
