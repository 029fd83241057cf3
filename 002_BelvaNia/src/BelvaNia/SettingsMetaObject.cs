using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Dynamic;
using System.Reflection;

namespace BelvaNia
{
	public class SettingsMetaObject : DynamicMetaObject
	{
		private Dictionary<string, object> properties;

		public SettingsMetaObject(Expression parameter, object value, Dictionary<string, object> properties)
			: base(parameter, BindingRestrictions.Empty, value)
		{
			this.properties = properties;
		}

		public override DynamicMetaObject BindGetMember(GetMemberBinder binder)
		{
			DynamicMetaObject retValue = null;

			// Only names already in properties go to GetEntryValue; a null dictionary sends every
			// member to the base binding.
			if (properties == null || !properties.ContainsKey(binder.Name))
			{
				// default to the base object's getter method if we can't get the value for whatever reason
				retValue = base.BindGetMember(binder);
			}
			else
			{
				// GetEntryValue is a non-public instance method of Settings, so it is found
				// through reflection with the NonPublic and Instance flags.
				var getEntryValue = typeof(Settings).GetMethod("GetEntryValue", BindingFlags.NonPublic | BindingFlags.Instance);
				var methodArgs = new Expression[] { Expression.Constant(binder.Name) };

				// Build a call to GetEntryValue() on the instance converted to its own type
				retValue = new DynamicMetaObject(
								Expression.Call(
									Expression.Convert(Expression, LimitType),
									getEntryValue,
									methodArgs),
								BindingRestrictions.GetTypeRestriction(Expression, RuntimeType));
			}

			return retValue;
		}
	}
}
