/*
 * WPF validation rule that fails any value whose text is empty, with the message "Cannot be
 * empty"; null is turned into an empty string first, so it fails too.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class RequiredValidationRule : ValidationRule
{
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        ValidationResult validationResult = new ValidationResult(true, null);
        if (value == null)
        {
            value = string.Empty;
        }
        // Whitespace-only text has a nonzero length, so it passes.
        if (value.ToString().Length <= 0)
        {
            validationResult = new ValidationResult(false, "Cannot be empty");
        }

        return validationResult;
    }
}
