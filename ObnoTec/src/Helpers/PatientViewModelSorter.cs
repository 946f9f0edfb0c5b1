/*
 * Orders patient view models by the property named in the current sort description, defaulting to
 * PatientId. IDs use the injected natural comparer, names compare case-insensitively, and a
 * descending direction negates the result.
 */
using ObnoTec.ViewModels;
using System;
using System.Collections;
using System.ComponentModel;

namespace ObnoTec.Helpers
{
    public class PatientViewModelSorter : IComparer
    {
        private readonly NaturalStringComparer _naturalComparer;
        private SortDescription? _sortDescription;

        public PatientViewModelSorter(NaturalStringComparer naturalComparer)
        {
            _naturalComparer = naturalComparer;
            // Don't initialize _sortDescription here - let it come from SetSortDirection
        }

        public void SetSortDirection(SortDescription? sortDescription)
        {
            _sortDescription = sortDescription;
        }

        public int Compare(object? x, object? y)
        {
            // Items that are not PatientViewModel count as null; because they return before the
            // direction check, they sort first in both directions.
            PatientViewModel patientX = x as PatientViewModel;
            PatientViewModel patientY = y as PatientViewModel;

            if (patientX == null && patientY == null) return 0;
            if (patientX == null) return -1;
            if (patientY == null) return 1;

            // Until SetSortDirection is called the sort description is null, giving ascending
            // PatientId order.
            string sortProperty = _sortDescription?.PropertyName ?? "PatientId";
            
            int result = 0;
            // The lower-cased name is matched, so "PatientID" and "patientid" both select the ID
            // case.
            switch (sortProperty.ToLower())
            {
                case "patientid":
                    result = _naturalComparer.Compare(patientX.PatientId, patientY.PatientId);
                    break;
                case "firstname":
                    // string.Compare puts a null name before any non-null one.
                    result = string.Compare(patientX.FirstName, patientY.FirstName, StringComparison.OrdinalIgnoreCase);
                    break;
                case "surname":
                    result = string.Compare(patientX.Surname, patientY.Surname, StringComparison.OrdinalIgnoreCase);
                    break;
                case "fullname":
                    result = string.Compare(patientX.FullName, patientY.FullName, StringComparison.OrdinalIgnoreCase);
                    break;
                default:
                    // Default to PatientId if sort property is not recognized
                    result = _naturalComparer.Compare(patientX.PatientId, patientY.PatientId);
                    break;
            }

            // Reverse result if sorting is descending
            if (_sortDescription?.Direction == ListSortDirection.Descending)
            {
                // A null sort description, or one set to Ascending, leaves the result unchanged.
                result = -result;
            }

            return result;
        }
    }
}
