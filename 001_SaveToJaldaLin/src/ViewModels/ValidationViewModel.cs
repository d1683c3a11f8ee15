/*
 * Validates a view model's own properties with data annotations and reports the results through
 * INotifyDataErrorInfo. Each property change marks the model dirty and revalidates that property,
 * then revalidates every property whose ConditionalValidationAttribute names it. HasErrors is true
 * while any stored property has messages. Properties holding another ValidationViewModel are
 * tracked as children: their changes propagate dirtiness upward and revalidate the owning
 * property. SuppressValidations clears all errors until EnableValidations runs a full check again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using JaldaLin.Application.Presentation.ViewModels;
using JaldaLin.Validations;
using SaveToJaldaLin.Validations;

namespace SaveToJaldaLin.ViewModels
{
    public class ValidationViewModel : ObservableViewModel, INotifyDataErrorInfo
    {
        private bool _hasErrors;
        private bool _isDirty;
        private bool _suppressValidations;

        private event EventHandler<DataErrorsChangedEventArgs> _errorsChanged;

        /// <summary>
        /// An empty array means validated and valid, and a missing key means not yet validated.
        /// </summary>
        private readonly Dictionary<string, IEnumerable<string>> _erroredPropertyErrors =
            new Dictionary<string, IEnumerable<string>>();

        /// <summary>
        /// Maps each child view model to the property that holds it, kept in step by
        /// OnPropertyChanging.
        /// </summary>
        private Dictionary<string, ValidationViewModel> _validationChildren = new Dictionary<string, ValidationViewModel>();

        public ValidationViewModel()
        {
            // Runs in the base constructor, after derived field initializers but before derived
            // constructor bodies, so it sees only initializer values.
            TriggerValidationChecks();
        }

        IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
        {
            // A null or empty name asks for the whole object's errors, here all properties
            // flattened.
            if (string.IsNullOrEmpty(propertyName))
            {
                return _erroredPropertyErrors.Values.SelectMany(propErrors => propErrors).ToArray();
            }

            if (!_erroredPropertyErrors.TryGetValue(propertyName, out IEnumerable<string> propertyErrors))
            {
                // A property not validated yet is validated on demand, and its name must match
                // exactly one property for GetPropertyInfo.
                ReValidateProperty(propertyName);
                _erroredPropertyErrors.TryGetValue(propertyName, out propertyErrors);
            }

            return propertyErrors ?? Array.Empty<string>();
        }

        event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged
        {
            add
            {
                _errorsChanged += value;
                // Raised with a null property name right after subscribing, so a new listener
                // reads the current errors at once, and existing listeners are notified too.
                _errorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(null));
            }
            remove => _errorsChanged -= value;
        }

        public bool HasErrors
        {
            get => _hasErrors;
            private set => SetProperty(ref _hasErrors, value);
        }

        public bool IsDirty
        {
            get => _isDirty;
            private set => SetProperty(ref _isDirty, value);
        }

        public void ResetDirtyStatus()
        {
            IsDirty = false;
            // Children are reset recursively. Their IsDirty change reaches
            // ValidationChildChangedProperty, which ORs in false and leaves this model clean.
            foreach (var validationChild in _validationChildren)
            {
                validationChild.Value.ResetDirtyStatus();
            }

            TriggerValidationChecks();
        }

        public void SuppressValidations()
        {
            // The flag is set first so the revalidation inside ResetDirtyStatus returns early for
            // every property.
            _suppressValidations = true;
            ResetDirtyStatus();
            _erroredPropertyErrors.Clear();
            HasErrors = false;
            NotifyDataErrorsChanged();
        }

        public void EnableValidations()
        {
            _suppressValidations = false;
            TriggerValidationChecks();
        }

        public void TriggerValidationChecks()
        {
            var validatePropertyNames = TypeDescriptor.GetProperties(this).OfType<PropertyDescriptor>()
                .Where(propInfo => propInfo.Attributes.OfType<ValidationAttribute>().Any())
                .Select(propInfo => propInfo.Name);

            foreach (var propName in validatePropertyNames)
            {
                ReValidateProperty(propName);
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (_suppressValidations)
            {
                // NOP
            }
            else if (!string.IsNullOrEmpty(propertyName) && propertyName != nameof(IsDirty) &&
                     propertyName != nameof(HasErrors))
            {
                // IsDirty and HasErrors are excluded so that this bookkeeping does not mark the
                // model dirty or revalidate itself.
                IsDirty = true;
                ReValidateProperty(propertyName);
            }
        }

        protected override bool OnPropertyChanging(string propertyName, object oldValue, object newValue)
        {
            var changed = base.OnPropertyChanging(propertyName, oldValue, newValue);

            // Only on an actual change is the old child unsubscribed and removed before the new
            // one is added, so each property name maps to at most one child.
            if (changed && oldValue is ValidationViewModel oldPropValidation)
            {
                _validationChildren.Remove(propertyName);
                oldPropValidation.PropertyChanged -= ValidationChildChangedProperty;
            }

            if (changed && newValue is ValidationViewModel newPropValidation)
            {
                newPropValidation.PropertyChanged += ValidationChildChangedProperty;
                _validationChildren.Add(propertyName, newPropValidation);

            }

            return changed;
        }

        private void ValidationChildChangedProperty(object sender, PropertyChangedEventArgs e)
        {
            var childValidationViewModel = (ValidationViewModel)sender;
            IsDirty |= childValidationViewModel.IsDirty;

            // Finds the property holding the child, so the same child instance must not be held by
            // two properties at once.
            var propName = _validationChildren.Where(propNameValidation => propNameValidation.Value == childValidationViewModel)
                .Select(propNameValidation => propNameValidation.Key).Single();

            ReValidateProperty(propName);
        }

        private void ReValidateProperty(string propertyName)
        {
            if (_suppressValidations)
            {
                return;
            }

            var propInfo = GetPropertyInfo(propertyName);
            var propValue = propInfo.GetValue(this);
            var validationContext = new ValidationContext(this) { MemberName = propertyName };

            // If any one ConditionalValidationAttribute returns SupressValidationResult, the
            // property is valid regardless of its other attributes.
            var isSuppressed = propInfo.Attributes.OfType<ConditionalValidationAttribute>().Any(conditionalValidationAttr => conditionalValidationAttr.IsValid(propValue, validationContext) is SupressValidationResult);

            bool propertyIsValid;
            List<ValidationResult> propertyValidationResults = null;

            if (isSuppressed)
            {
                propertyIsValid = true;
            }
            else if (propValue is ValidationViewModel validationViewModel)
            {
                // A child is judged by its own HasErrors and reported with one generic message,
                // while its detailed errors stay on the child.
                propertyIsValid = !validationViewModel.HasErrors;
                propertyValidationResults = new List<ValidationResult>() { new ValidationResult("Errors were detected")};
            }
            else
            {
                propertyValidationResults = new List<ValidationResult>();
                // A property without validation attributes passes, so every revalidated property
                // gets an entry.
                propertyIsValid = Validator.TryValidateProperty(propValue, validationContext, propertyValidationResults);
            }

            _erroredPropertyErrors[propertyName] = propertyIsValid ? Array.Empty<string>() : propertyValidationResults.Select(validationResult => validationResult.ErrorMessage).ToArray();

            HasErrors = _erroredPropertyErrors.Any(propValidationResults => propValidationResults.Value.Any());

            NotifyDataErrorsChanged(propertyName);

            //Now validate the other properties which depend on this one
            var dependentProperties = TypeDescriptor.GetProperties(this).OfType<PropertyDescriptor>()
                .Where(dependentPropInfo => dependentPropInfo.Attributes.OfType<ConditionalValidationAttribute>().Any(conditionalValidationAttr => conditionalValidationAttr.ConditionalPropertyName == propertyName))
                .Select(dependentPropInfo => dependentPropInfo.Name);

            // Example: if Host carries ConditionalValidation("Mode", "Advanced"), changing Mode
            // revalidates Mode and then Host. Dependencies are followed recursively, so they must
            // not form a cycle.
            foreach (var propName in dependentProperties)
            {
                ReValidateProperty(propName);
            }
        }

        private PropertyDescriptor GetPropertyInfo(string propertyName) => TypeDescriptor.GetProperties(this)
            .OfType<PropertyDescriptor>().Single(typePropInfo => typePropInfo.Name == propertyName);


        /// <summary>
        /// A null name tells listeners that errors for all properties may have changed.
        /// </summary>
        protected void NotifyDataErrorsChanged(string propertyName = null) => _errorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
    }
}
