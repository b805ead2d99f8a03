using System.Text.RegularExpressions;

namespace ProxyViewModel.Attributes
{
	/// <summary>
	/// Checks that a string value matches EmailRegex. Any non-string input, including null, fails
	/// with a type error.
	/// </summary>
	public class EmailValidatorAttribute:ValidatorBaseAttribute
	{
		/// <summary>
		/// The format of Validate's message; {0} is the rejected value.
		/// </summary>
		private string _errorMessage = "\"{0}\" is not a valid email";
		public string ErrorMessage { get { return _errorMessage; } set { _errorMessage = value; } }

		public static Regex EmailRegex = new Regex(@"^([a-zA-Z0-9_\-\.\+]+)@((\[([0-9]{1,3}\.){3}[0-9]{1,3}\])|(([a-zA-Z0-9\-\.]+\.)+)([a-zA-Z]{2,}))$");

		public override ValidationResult Validate(object input)
		{
			ValidationResult result = new ValidationResult();
			if (!(input is string))
			{
				result.IsValid = false;
				result.ValidationError = string.Format("{0} must be of string type", PropertyName);
				return result;
			}

			// The top-level domain must be at least 2 ASCII letters, or the domain must be a
			// bracketed dotted IPv4 form.
			result.IsValid = EmailRegex.IsMatch((string)input);
			result.ValidationError = result.IsValid ? string.Empty : string.Format(ErrorMessage,input);
			return result;
		}
	}
}
