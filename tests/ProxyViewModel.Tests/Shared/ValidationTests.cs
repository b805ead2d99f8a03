/*
 * Checks property validation on proxies. Validator attributes on virtual properties decide whether
 * a set value is stored. The proxy adds IsValidX, XLastValidationMessage and XValidationErrors
 * members for each property X, and these are read through Proxy.Get. IValidatableViewModel gathers
 * the messages across the whole model. ValidationManager is also called directly; two Contact
 * classes of the same name check that the type passed in decides which class is validated.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ProxyViewModel;
using ProxyViewModel.Attributes;
using Xunit;

namespace ViewModelTests
{
    public class NotBlankAttribute : ValidatorBaseAttribute
    {
        public override ValidationResult Validate(object input)
        {
            // Convert.ToString turns null into an empty string, so null, empty and whitespace all
            // fail. The message is built from the inherited PropertyName, as in "Nickname is
            // blank".
            var valid = !string.IsNullOrWhiteSpace(Convert.ToString(input));
            return new ValidationResult { IsValid = valid, ValidationError = valid ? string.Empty : PropertyName + " is blank" };
        }
    }

    public class SignUpViewModel
    {
        [EmailValidator]
        [ValidationFriendlyName("E-mail")]
        public virtual string Email { get; set; }

        [NotBlank]
        public virtual string Nickname { get; set; }

        /// <summary>
        /// On an int, Convert.ToString gives digits such as "30", so any number passes.
        /// </summary>
        [NotBlank]
        public virtual int Age { get; set; }
    }

    public class ValidationTests
    {
        [Fact]
        public void InvalidValueIsReportedAndNotStored()
        {
            var signUp = ProxyViewModelFactory.CreateProxyViewModel<SignUpViewModel>();

            signUp.Email = "not-an-email";

            var validatable = (IValidatableViewModel)signUp;
            // The invalid address is expected to be left unstored, so Email stays null.
            Assert.Null(signUp.Email);
            Assert.Equal(false, Proxy.Get(signUp, "IsValidEmail"));
            Assert.Equal("\"not-an-email\" is not a valid email", Proxy.Get(signUp, "EmailLastValidationMessage"));
            Assert.Equal(new[] { "\"not-an-email\" is not a valid email" }, (ObservableCollection<string>)Proxy.Get(signUp, "EmailValidationErrors"));
            // The message is reported under the friendly name "E-mail", not "Email".
            Assert.Equal("E-mail", validatable.ValidationMessages.Single().PropertyName);
            Assert.False(validatable.IsViewModelValid);
            // Validate is called with a type and a property name and no instance. Single fits the
            // one validator on Email.
            Assert.True(ValidationManager.Validate(signUp.GetType(), "Email", "ann@example.com").Single().IsValid);
            Assert.True(ValidationManager.Validate(signUp.GetType(), "Email", "ann_lee+news@example.museum").Single().IsValid);
        }

        [Fact]
        public void ValidValueAfterAnInvalidOneClearsTheErrors()
        {
            var signUp = ProxyViewModelFactory.CreateProxyViewModel<SignUpViewModel>();
            signUp.Nickname = " ";
            Assert.Equal("Nickname is blank", Proxy.Get(signUp, "NicknameLastValidationMessage"));

            signUp.Nickname = "ann";
            // Age is also set to a valid value before the checks across the whole model.
            signUp.Age = 30;

            Assert.Equal("ann", signUp.Nickname);
            Assert.Equal(30, signUp.Age);
            Assert.Equal(true, Proxy.Get(signUp, "IsValidNickname"));
            Assert.Equal(string.Empty, Proxy.Get(signUp, "NicknameLastValidationMessage"));
            Assert.Empty((ObservableCollection<string>)Proxy.Get(signUp, "NicknameValidationErrors"));
            Assert.Empty(((IValidatableViewModel)signUp).ValidationMessages);
            Assert.True(((IValidatableViewModel)signUp).IsViewModelValid);
        }

        [Fact]
        public void IsValidAnswersForTheTypeItIsGiven()
        {
            var shopContact = new Shop.Contact();
            var crmContact = new Crm.Contact();

            // The two Contact classes share a name but live in different namespaces, and each call
            // is given its own type and instance.
            Assert.True(ValidationManager.IsValid(typeof(Shop.Contact), "Name", "Ann", shopContact));
            Assert.True(ValidationManager.IsValid(typeof(Crm.Contact), "Name", "Bob", crmContact));
            // The call is expected to set IsValidName on the Crm instance it was given.
            Assert.True(crmContact.IsValidName);
        }
    }
}

namespace ViewModelTests.Shop
{
    public class Contact
    {
        public bool IsValidName { get; set; }
        public string NameLastValidationMessage { get; set; }
        /// <summary>
        /// Each get returns a new collection, so anything added to it is not kept.
        /// </summary>
        public ObservableCollection<string> NameValidationErrors { get { return new ObservableCollection<string>(); } }
    }
}

namespace ViewModelTests.Crm
{
    public class Contact
    {
        public bool IsValidName { get; set; }
        public string NameLastValidationMessage { get; set; }
        public ObservableCollection<string> NameValidationErrors { get { return new ObservableCollection<string>(); } }
    }
}
