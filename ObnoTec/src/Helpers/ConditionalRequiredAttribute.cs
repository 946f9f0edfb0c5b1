/*
 * Makes a property required only when at least one listed sibling property meets its condition,
 * with sibling values read by reflection from the object being validated. The constructor stores
 * three parallel arrays, one entry per condition. IsValid walks them in order and stops at the
 * first condition met. Several attributes on one property are each checked on their own.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ObnoTec.Helpers
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ConditionalRequiredAttribute : ValidationAttribute
    {
        private readonly string[] _dependentProperties;
        private readonly object[] _targetValues;
        private readonly bool[] _useInequality;

        /// <summary>
        /// All three arrays must have the same length so that index i describes one condition; a
        /// null array fails the length check with a NullReferenceException.
        /// </summary>
        public ConditionalRequiredAttribute(string[] dependentProperties, object[] targetValues, bool[] useInequality)
        {
            if (dependentProperties.Length != useInequality.Length || dependentProperties.Length != targetValues.Length)
            {
                throw new ArgumentException("The length of dependentProperties, targetValues, and useInequality must be the same.");
            }

            _dependentProperties = dependentProperties;
            _targetValues = targetValues;
            _useInequality = useInequality;
        }

        public ConditionalRequiredAttribute(string dependentProperty, object targetValue, bool useInequality = false)
            : this(new[] { dependentProperty }, new[] { targetValue }, new[] { useInequality })
        {
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            bool conditionMet = false;

            for (int i = 0; i < _dependentProperties.Length; i++)
            {
                var dependentProperty = _dependentProperties[i];
                var targetValue = _targetValues[i];
                var useInequality = _useInequality[i];

                // The name is looked up on the runtime type of the validated object, and a name
                // matching no public property there ends validation with an error at once.
                var property = validationContext.ObjectType.GetProperty(dependentProperty);
                if (property == null)
                {
                    return new ValidationResult($"Unknown property: {dependentProperty}");
                }

                var dependentValue = property.GetValue(validationContext.ObjectInstance, null);

                // Treat empty strings as null
                if (dependentValue is string strValue && string.IsNullOrWhiteSpace(strValue))
                {
                    dependentValue = null;
                }

                // Evaluate condition
                if (useInequality)
                {
                    // Inequality needs a value: a null or blank dependent never meets this
                    // condition, whatever the target.
                    if (dependentValue != null && !dependentValue.Equals(targetValue))
                    {
                        conditionMet = true;
                        break;
                    }
                }
                else
                {
                    // With equality, a null target matches a null or blank dependent. A target of
                    // "" never matches, because blank dependents have already become null.
                    if (dependentValue != null && dependentValue.Equals(targetValue) ||
                        dependentValue == null && targetValue == null)
                    {
                        conditionMet = true;
                        break;
                    }
                }
            }

            if (conditionMet)
            {
                // Treat empty strings as null for validation
                if (value == null || (value is string value1 && string.IsNullOrWhiteSpace(value1)))
                {
                    // Because + binds tighter than ??, a custom ErrorMessage replaces the whole
                    // default text.
                    return new ValidationResult(ErrorMessage ?? validationContext.DisplayName + " is required.");
                }
            }

            return ValidationResult.Success;
        }
    }

}
