/*
 * Base view model that reports DataAnnotations validation results through IDataErrorInfo and keeps
 * a reference to its bound view.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ObnoTec.Framework {
    public abstract class ViewModel : NotifyPropertyChanged, IDataErrorInfo {
        /// <summary>
        /// ScreenViewModel and Show read this as the view to print, save or close.
        /// </summary>
        public object boundView;

        public bool IsValid {
            get {
                return string.IsNullOrEmpty(Error);
            }
        }

        // IDataErrorInfo
        public string Error {
            get {
                // Validates every annotated property on each read, with no caching, and joins the
                // messages with newlines; null means the object is valid.
                var errorContext = new ValidationContext(this, serviceProvider: null, items: null);
                var errorResults = new System.Collections.Generic.List<ValidationResult>();
                if (Validator.TryValidateObject(this, errorContext, errorResults, true)) {
                    return null;
                } else {
                    return string.Join(System.Environment.NewLine, errorResults.Select(x => x.ErrorMessage));
                }
            }
        }

        // IDataErrorInfo
        public string this[string propertyName] {
            get {
                var errorContext = new ValidationContext(this, serviceProvider: null, items: null) {
                    MemberName = propertyName
                };
                var errorResults = new System.Collections.Generic.List<ValidationResult>();
                // Reads the named property by reflection and validates only its own attributes,
                // returning null when it passes.
                if (Validator.TryValidateProperty(GetType().GetProperty(propertyName).GetValue(this, null), errorContext, errorResults)) {
                    return null;
                } else {
                    return string.Join(System.Environment.NewLine, errorResults.Select(x => x.ErrorMessage));
                }
            }
        }
    }
}
