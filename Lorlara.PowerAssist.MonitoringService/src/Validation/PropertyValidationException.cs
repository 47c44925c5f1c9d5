/*
 * An exception that carries a list of property validation failures. The four-argument constructor
 * wraps one failure in a new list, while the message-only constructor leaves FailureItems null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lorlara.PowerAssist.MonitoringService.Validation
{
    public class PropertyValidationFailureItem
    {
        public string PropertyName { get; init; }
        public string AttemptedValue { get; init; }
        public string ErrorMessage { get; set; }
    }
    public class PropertyValidationException : Exception
    {
        public PropertyValidationException(string message) : base(message) { }

        public PropertyValidationException(string message, string propertyName, string attemptedValue, string validationErrorMessage) : base(message)
        {
            FailureItems = new List<PropertyValidationFailureItem>(new[] { new PropertyValidationFailureItem { AttemptedValue = attemptedValue, ErrorMessage = validationErrorMessage, PropertyName = propertyName } });
        }

        public List<PropertyValidationFailureItem> FailureItems { get; set; }

        /// <summary>
        /// Returns the failure list as indented JSON instead of the usual message and stack trace.
        /// </summary>
        public override string ToString()
        {
            return JsonSerializer.Serialize(FailureItems, new JsonSerializerOptions { WriteIndented = true });
        }
    }
}
