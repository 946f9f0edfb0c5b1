/*
 * Orders device report rows by the value named in the current sort description's property name.
 * Values are read by reflection along dotted property paths, so any object shape works, and
 * missing properties read as empty or zero. Patient IDs and session text use the injected natural
 * comparer, names compare case-insensitively, and a descending direction negates the result.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace ObnoTec.Helpers
{
    public class DeviceReportSorter : IComparer
    {
        private readonly NaturalStringComparer _naturalComparer;
        /// <summary>
        /// Stays null until SetSortDirection is called, which makes Compare sort ascending by
        /// Patient.PatientId.
        /// </summary>
        private SortDescription? _sortDescription;

        public DeviceReportSorter(NaturalStringComparer naturalComparer)
        {
            _naturalComparer = naturalComparer;
        }

        public void SetSortDirection(SortDescription? sortDescription)
        {
            _sortDescription = sortDescription;
        }

        /// <summary>
        /// Gets the value of a property using reflection.
        /// Supports nested properties like "Patient.PatientId"
        /// </summary>
        private object GetPropertyValue(object obj, string propertyPath)
        {
            if (obj == null)
                return null;

            // Example: "Patient.PatientId" reads obj.Patient and then its PatientId, matching each
            // name case-insensitively among public instance properties.
            string[] properties = propertyPath.Split('.');
            object currentValue = obj;

            foreach (string propertyName in properties)
            {
                // A null link or a name that matches no property ends the walk with null rather
                // than an exception.
                if (currentValue == null)
                    return null;

                PropertyInfo propertyInfo = currentValue.GetType().GetProperty(propertyName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                if (propertyInfo == null)
                    return null;

                currentValue = propertyInfo.GetValue(currentValue);
            }

            return currentValue;
        }

        public int Compare(object x, object y)
        {
            // Null items return before the direction check, so they stay first in both ascending
            // and descending order.
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            string sortProperty = _sortDescription?.PropertyName ?? "Patient.PatientId";

            int result = 0;
            try
            {
                // Matching uses the lower-cased name, so "patient.PatientID" and
                // "Patient.PatientId" select the same case.
                switch (sortProperty.ToLower())
                {
                    case "patient.patientid":
                        string idX = GetPropertyValue(x, "Patient.PatientId") as string ?? "";
                        string idY = GetPropertyValue(y, "Patient.PatientId") as string ?? "";
                        // In natural order "P2" comes before "P10". A missing patient or ID reads
                        // as "", which sorts before letter-led IDs but after digit-led ones.
                        result = _naturalComparer.Compare(idX, idY);
                        break;

                    case "patient.firstname":
                        string nameX = GetPropertyValue(x, "Patient.FirstName") as string ?? "";
                        string nameY = GetPropertyValue(y, "Patient.FirstName") as string ?? "";
                        result = string.Compare(nameX, nameY, StringComparison.OrdinalIgnoreCase);
                        break;

                    case "patient.surname":
                        string surnameX = GetPropertyValue(x, "Patient.Surname") as string ?? "";
                        string surnameY = GetPropertyValue(y, "Patient.Surname") as string ?? "";
                        result = string.Compare(surnameX, surnameY, StringComparison.OrdinalIgnoreCase);
                        break;

                    case "number":
                        object numberXVal = GetPropertyValue(x, "Number");
                        object numberYVal = GetPropertyValue(y, "Number");
                        // Anything other than a boxed int, including null, counts as 0.
                        int numberX = numberXVal is int ? (int)numberXVal : 0;
                        int numberY = numberYVal is int ? (int)numberYVal : 0;
                        result = numberX.CompareTo(numberY);
                        break;

                    case "date":
                        object dateXVal = GetPropertyValue(x, "Date");
                        object dateYVal = GetPropertyValue(y, "Date");
                        // Missing, non-DateTime or default dates become DateTime.MinValue, so they
                        // come first when ascending.
                        DateTime dateX = dateXVal is DateTime && (DateTime)dateXVal != default(DateTime) ? (DateTime)dateXVal : DateTime.MinValue;
                        DateTime dateY = dateYVal is DateTime && (DateTime)dateYVal != default(DateTime) ? (DateTime)dateYVal : DateTime.MinValue;
                        result = dateX.CompareTo(dateY);
                        break;

                    case "sessionnumberstext":
                        string sessionX = GetPropertyValue(x, "SessionNumbersText") as string ?? "";
                        string sessionY = GetPropertyValue(y, "SessionNumbersText") as string ?? "";
                        result = _naturalComparer.Compare(sessionX, sessionY);
                        break;

                    // Unrecognized property names sort by patient ID, the same as the default.
                    default:
                        string defaultX = GetPropertyValue(x, "Patient.PatientId") as string ?? "";
                        string defaultY = GetPropertyValue(y, "Patient.PatientId") as string ?? "";
                        result = _naturalComparer.Compare(defaultX, defaultY);
                        break;
                }
            }
            catch
            {
                // Fallback to comparing by PatientId if any property access fails
                string fallbackX = GetPropertyValue(x, "Patient.PatientId") as string ?? "";
                string fallbackY = GetPropertyValue(y, "Patient.PatientId") as string ?? "";
                result = _naturalComparer.Compare(fallbackX, fallbackY);
            }

            // Reverse result if sorting is descending
            if (_sortDescription?.Direction == ListSortDirection.Descending)
            {
                result = -result;
            }

            return result;
        }
    }
}
