/*
 * Keeps one rule per property name, each a function that returns an error message, or null or
 * empty when valid, and caches each rule's last message. ValidStateChanged fires only when a valid
 * state flips. It carries the property name for a single rule, or null for the overall state, and
 * WithoutNotifications silences it for the duration of an action.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Elratix.Pma.Common.Validation
{
	public class PropertiesValidator
	{
		public PropertiesValidator()
		{
			_validators = new Dictionary<string, ValidationCtx>();
			_suppressNotifications = false;
		}

		public IEnumerable<string> PropNames()
		{
			return _validators.Keys;
		}

		public event Action<string, bool> ValidStateChanged;

		public void WithoutNotifications(Action a)
		{
			// Nested calls leave the flag set and only the outermost call clears it.
			if (_suppressNotifications)
			{
				a();
				return ;
			}

			_suppressNotifications = true;
			try
			{
				a();	
			}
			finally
			{
				_suppressNotifications = false;
			}
		}

		public bool ValidateAll()
		{
			// IsValid reads the cached results, so it gives the state before this pass. For
			// example, going from one error to none raises the event with true.
			var oldIsValid = IsValid;
			var isValid = true;
			foreach (var vld in _validators)
			{
				var res = UpdateContext(vld.Key, vld.Value);
				// Every rule runs even after one fails, because UpdateContext is called before the
				// && and refreshes each cached result.
				isValid = isValid && res.Valid;
			}

			if (!_suppressNotifications && oldIsValid != isValid)
				RaiseValidStateChanged(null, isValid);
			
			return isValid;
		}

		public bool IsValid
		{
			get
			{
				// ReSharper disable SimplifyLinqExpression
				return _validators.Select(x => x.Value.Result.IsNullOrEmpty()).Aggregate(true,(seed,v) => seed && v);
				// ReSharper restore SimplifyLinqExpression
			}
		}

		public string Validate(string propName)
		{
			// A name without a rule counts as valid and never raises the event.
			var res = ValidateInternal(propName);
			if (res.Changed && !_suppressNotifications)
				RaiseValidStateChanged(res.Name, res.Error.IsNullOrEmpty());

			return res.Error;
		}

		public string Validate<T>(Expression<Func<T>> exp)
		{
			return Validate(PropertyName.For(exp));
		}

		public IEnumerable<string> GetAllResults()
		{
			return _validators.Select(x => x.Value.Result).Where(r => !r.IsNullOrWhiteSpace());
		}

		public string GetResult(string propName)
		{
			ValidationCtx ctx;
			return !_validators.TryGetValue(propName, out ctx)
				? null
				: ctx.Result;
		}

		public string GetResult<T>(Expression<Func<T>> exp)
		{
			var propName = PropertyName.For(exp);
			return GetResult(propName);
		}

		public void AddRule<T>(Expression<Func<T>> propExp, System.Func<string> validator)
		{
			AddRule(PropertyName.For(propExp), validator);
		}

		public void AddRule(string propName, System.Func<string> validator)
		{
			ValidationCtx ctx;
			if (_validators.TryGetValue(propName, out ctx))
			{
				ctx.Validator = validator;
				// Replacing a rule clears its cached result, so the property counts as valid until
				// it is validated again.
				ctx.Result = null;
			}
			else _validators.Add(propName, new ValidationCtx { Validator = validator, Result = null });
		}

		public void WrapRule<T>(Expression<Func<T>> propExp, System.Func<string> validator)
		{
			ValidationCtx ctx;
			var propName = PropertyName.For(propExp);
			if (_validators.TryGetValue(propName, out ctx))
			{
				var oldValidator = ctx.Validator;
				// The old rule's message wins; the new rule runs only when the old one passes.
				ctx.Validator = () =>
								{
									var res = oldValidator();
									return res.IsNullOrEmpty() ? validator() : res;
								};
				ctx.Result = null;
			}
			else _validators.Add(propName, new ValidationCtx { Validator = validator, Result = null });
		}

		public void RemoveRule<T>(Expression<Func<T>> propExp)
		{
			var propName = PropertyName.For(propExp);
			_validators.Remove(propName);
		}

		class ValidationCtx
		{
			public Func<string> Validator { get; set; }
			public string Result { get; set; }
		}

		private void RaiseValidStateChanged(string propName, bool isValid)
		{
			var h = ValidStateChanged;
			if (h != null)
			{
				h(propName, isValid);
			}
		}

		private ValidationResult UpdateContext(string propName, ValidationCtx ctx)
		{
			var prev = !ctx.Result.IsNullOrEmpty();
			// A null from the rule is stored as empty, so Result is null only before the first
			// run.
			ctx.Result = ctx.Validator() ?? string.Empty;
			return new ValidationResult
			       {
					   Name = propName,
					   Error = ctx.Result,
					   Changed = prev != !ctx.Result.IsNullOrEmpty()
			       };
		}

		private ValidationResult ValidateInternal(string propName)
		{
			ValidationCtx ctx;
			return _validators.TryGetValue(propName, out ctx)
				        ? UpdateContext(propName, ctx)
				        : new ValidationResult {Name = propName, Error = string.Empty, Changed = false};
		}

		private readonly Dictionary<string, ValidationCtx> _validators;
		private bool _suppressNotifications;

		private struct ValidationResult
		{
			public string Name { get; set; }
			public string Error { get; set; }
			public bool Changed { get; set; }
			public bool Valid
			{
				get
				{
					return Error.IsNullOrEmpty();
				}
			}
		}
	}
}
