/*
 * Input checks for controllers. XValidationProvider throws at once on a single failed check, while
 * XValidationBuilder collects rules that ValidateGroup evaluates in the order added, throwing the
 * XException of the first one that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using xCommons.Extensions;
using xExceptions.Constants;

namespace xCommons.Providers
{
    /// <summary>
    /// Checks input and throws the XException of the first rule that fails.
    /// </summary>
    public class XValidationProvider
    {
        /// <summary>
        /// Each call gives a fresh builder, so rules of separate groups do not mix.
        /// </summary>
        public XValidationBuilder GroupValidationBuilder() => new XValidationBuilder();

        public void NotNull(object value)
        {
            if (value.IsNull())
            {
                XException.InvalidArgs.Throw();
            }
        }

        public void NotEmpty(string value)
        {
            if (value.IsNullOrEmpty())
            {
                XException.InvalidArgs.Throw();
            }
        }
    }

    /// <summary>
    /// Collects rules and checks them all at once; the first failing rule decides the exception.
    /// </summary>
    public class XValidationBuilder
    {
        /// <summary>
        /// Checks run only in ValidateGroup; an enumerable given to AddNotZeroChilds is enumerated
        /// then.
        /// </summary>
        private readonly List<(Func<bool> IsValid, XException Error)> rules = new();

        private XValidationBuilder Add(Func<bool> isValid, XException error)
        {
            rules.Add((isValid, error));
            return this;
        }

        /// <summary>
        /// A null array or any null element fails, e.g. AddNotNull(a, null) fails with InvalidArgs.
        /// </summary>
        public XValidationBuilder AddNotNull(params object[] values) =>
            Add(() => !values.IsNull() && values.All(v => !v.IsNull()), XException.InvalidArgs);

        public XValidationBuilder AddNotEmpty(params string[] values) =>
            Add(() => !values.IsNull() && values.All(v => !v.IsNullOrEmpty()), XException.InvalidArgs);

        public XValidationBuilder AddNotZeroChilds<T>(IEnumerable<T> items) => Add(() => items.HasChild(), XException.InvalidArgs);

        public XValidationBuilder AddUrl(string url) => Add(() => url.IsValidUrl(), XException.InavlidUrl);

        public XValidationBuilder AddEmailAddress(string email) => Add(() => email.IsValidEmail(), XException.InvalidEmailAddress);

        public XValidationBuilder AddMobileNumber(string mobile) => Add(() => mobile.IsValidMobileNumber(), XException.InvalidMobileNumber);

        public void ValidateGroup()
        {
            // Rules run in order and stop at the first failure; when none fails, FirstOrDefault
            // returns the default tuple, which IsNullOrDefault recognises.
            var failed = rules.FirstOrDefault(r => !r.IsValid());
            if (!failed.IsNullOrDefault())
            {
                failed.Error.Throw();
            }
        }

        public Task ValidateGroupAsync()
        {
            // Runs synchronously, so a failure throws before any task is returned; otherwise the
            // task is already complete.
            ValidateGroup();
            return Task.CompletedTask;
        }
    }
}
