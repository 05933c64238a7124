/*
 * WPF validation rule that fails any value whose string form is empty, and reports the
 * calendars-to-show resource text as the error.
 */
using System.Windows;
using System.Windows.Controls;


namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule: ValidationRule
    {
        public RequiredValidationRule()
        {
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);

            // Null becomes empty, so null and "" both fail. A single space has length 1 and
            // passes.
            string str = (value ?? string.Empty).ToString();

            if (str.Length <= 0)
            {
                result = new ValidationResult(false, Properties.Resources.Timeline_GoogleCalendar_SettingsDialog_CalendarsToShow);
            }

            return result;
        }
    }
}
