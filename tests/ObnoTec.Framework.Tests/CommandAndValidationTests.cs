/*
 * Checks ReflectiveCommand and the validation built into ViewModel. The command wraps a method and
 * an optional bool guard property, reads the guard for CanExecute, and relays the model's change
 * notifications for the guard as CanExecuteChanged. The ViewModel turns DataAnnotations attributes
 * into per-property messages, an overall Error text and IsValid.
 */
using System.ComponentModel.DataAnnotations;
using ObnoTec.Framework;
using Xunit;

namespace ObnoTec.Framework.Tests;

public class CommandAndValidationTests
{
    private class Model : ViewModel
    {
        private bool canSave;
        /// <summary>
        /// NotifyChange is what lets the command raise CanExecuteChanged; without it, the test's
        /// counter would stay at 0.
        /// </summary>
        public bool CanSave { get => canSave; set { canSave = value; NotifyChange(nameof(CanSave)); } }
        public object Saved;
        public void Save(object parameter) => Saved = parameter;
        public void Fail() => throw new InvalidOperationException("broken");

        [Required(ErrorMessage = "Name is required")]
        public string Name { get; set; }
        [Range(1, 10, ErrorMessage = "1 to 10")]
        public int Count { get; set; } = 5;
    }

    [Fact]
    public void CommandFollowsItsGuardAndPassesTheParameter()
    {
        var model = new Model();
        var command = new ReflectiveCommand(model, typeof(Model).GetMethod("Save"), typeof(Model).GetProperty("CanSave"));
        int changes = 0;
        command.CanExecuteChanged += (s, e) => changes++;

        Assert.False(command.CanExecute(null));
        model.CanSave = true;
        // Exactly one event for one change of the guard.
        Assert.Equal(1, changes);
        Assert.True(command.CanExecute(null));

        command.Execute("file");
        Assert.Equal("file", model.Saved);
    }

    [Fact]
    public void CommandHandsTheMethodsOwnExceptionToHandleException()
    {
        Exception handled = null;
        // HandleException is a static event, so the handler is removed in finally to keep it from
        // affecting other tests.
        Handler<Exception> handler = (s, e) => handled = e.Result;
        ReflectiveCommand.HandleException += handler;
        try
        {
            new ReflectiveCommand(new Model(), typeof(Model).GetMethod("Fail"), null).Execute(null);
        }
        finally
        {
            ReflectiveCommand.HandleException -= handler;
        }
        // The handler receives the method's own InvalidOperationException, not a reflection
        // wrapper around it.
        Assert.IsType<InvalidOperationException>(handled);
    }

    [Fact]
    public void ViewModelReportsItsAnnotationsAsDataErrors()
    {
        // Name is unset and Count is out of range, so both annotations fail.
        var model = new Model { Count = 11 };

        Assert.False(model.IsValid);
        // The indexer returns the property's message, and null once the property is valid.
        Assert.Equal("Name is required", model["Name"]);
        Assert.Equal("1 to 10", model["Count"]);
        // Error holds the messages together, so only containment is checked.
        Assert.Contains("Name is required", model.Error);

        model.Name = "Ann";
        model.Count = 3;
        Assert.Null(model["Name"]);
        Assert.True(model.IsValid);
    }
}
